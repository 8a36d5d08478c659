/*
 * Declares the user32 and uxtheme functions, Win32 structures and message constants the windows
 * use, and adds two kinds of helper on top. GetWindowLong and SetWindowLong pick the 32- or 64-bit
 * user32 entry point by IntPtr.Size. IsOverClientArea turns the current message's screen point
 * into client coordinates and tests it against the client rectangle. WM_SHOWFIRSTINSTANCE is
 * registered when the class is first used, from a fixed prefix joined to App.RegistryValueName, so
 * every process using the same string gets the same message number.
 */
using System;
using System.Runtime.InteropServices;

namespace Keiki
{
    /// <summary>
    /// Win32 declarations and constants shared by the windows.
    /// </summary>
    public class NativeMethods
    {
        /// <summary>
        /// Used as a window handle, this value makes SendMessage deliver the message to every
        /// top-level window.
        /// </summary>
        public const int HWND_BROADCAST = 0xffff;
        public const int GWL_STYLE = -16;
        /// <summary>
        /// Style bits found in the value read with GWL_STYLE.
        /// </summary>
        public const int WS_MAXIMIZEBOX = 0x10000;
        public const int WS_MINIMIZEBOX = 0x20000;
        public const int WM_SIZE = 0x0005;
        public const int WM_SYSCOLORCHANGE = 0x0015;
        public const int WM_SETTINGCHANGE = 0x001A;
        public const int WM_NCHITTEST = 0x0084;
        public const int WM_DWMCOLORIZATIONCOLORCHANGED = 0x0320;

        /// <summary>
        /// Broadcast by a second copy of the app to make the running one show its window.
        /// </summary>
        public static readonly int WM_SHOWFIRSTINSTANCE = RegisterWindowMessage("WM_SHOWFIRSTINSTANCE|" + App.RegistryValueName);

        /// <summary>
        /// Sequential layout keeps the four ints in declared order, as the native MARGINS expects,
        /// so the field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }

        /// <summary>
        /// Right and Bottom lie one past the last pixel, which is why IsOverClientArea compares
        /// them with &lt; and ToRect-style width is Right - Left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Passed by ref to ScreenToClient, which overwrites X and Y in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Returns the same number for the same string in every process of the session, and 0 on
        /// failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ScreenToClient(IntPtr hWnd, ref POINT point);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetCursorPos(out POINT point);

        /// <summary>
        /// Packs the screen x in the low word and y in the high word of the result.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetMessagePos();

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong32(HandleRef hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(HandleRef hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(HandleRef hWnd, int index, int value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(HandleRef hWnd, int index, IntPtr value);

        /// <summary>
        /// GetWindowLongPtr exists only in 64-bit user32, where the value is pointer sized.
        /// </summary>
        public static IntPtr GetWindowLong(HandleRef hWnd, int index)
        {
            // On 32-bit the int result is widened into an IntPtr so both paths return the same
            // type.
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, index) : new IntPtr(GetWindowLong32(hWnd, index));
        }

        public static IntPtr SetWindowLong(HandleRef hWnd, int index, IntPtr value)
        {
            // Returns the previous value of the slot, with the same 32/64-bit split as
            // GetWindowLong.
            return IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, value) : new IntPtr(SetWindowLong32(hWnd, index, value.ToInt32()));
        }

        /// <summary>
        /// Whether the screen point of the message being handled lies in the window's client area.
        /// WM_SETCURSOR's lParam holds no point, so the point comes from GetMessagePos for every
        /// message.
        /// </summary>
        public static bool IsOverClientArea(IntPtr hWnd, IntPtr wParam, IntPtr lParam)
        {
            // Example: a packed value of 0xFFF60014 gives X = 0x0014 = 20 and Y = (short)0xFFF6 =
            // -10.
            var position = GetMessagePos();
            // Signed words: a point on a monitor left of or above the primary one is negative.
            var point = new POINT { X = (short)(position & 0xFFFF), Y = (short)(position >> 16) };
            RECT client;
            // ScreenToClient must run first because it rewrites point into client coordinates; if
            // either call fails the point counts as outside.
            if (!ScreenToClient(hWnd, ref point) || !GetClientRect(hWnd, out client)) return false;
            // Half-open test: GetClientRect gives Left and Top of 0, so a point with X equal to
            // client.Right is outside.
            return point.X >= client.Left && point.X < client.Right && point.Y >= client.Top && point.Y < client.Bottom;
        }

        // Windows 8 immersive colours, exported by uxtheme by ordinal only.
        [DllImport("uxtheme.dll", EntryPoint = "#98")]
        public static extern uint GetImmersiveUserColorSetPreference(bool forceCheckRegistry, bool skipCheckOnFail);

        [DllImport("uxtheme.dll", EntryPoint = "#95")]
        public static extern uint GetImmersiveColorFromColorSetEx(uint immersiveColorSet, int immersiveColorType, bool ignoreHighContrast, int highContrastCacheMode);
    }
}
