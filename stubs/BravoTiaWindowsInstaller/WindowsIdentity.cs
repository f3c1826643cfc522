// Stand-in for System.Security.Principal.WindowsIdentity (Windows user accounts), compiled into BravoTia:
// neither .NET (PlatformNotSupportedException) nor Mono (NotImplementedException for User) gives it on Linux.
// Declared in the program's namespace, so Program's WindowsIdentity.GetCurrent() binds to it before the
// framework type. The current user's SID is S-1-5-21-0-0-0-<uid>, as in the Msi, msiexec and Impersonation stand-ins.
using System.Runtime.InteropServices;

namespace Valnenex.Lens.Cleaner
{
    internal sealed class WindowsIdentity
    {
        [DllImport("libc")]
        private static extern uint getuid();

        public string User { get; private set; }

        public static WindowsIdentity GetCurrent()
            => new WindowsIdentity { User = "S-1-5-21-0-0-0-" + getuid() };
    }
}
