using Xunit;

// Each test starts its own desktop shell stand-in, whose start marks the logon, and stamps its log
// lines a second later, since the log has whole seconds and a line in the start's second can fall
// before it.
public class CheckTests {
    private const string Tray = "SpeedportAnrufliste.exe";

    private static Install Logon(params string[] marks) {
        var install = new Install();
        install.Start("explorer");
        var time = DateTime.Now.AddSeconds(1).ToString("yyyy-MM-dd HH:mm:ss");
        Directory.CreateDirectory(Path.Combine(install.Data, "logs"));
        File.WriteAllLines(Path.Combine(install.Data, "logs", "tray.log"), marks.Select(m => time + " | " + m));
        return install;
    }

    [Fact]
    public void StartWithoutEndRestartsTheTrayOnceAnInterval() {
        using var install = Logon("START | Autostart=Nein");
        Assert.Equal(0, install.Run("--check"));
        Assert.Contains("WIEDERANLAUF | Tray-Start angefordert", install.Log);
        var pid = Assert.Single(install.Running(Tray));
        Assert.Equal(install.Data, Install.Link(pid, "cwd"));
        Assert.Contains("--tray", File.ReadAllText("/proc/" + pid + "/cmdline").Split('\0'));
        var log = install.Log;
        Assert.Equal(0, install.Run("--check"));
        Assert.Equal(log, install.Log);
        Assert.Single(install.Running(Tray));
    }

    [Fact]
    public void StartThenEndStartsNothing() {
        using var install = Logon("START | Autostart=Nein", "ENDE | Exitcode=0");
        Assert.Equal(0, install.Run("--check"));
        Assert.Contains("PRUEFUNG | kein offener Tray-Start in dieser Sitzung", install.Log);
        Assert.Empty(install.Running(Tray));
    }

    [Fact]
    public void RunningTrayIsLeftAlone() {
        using var install = Logon("START | Autostart=Nein");
        install.Start(Tray);
        Assert.Equal(0, install.Run("--check"));
        Assert.Contains("PRUEFUNG | Programm aktiv", install.Log);
        Assert.Single(install.Running(Tray));
    }
}
