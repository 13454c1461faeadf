/*
 * Checks exit codes: 2 for no argument, an unknown one or a repeated one, 0 for a plain --check,
 * and 1 once the data folder is gone.
 */
using Xunit;

public class MainTests {
    [Fact]
    public void WrongUseExits2() {
        using var install = new Install();
        Assert.Equal(2, install.Run());
        Assert.Equal(2, install.Run("--unknown"));
        Assert.Equal(2, install.Run("--check", "--check"));
    }

    [Fact]
    public void CheckNeedsAReachableDataFolder() {
        using var install = new Install();
        Assert.Equal(0, install.Run("--check"));
        // A --check with no logon log leaves the data folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(install.Data));
        File.WriteAllText(Path.Combine(install.App, "workspace-root.txt"), Path.Combine(install.App, "missing"));
        Assert.Equal(1, install.Run("--check"));
    }
}
