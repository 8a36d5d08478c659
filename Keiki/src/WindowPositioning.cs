using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Point = System.Windows.Point;

namespace Keiki
{
    /// <summary>
    /// Where the taskbar, the tray icon and the cursor are, and where the usage window goes. All
    /// values are device pixels.
    /// </summary>
    public class WindowPositioning
    {
        public enum TaskBarAlignment { Left, Top, Right, Bottom }

        public class TaskBarInfo
        {
            public TaskBarAlignment Alignment { get; set; }
            public Rect Bounds { get; set; }
        }

        private const int ABM_GETTASKBARPOS = 5;

        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public NativeMethods.RECT rc;
            public IntPtr lParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NOTIFYICONIDENTIFIER
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uID;
            public Guid guidItem;
        }

        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(int message, ref APPBARDATA data);

        [DllImport("shell32.dll")]
        private static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER identifier, out NativeMethods.RECT iconLocation);

        private static Rect ToRect(NativeMethods.RECT rect)
        {
            return new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        }

        /// <summary>
        /// The taskbar's edge (its ABE_ value matches TaskBarAlignment) and rectangle.
        /// </summary>
        public static TaskBarInfo GetTaskBarInfo()
        {
            var data = new APPBARDATA { cbSize = Marshal.SizeOf(typeof(APPBARDATA)) };
            SHAppBarMessage(ABM_GETTASKBARPOS, ref data);
            return new TaskBarInfo { Alignment = (TaskBarAlignment)data.uEdge, Bounds = ToRect(data.rc) };
        }

        public static Rect GetWindowSize(IntPtr hWnd)
        {
            NativeMethods.RECT rect;
            NativeMethods.GetWindowRect(hWnd, out rect);
            return ToRect(rect);
        }

        public static Rect GetWindowClientAreaSize(IntPtr hWnd)
        {
            NativeMethods.RECT rect;
            NativeMethods.GetClientRect(hWnd, out rect);
            return ToRect(rect);
        }

        /// <summary>
        /// The tray icon's rectangle. Shell_NotifyIconGetRect needs Windows 7; before it, or when
        /// it fails, the notification area's rectangle stands in.
        /// </summary>
        private static Rect GetNotifyIconRect(NotifyIcon notifyIcon)
        {
            // NotifyIcon keeps its message window and icon ID private.
            var window = (NativeWindow)typeof(NotifyIcon).GetField("window", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(notifyIcon);
            if (window == null) return Rect.Empty;
            var id = (int)typeof(NotifyIcon).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(notifyIcon);
            var identifier = new NOTIFYICONIDENTIFIER { cbSize = Marshal.SizeOf(typeof(NOTIFYICONIDENTIFIER)), hWnd = window.Handle, uID = (uint)id };
            NativeMethods.RECT rect;

            try
            {
                if (Shell_NotifyIconGetRect(ref identifier, out rect) == 0) return ToRect(rect);
            }
            catch (EntryPointNotFoundException)
            {
            }

            var tray = NativeMethods.FindWindowEx(NativeMethods.FindWindow("Shell_TrayWnd", null), IntPtr.Zero, "TrayNotifyWnd", null);
            NativeMethods.GetWindowRect(tray, out rect);
            return ToRect(rect);
        }

        /// <summary>
        /// The top left corner for a window of the given size beside the tray icon, on the
        /// taskbar's side, kept inside the work area; App.WindowOffsetHorizontal and
        /// App.WindowOffsetVertical (device-independent) keep it off the edges. A pinned window
        /// is placed the same way.
        /// </summary>
        public static Point GetWindowPosition(NotifyIcon notifyIcon, double width, double height, double dpi, bool pinned)
        {
            var icon = GetNotifyIconRect(notifyIcon);
            var centre = new Point(icon.Left + icon.Width / 2, icon.Top + icon.Height / 2);
            var screen = Screen.FromPoint(new System.Drawing.Point((int)centre.X, (int)centre.Y)).WorkingArea;
            var horizontal = App.WindowOffsetHorizontal * dpi;
            var vertical = App.WindowOffsetVertical * dpi;

            double x = centre.X - width / 2;
            double y = centre.Y - height / 2;

            switch (GetTaskBarInfo().Alignment)
            {
                case TaskBarAlignment.Left:
                    x = screen.Left + horizontal;
                    break;
                case TaskBarAlignment.Top:
                    y = screen.Top + vertical;
                    break;
                case TaskBarAlignment.Right:
                    x = screen.Right - width - horizontal;
                    break;
                default:
                    y = screen.Bottom - height - vertical;
                    break;
            }

            x = Math.Max(screen.Left + horizontal, Math.Min(x, screen.Right - width - horizontal));
            y = Math.Max(screen.Top + vertical, Math.Min(y, screen.Bottom - height - vertical));

            return new Point(x, y);
        }

        public static Point GetCursorPosition()
        {
            NativeMethods.POINT point;
            NativeMethods.GetCursorPos(out point);
            return new Point(point.X, point.Y);
        }

        public static bool IsCursorOverNotifyIcon(NotifyIcon notifyIcon)
        {
            return GetNotifyIconRect(notifyIcon).Contains(GetCursorPosition());
        }

        /// <summary>
        /// Whether the taskbar or the overflow area of the notification icons is the foreground
        /// window, as it is just after a click on a tray icon.
        /// </summary>
        public static bool IsNotificationAreaActive
        {
            get
            {
                var foreground = NativeMethods.GetForegroundWindow();
                return foreground != IntPtr.Zero && (foreground == NativeMethods.FindWindow("Shell_TrayWnd", null) || foreground == NativeMethods.FindWindow("NotifyIconOverflowWindow", null));
            }
        }
    }
}
