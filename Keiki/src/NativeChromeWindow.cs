/*
 * Base window that hooks its own native message stream once the handle exists. It refreshes the
 * shared chrome theme on composition, theme or system-color changes. On destroy it marks itself
 * destroyed and has NativeChromeBase dispose destroyed objects.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Keiki
{
    public class NativeChromeWindow : Window
    {
        public bool IsDestroyed = false;

        public const int WM_DESTROY = 0x0002;
        public const int WM_DWMCOMPOSITIONCHANGED = 0x031E;
        public const int WM_THEMECHANGED = 0x031A;
        public const int WM_SYSCOLORCHANGE = 0x15;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The hook is added only if the window has an HwndSource; with no source, no messages
            // are watched.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
                source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Messages are acted on only while the window is loaded and visible, except the
            // destroy message, which also comes to a window closed while hidden; others pass
            // through untouched.
            if ((IsLoaded && Visibility == Visibility.Visible) || msg == WM_DESTROY)
            {
                switch (msg)
                {
                    case WM_DWMCOMPOSITIONCHANGED:
                    case WM_THEMECHANGED:
                    case WM_SYSCOLORCHANGE:
                        NativeChromeBase.UpdateTheme();
                        break;
                    case WM_DESTROY:
                        IsDestroyed = true;
                        NativeChromeBase.DisposeDestroyedObjects();
                        break;
                }
            }

            // Returning zero without setting handled lets WPF still process every message
            // normally.
            return IntPtr.Zero;
        }
    }
}
