// Stand-in, for hosts other than Windows, for the WindowsIdentity and WindowsPrincipal members
// that the launcher calls; mono's WindowsIdentity.User is not implemented. The identity is the
// process's Unix user, and only root is in the Administrators role.
using System.Runtime.InteropServices;

namespace System.Security.Principal {
    internal sealed class WindowsIdentity : IDisposable {
        internal readonly uint Uid;
        private WindowsIdentity(uint uid) { Uid=uid; }
        [DllImport("libc")] private static extern uint geteuid();
        internal static WindowsIdentity GetCurrent() { return new WindowsIdentity(geteuid()); }
        // S-1-22-1 is the authority under which Unix users get their SIDs.
        internal SecurityIdentifier User { get { return new SecurityIdentifier("S-1-22-1-"+Uid); } }
        public void Dispose() {}
    }
    internal sealed class WindowsPrincipal {
        private readonly WindowsIdentity identity;
        internal WindowsPrincipal(WindowsIdentity identity) { this.identity=identity; }
        internal bool IsInRole(WindowsBuiltInRole role) { return role==WindowsBuiltInRole.Administrator && identity.Uid==0; }
    }
}
