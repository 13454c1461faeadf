// Stand-in for COM activation by ProgID (Type.GetTypeFromProgID), which Mono does not support.
// It lives in the global namespace, so TrayRecovery.cs binds to it before System.Type, and it
// hands back the class of this assembly whose [ProgId] carries the name, or null.
using System.Linq;
using System.Runtime.InteropServices;

public static class Type {
    public static System.Type GetTypeFromProgID(string progID) {
        return typeof(Type).Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false)
            .Cast<ProgIdAttribute>().Any(a => a.Value == progID));
    }
}
