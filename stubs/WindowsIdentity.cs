// Stand-in for System.Security.Principal.WindowsIdentity, whose User Mono leaves unimplemented.
// It lives in the global namespace, so TrayRecovery.cs binds to it before the one that its using
// brings in. The user is the Unix user of this process, as a SID of the S-1-22-1-<uid> form.
using System.Runtime.InteropServices;
using System.Security.Principal;

public sealed class WindowsIdentity {
    [DllImport("libc")]
    private static extern uint getuid();

    public static WindowsIdentity GetCurrent() {
        return new WindowsIdentity();
    }

    public SecurityIdentifier User {
        get { return new SecurityIdentifier("S-1-22-1-" + getuid()); }
    }

    public string Name {
        get { return System.Security.Principal.WindowsIdentity.GetCurrent().Name; }
    }
}
