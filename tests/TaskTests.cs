using System.Xml.Linq;
using Xunit;

public class TaskTests {
    private const string Old = "Speedport Tray Wiederanlauf";

    private static string Sid() {
        // Rebuilds the stub's S-1-22-1-<uid> form from the first Uid field, the real uid.
        var uid = File.ReadLines("/proc/self/status").First(l => l.StartsWith("Uid:")).Split('\t')[1];
        return "S-1-22-1-" + uid;
    }

    private static string[] Tasks(Install install) {
        return Directory.GetFiles(Path.Combine(install.App, "Tasks"));
    }

    // An old script task in the form that the scheduler stand-in stores.
    private static void Plant(Install install, string script) {
        // The script argument is quoted, and only its path changes between plantings.
        var action = new XElement("Item", new XElement("Path", "/usr/lib/python/pythonw.exe"), new XElement("Arguments", "\"" + script + "\""));
        new XElement("RegisteredTask", new XElement("State", 4), new XElement("Definition",
            new XElement("Principal", new XElement("UserId", Environment.UserName)), new XElement("Actions", action)))
            .Save(Path.Combine(install.App, "Tasks", Old + ".xml"));
    }

    [Fact]
    public void RegisterCreatesOrReplacesItsTask() {
        using var install = new Install();
        Assert.Equal(0, install.Run("--register"));
        Assert.Equal(0, install.Run("--register"));
        var file = Assert.Single(Tasks(install));
        Assert.Equal("SolvoLix Speedport Tray Wiederanlauf " + Sid() + ".xml", Path.GetFileName(file));
        var definition = XDocument.Load(file).Root!.Element("Definition")!;
        Assert.Equal(Sid(), definition.Element("Principal")!.Element("UserId")!.Value);
        // An ISO 8601 duration of 278 minutes.
        Assert.Equal("PT278M", definition.Element("Triggers")!.Element("Item")!.Element("Repetition")!.Element("Interval")!.Value);
        var action = Assert.Single(definition.Element("Actions")!.Elements("Item"));
        Assert.Equal(Path.Combine(install.App, "TrayRecovery.exe"), action.Element("Path")!.Value);
        Assert.Equal("--check", action.Element("Arguments")!.Value);
        Assert.Equal(install.App, action.Element("WorkingDirectory")!.Value);
    }

    [Fact]
    public void ForeignTaskIsNeitherReplacedNorRemoved() {
        using var install = new Install();
        Assert.Equal(0, install.Run("--register"));
        var file = Tasks(install).Single();
        // Different arguments make the program treat the task as foreign, though the name is
        // unchanged.
        var foreign = File.ReadAllText(file).Replace("--check", "--other");
        File.WriteAllText(file, foreign);
        Assert.Equal(1, install.Run("--register"));
        Assert.Equal(1, install.Run("--remove"));
        Assert.Equal(foreign, File.ReadAllText(file));
        Assert.Contains("FEHLER | Fremde Aufgabe nicht ersetzt", install.Log);
        Assert.Contains("FEHLER | Fremde Aufgabe nicht entfernt: " + Path.GetFileNameWithoutExtension(file), install.Log);
    }

    [Fact]
    public void RegisterRetiresOnlyTheOldTaskOfThisDataFolder() {
        using var install = new Install();
        Assert.Equal(0, install.Run("--register"));
        Plant(install, install.Data + "/tools\\other.py");
        Assert.Equal(0, install.Run("--register"));
        // The planted script is not this folder's tray_recovery.py, so it stays beside the new
        // task.
        Assert.Equal(2, Tasks(install).Length);
        Plant(install, install.Data + "/tools\\tray_recovery.py");
        Assert.Equal(0, install.Run("--register"));
        // The same old name, now pointing at tray_recovery.py in this data folder, is retired by
        // that register.
        Assert.DoesNotContain(Tasks(install), f => Path.GetFileName(f) == Old + ".xml");
    }

    [Fact]
    public void RemoveDeletesTheTaskAndToleratesNone() {
        using var install = new Install();
        Assert.Equal(0, install.Run("--register"));
        Assert.Equal(0, install.Run("--remove"));
        Assert.Empty(Tasks(install));
        // With no task left, --remove still exits 0.
        Assert.Equal(0, install.Run("--remove"));
    }

    [Fact]
    public void SelfTestPassesAndLeavesNoTask() {
        using var install = new Install();
        Assert.Equal(0, install.Run("--self-test"));
        Assert.Empty(Tasks(install));
    }
}
