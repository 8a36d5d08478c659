using System;
using System.Runtime.InteropServices;

namespace Keiki
{
    /// <summary>
    /// The native tooltip window; Dispose destroys it at shutdown.
    /// </summary>
    public class NativeToolTip
    {
        private static IntPtr handle;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyWindow(IntPtr hWnd);

        public static void Dispose()
        {
            if (handle != IntPtr.Zero)
            {
                DestroyWindow(handle);
                handle = IntPtr.Zero;
            }
        }
    }
}
