/*
 * Each instance copies the build output into its own temp folder and points workspace-root.txt at
 * a data folder inside that copy. It then runs the copied TrayRecovery.exe under mono and reads
 * the results back through the log file and /proc. Tests hold it in a using, so Dispose ends the
 * processes started from this copy and then deletes the folder.
 */
using System.Diagnostics;
using System.Reflection;

// A copy of the built program in a temp folder of its own, with its own workspace-root.txt and
// data folder, run under Mono as a user runs it.
public sealed class Install : IDisposable {
    /// <summary>
    /// Single throws unless exactly one Build entry exists, so a missing entry fails every test
    /// when the type initializes.
    /// </summary>
    private static readonly string Build = typeof(Install).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Build").Value!;
    public readonly string App = Directory.CreateTempSubdirectory("tray-recovery-").FullName;
    public readonly string Data;

    public Install() {
        foreach (var file in Directory.GetFiles(Build)) File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
        Data = Directory.CreateDirectory(Path.Combine(App, "data")).FullName;
        File.WriteAllText(Path.Combine(App, "workspace-root.txt"), Data);
    }

    public int Run(params string[] args) {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = App };
        info.ArgumentList.Add(Path.Combine(App, "TrayRecovery.exe"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // Tells Mono to map the program's Windows-style paths, such as backslashes and letter
        // case, onto the Linux file system.
        info.Environment["MONO_IOMAP"] = "all";
        using var process = Process.Start(info)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Start(string file) {
        Process.Start(Path.Combine(App, file)).Dispose();
    }

    // The processes that run this copy's file, found by their executable's path.
    public List<int> Running(string file) {
        var exe = Path.Combine(App, file);
        var found = new List<int>();
        foreach (var dir in Directory.GetDirectories("/proc")) {
            // Entries that are not numbers, such as /proc/self, are skipped, and a process with no
            // readable exe link gives null and never matches.
            if (int.TryParse(Path.GetFileName(dir), out var pid) && Link(pid, "exe") == exe) found.Add(pid);
        }
        return found;
    }

    public static string? Link(int pid, string name) {
        try { return new FileInfo("/proc/" + pid + "/" + name).LinkTarget; } catch (IOException) { return null; }
    }

    public string Log {
        get {
            var log = Path.Combine(Data, "logs", "tray-recovery.log");
            // Gives an empty string before the program has written its log, so tests can compare
            // or search it without checking first.
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }
    }

    public void Dispose() {
        // Only processes whose executable lies in this copy are killed, so other tests' processes
        // survive; they go before the folder is deleted.
        foreach (var pid in Running("explorer").Concat(Running("SpeedportAnrufliste.exe"))) {
            using var process = Process.GetProcessById(pid);
            process.Kill();
        }
        Directory.Delete(App, true);
    }
}
