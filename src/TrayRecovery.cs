/*
 * Keeps a per-user tray program running by having a scheduled task start this executable with
 * --check every 278 minutes. The check relaunches the tray program only when the session is
 * active, Windows is not shutting down, the program is not already running, and the tray log shows
 * a start with no later end since the session's logon. Main turns one argument into registration,
 * removal, a check or a self-test. Task Scheduler is driven through late-bound COM, and Register
 * and Remove refuse to touch a task whose single action is not this executable with --check.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Xml;

internal static class TrayRecovery {
    /// <summary>
    /// This executable's path, used both as the task action and in the ownership test.
    /// </summary>
    private static readonly string Self = Assembly.GetExecutingAssembly().Location;
    private static readonly string App = Path.GetDirectoryName(Self);
    /// <summary>
    /// The current user's SID is appended to the task name and the stamp file name, so each user
    /// gets a separate task and a separate check interval.
    /// </summary>
    private static readonly string Sid = WindowsIdentity.GetCurrent().User.Value;
    private static readonly string Task = "SolvoLix Speedport Tray Wiederanlauf " + Sid;
    /// <summary>
    /// Used for the task's repetition interval and for the minimum spacing between checks in the
    /// stamp file.
    /// </summary>
    private const int Minutes = 278;

    [DllImport("user32", SetLastError = false)]
    private static extern int GetSystemMetrics(int index);

    [DllImport("wtsapi32", CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int info, out IntPtr buffer, out int length);

    [DllImport("wtsapi32", SetLastError = false)]
    private static extern void WTSFreeMemory(IntPtr buffer);

    /// <summary>
    /// Trims the text file next to the executable and requires it to name a rooted folder that
    /// exists; otherwise it throws IOException.
    /// </summary>
    private static string Root() {
        var text = File.ReadAllText(Path.Combine(App, "workspace-root.txt")).Trim();
        if (!Path.IsPathRooted(text) || !Directory.Exists(text))
            throw new IOException("Datenordner nicht erreichbar");
        return Path.GetFullPath(text);
    }

    private static bool Same(string a, string b) {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches the SID or the account name, ignoring case. Otherwise it translates the name to a
    /// SID, and a name that cannot be mapped gives false.
    /// </summary>
    private static bool CurrentPrincipal(string owner) {
        if (Same(owner, Sid) || Same(owner, WindowsIdentity.GetCurrent().Name)) return true;
        try {
            return Same(new NTAccount(owner).Translate(typeof(SecurityIdentifier)).Value, Sid);
        } catch (IdentityNotMappedException) {
            return false;
        }
    }

    private static void Log(string root, string message) {
        var folder = Path.Combine(root, "logs");
        Directory.CreateDirectory(folder);
        File.AppendAllText(Path.Combine(folder, "tray-recovery.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | chat=Speedport | " + message + Environment.NewLine);
    }

    private static dynamic Service() {
        dynamic service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        service.Connect();
        return service;
    }

    /// <summary>
    /// A missing task comes back as null, either as this COMException code or as
    /// FileNotFoundException, and callers rely on that null. Any other failure propagates.
    /// </summary>
    private static dynamic Lookup(dynamic folder, string name) {
        try {
            return folder.GetTask(name);
        } catch (COMException error) {
            if (error.ErrorCode == unchecked((int)0x80070002)) return null;
            throw;
        } catch (FileNotFoundException) {
            return null;
        }
    }

    /// <summary>
    /// The COM action collection is 1-based. Ownership requires exactly one action, with this path
    /// and the argument --check, both compared ignoring case.
    /// </summary>
    private static bool Owned(dynamic task) {
        return task.Definition.Actions.Count == 1 && Same(task.Definition.Actions.Item(1).Path, Self) && Same(task.Definition.Actions.Item(1).Arguments, "--check");
    }

    /// <summary>
    /// If the task does not exist, this does nothing. A task owned by anything else throws instead
    /// of being deleted.
    /// </summary>
    private static void Remove(dynamic folder, string name) {
        var task = Lookup(folder, name);
        if (task == null) return;
        if (!Owned(task)) throw new InvalidOperationException("Fremde Aufgabe nicht entfernt: " + name);
        folder.DeleteTask(name, 0);
    }

    /// <summary>
    /// A failed query counts as inactive. Otherwise the first 4-byte value must be 0, and the
    /// buffer is freed in finally even when reading it fails.
    /// </summary>
    private static bool Active(int session) {
        IntPtr buffer;
        int length;
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, 8, out buffer, out length)) return false;
        try { return length >= 4 && Marshal.ReadInt32(buffer) == 0; } finally { WTSFreeMemory(buffer); }
    }

    /// <summary>
    /// Skips lines shorter than 22 characters, lines with an unparsable timestamp, and lines before
    /// since. A START marker sets the flag and an ENDE or shutdown marker clears it, so the last
    /// relevant marker wins. For example, START at 10:00 followed by ENDE at 10:01 gives false.
    /// </summary>
    private static bool Armed(TextReader reader, DateTime since) {
        var started = false;
        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine()) {
            if (line.Length < 22) continue;
            DateTime time;
            if (!DateTime.TryParseExact(line.Substring(0, 19), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time) || time < since) continue;
            var text = line.Substring(19);
            if (text.StartsWith(" | START | Autostart=", StringComparison.Ordinal)) started = true;
            if (text.StartsWith(" | ENDE |", StringComparison.Ordinal) || text.StartsWith(" | SYSTEM | Windows-Herunterfahren bestätigt", StringComparison.Ordinal)) started = false;
        }
        return started;
    }

    /// <summary>
    /// A stamp of zero or less, meaning no earlier check, is always allowed. A clock that moved
    /// backwards (now &lt; previous) is never allowed.
    /// </summary>
    private static bool Allowed(long previous, long now) {
        return previous <= 0 || now >= previous && now - previous >= TimeSpan.FromMinutes(Minutes).Ticks;
    }

    /// <summary>
    /// Returns 0 to go now, or -1 to skip when the clock went backwards or more than 4 minutes
    /// remain. Otherwise it returns the remaining ticks rounded up to milliseconds. Example: 1 tick
    /// left gives (1+9999)/10000 = 1 ms, while 273 minutes elapsed leaves 5 minutes and gives -1.
    /// </summary>
    private static int DelayMs(long previous, long now) {
        if (Allowed(previous, now)) return 0;
        if (now < previous) return -1;
        var remaining = TimeSpan.FromMinutes(Minutes).Ticks - (now - previous);
        return remaining <= TimeSpan.FromMinutes(4).Ticks ? (int)((remaining + 9999) / 10000) : -1;
    }

    private static void Check() {
        var root = Root();
        var log = Path.Combine(root, "logs\\tray.log");
        var target = Path.Combine(App, "SpeedportAnrufliste.exe");
        var session = Process.GetCurrentProcess().SessionId;
        // Quits silently unless the log and the target exist, the system metric reads 0, and the
        // session is active.
        if (!File.Exists(log) || !File.Exists(target) || GetSystemMetrics(0x2000) != 0 || !Active(session)) return;
        // The Local\ name limits the mutex to this session, so only one check per session
        // proceeds. A second one returns at once.
        using (var mutex = new Mutex(false, @"Local\SolvoLix.Speedport.Recovery278")) {
            bool owned;
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) return;
            try {
                var folder = Path.Combine(root, "Internal\\tray");
                Directory.CreateDirectory(folder);
                var stamp = Path.Combine(folder, "recovery-last-check-" + Sid + ".txt");
                long previous = 0;
                var current = DateTime.UtcNow.Ticks;
                // Unparsable stamp content throws here; Main catches it and logs it.
                if (File.Exists(stamp)) previous = long.Parse(File.ReadAllText(stamp), CultureInfo.InvariantCulture);
                var wait = DelayMs(previous, current);
                if (wait < 0) return;
                // Sleeps at most 4 minutes, which stays within the task's 5-minute execution
                // limit.
                if (wait > 0) Thread.Sleep(wait);
                current = DateTime.UtcNow.Ticks;
                // Conditions are checked again after the sleep, because the session or shutdown
                // state may have changed.
                if (!Allowed(previous, current) || GetSystemMetrics(0x2000) != 0 || !Active(session)) return;
                var next = stamp + ".tmp";
                // The new stamp goes to a temporary file first and then replaces or becomes the
                // stamp. It is written before the process check, so a check that finds the program
                // running still counts toward the interval.
                File.WriteAllText(next, current.ToString(CultureInfo.InvariantCulture));
                if (File.Exists(stamp)) File.Replace(next, stamp, null); else File.Move(next, stamp);
                // The program only counts as running when it is in this session and has exactly
                // the expected executable path.
                foreach (var process in Process.GetProcessesByName("SpeedportAnrufliste")) using (process) {
                    if (process.SessionId == session && Same(process.MainModule.FileName, target)) {
                        Log(root, "PRUEFUNG | Programm aktiv");
                        return;
                    }
                }
                // The session's logon time is taken as the earliest explorer start in this
                // session. With no explorer, MaxValue leaves no log line recent enough, so Armed
                // returns false.
                var logon = DateTime.MaxValue;
                foreach (var process in Process.GetProcessesByName("explorer")) using (process) {
                    if (process.SessionId == session && process.StartTime < logon) logon = process.StartTime;
                }
                // The sharing flags let the tray program keep writing to, or delete, its log while
                // it is read.
                using (var file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(file))
                    if (!Armed(reader, logon)) {
                        Log(root, "PRUEFUNG | kein offener Tray-Start in dieser Sitzung");
                        return;
                    }
                if (GetSystemMetrics(0x2000) != 0 || !Active(session)) return;
                // Launches the target with --tray through the shell, with the data folder as its
                // working directory.
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                shell.ShellExecute(target, "--tray", root, "open", 1);
                Log(root, "WIEDERANLAUF | Tray-Start angefordert");
            } finally { mutex.ReleaseMutex(); }
        }
    }

    /// <summary>
    /// Runs fixed decision cases for Armed and DelayMs, then registers a task under a unique name.
    /// That task is removed in finally even if registration fails.
    /// </summary>
    private static void Test() {
        var since = new DateTime(2026, 1, 1);
        const string started = "2026-04-01 10:00:00 | START | Autostart=Nein\n";
        if (!Armed(new StringReader(started), since) || Armed(new StringReader(started), since.AddYears(1))
            || Armed(new StringReader(started + "2026-04-01 10:01:00 | ENDE | Exitcode=0"), since)
            || Armed(new StringReader(started + "2026-04-01 10:01:00 | SYSTEM | Windows-Herunterfahren bestätigt"), since)
            || DelayMs(10, 9) != -1 || DelayMs(10, 10 + TimeSpan.FromMinutes(273).Ticks) != -1
            || DelayMs(10, 10 + TimeSpan.FromMinutes(Minutes).Ticks - 1) != 1 || DelayMs(10, 10 + TimeSpan.FromMinutes(Minutes).Ticks) != 0)
            throw new InvalidOperationException("Entscheidungstest fehlgeschlagen");
        var name = Task + " Test " + Guid.NewGuid().ToString("N");
        try { Register(name, false); } finally { Remove(Service().GetFolder("\\"), name); }
    }

    private static void Register(string name, bool migrate) {
        var service = Service();
        var folder = service.GetFolder("\\");
        var task = Lookup(folder, name);
        // An existing foreign task aborts the call before anything is registered.
        if (task != null && !Owned(task)) throw new InvalidOperationException("Fremde Aufgabe nicht ersetzt");
        var definition = service.NewTask(0);
        definition.RegistrationInfo.Description = "Speedport-Tray nur nach unerwartetem Ende prüfen; alle 278 Minuten.";
        definition.Principal.UserId = Sid;
        definition.Principal.LogonType = 3;
        definition.Principal.RunLevel = 0;
        definition.Settings.MultipleInstances = 2;
        definition.Settings.StartWhenAvailable = true;
        definition.Settings.DisallowStartIfOnBatteries = false;
        definition.Settings.StopIfGoingOnBatteries = false;
        definition.Settings.ExecutionTimeLimit = "PT5M";
        var trigger = definition.Triggers.Create(1);
        // The first run is one interval after registration, in local time.
        trigger.StartBoundary = DateTime.Now.AddMinutes(Minutes).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        trigger.Repetition.Interval = "PT" + Minutes + "M";
        var action = definition.Actions.Create(0);
        action.Path = Self;
        action.Arguments = "--check";
        action.WorkingDirectory = App;
        // Registers under the user's SID with no password.
        folder.RegisterTaskDefinition(name, definition, 6, Sid, null, 3, null);
        var registered = folder.GetTask(name);
        // Reads the task back. The interval, an XML duration such as PT278M, must parse to exactly
        // 278 minutes, or the call throws.
        if (!Owned(registered) || XmlConvert.ToTimeSpan((string)registered.Definition.Triggers.Item(1).Repetition.Interval) != TimeSpan.FromMinutes(Minutes))
            throw new InvalidOperationException("Taskinterval nicht bestätigt");
        // Deletes the older task only if it has one action, belongs to the current user, runs
        // pythonw.exe, and points at the script under the data folder. If its State is 4, it is
        // stopped first.
        if (migrate) {
            var old = Lookup(folder, "Speedport Tray Wiederanlauf");
            if (old != null && old.Definition.Actions.Count == 1) {
                var path = (string)old.Definition.Actions.Item(1).Path;
                if (CurrentPrincipal((string)old.Definition.Principal.UserId) && Same(Path.GetFileName(path), "pythonw.exe")) {
                    var arguments = (string)old.Definition.Actions.Item(1).Arguments;
                    if (Same(arguments.Trim('"'), Path.Combine(Root(), "tools\\tray_recovery.py"))) {
                        if ((int)old.State == 4) old.Stop(0);
                        folder.DeleteTask("Speedport Tray Wiederanlauf", 0);
                    }
                }
            }
        }
    }

    [STAThread]
    static int Main(string[] args) {
        try {
            // Zero arguments or more than one fall through to the default case, which returns 2.
            var command = args.Length == 1 ? args[0] : "";
            switch (command) {
                case "--register": Register(Task, true); return 0;
                case "--remove": Remove(Service().GetFolder("\\"), Task); return 0;
                case "--check": Check(); return 0;
                case "--self-test": Test(); return 0;
                default: return 2;
            }
        } catch (Exception error) {
            // A failure while logging, for example an unreadable data folder, is swallowed so that
            // Main can still return 1.
            try { Log(Root(), "FEHLER | " + error.Message); } catch {}
            return 1;
        }
    }
}
