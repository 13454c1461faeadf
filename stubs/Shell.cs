// Stand-in for the Windows shell (COM Shell.Application). ShellExecute starts the file with the
// arguments in the working directory and returns; the verb and window mode have no meaning here.
using System.Diagnostics;
using System.Runtime.InteropServices;

[ProgId("Shell.Application")]
public class Shell {
    public void ShellExecute(string file, string arguments, string directory, string operation, int show) {
        Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = directory, UseShellExecute = false }).Dispose();
    }
}
