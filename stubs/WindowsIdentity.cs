/*
 * Stand-in for WindowsIdentity, whose User Mono does not implement. It is compiled into the exe
 * only off Windows, where it overrides mscorlib's type (warning CS0436). The SID is made from the
 * real Unix user id.
 */
using System.Runtime.InteropServices;

namespace System.Security.Principal
{
    internal sealed class WindowsIdentity : IDisposable
    {
        private readonly SecurityIdentifier user;

        private WindowsIdentity(SecurityIdentifier user)
        {
            this.user = user;
        }

        public SecurityIdentifier User
        {
            get { return user; }
        }

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity(new SecurityIdentifier("S-1-22-1-" + getuid()));
        }

        public void Dispose()
        {
        }

        [DllImport("libc")]
        private static extern uint getuid();
    }
}
