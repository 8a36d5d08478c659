/*
 * Answers questions about the running Windows and the display, each by a fresh query to Win32 or
 * WPF, with no state kept between calls. The device-capability readings share GetScreenCaps, which
 * borrows the screen DC for a single GetDeviceCaps call and gives it back afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Keiki
{
    /// <summary>
    /// What the running Windows and display offer. The application manifest lists the supported
    /// OS IDs, so Windows 8.1 and later report their own version.
    /// </summary>
    public class Compatibility
    {
        public enum WindowsVersion { WindowsLegacy, WindowsVista, Windows7, Windows8, Windows81, Windows10 }

        private const int SM_CYSMICON = 50;
        private const int SM_REMOTESESSION = 0x1000;
        private const int LOGPIXELSX = 88;
        private const int BITSPIXEL = 12;
        private const int PLANES = 14;

        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled(out bool enabled);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int index);

        /// <summary>
        /// Anything before Vista is legacy (no DWM, no task dialogs); Windows 10 and later count
        /// as Windows10.
        /// </summary>
        public static WindowsVersion CurrentWindowsVersion
        {
            get
            {
                // Buckets by major and minor version. For example, 6.1 gives Windows7, 6.3 (or any
                // minor above 2 under major 6) gives Windows81, and 10.0 gives Windows10.
                var version = Environment.OSVersion.Version;
                if (version.Major < 6) return WindowsVersion.WindowsLegacy;
                if (version.Major > 6) return WindowsVersion.Windows10;
                switch (version.Minor)
                {
                    case 0: return WindowsVersion.WindowsVista;
                    case 1: return WindowsVersion.Windows7;
                    case 2: return WindowsVersion.Windows8;
                    default: return WindowsVersion.Windows81;
                }
            }
        }

        public static bool IsDWMEnabled
        {
            get
            {
                try
                {
                    bool enabled;
                    // The call returns an HRESULT; only 0 (S_OK) together with a true flag counts
                    // as enabled, so any failure code reads as disabled.
                    return DwmIsCompositionEnabled(out enabled) == 0 && enabled;
                }
                catch (DllNotFoundException)
                {
                    // No dwmapi before Vista.
                    return false;
                }
            }
        }

        /// <summary>
        /// GetSystemMetrics returns nonzero for a remote session and 0 otherwise.
        /// </summary>
        public static bool IsRemoteSession { get { return GetSystemMetrics(SM_REMOTESESSION) != 0; } }

        /// <summary>
        /// The height is in physical pixels, not device-independent units; PixelToDIU converts such
        /// values.
        /// </summary>
        public static int SmallIconHeight { get { return GetSystemMetrics(SM_CYSMICON); } }

        public static bool IsHighContrastTheme()
        {
            return SystemParameters.HighContrast;
        }

        public static int GetColourDepth()
        {
            // Bits per pixel times colour planes. For example, 32 bits on 1 plane gives 32, and 8
            // bits on 1 plane gives 8.
            return GetScreenCaps(BITSPIXEL) * GetScreenCaps(PLANES);
        }

        public static int GetRenderCapabilityTier()
        {
            // WPF keeps the tier in the high word of Tier, so the shift gives 0, 1 or 2; for
            // example, 0x00020000 becomes 2.
            return RenderCapability.Tier >> 16;
        }

        /// <summary>
        /// Pixels at the system DPI in device-independent units: 20 pixels at 120 DPI are 16.
        /// </summary>
        public static double PixelToDIU(int pixels)
        {
            return pixels * 96.0 / GetScreenCaps(LOGPIXELSX);
        }

        internal static int GetScreenCaps(int index)
        {
            // A zero window handle gets the DC of the whole screen. The finally block releases it
            // even if GetDeviceCaps throws, so no DC is left held after any call.
            var hdc = GetDC(IntPtr.Zero);
            try
            {
                return GetDeviceCaps(hdc, index);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }
    }
}
