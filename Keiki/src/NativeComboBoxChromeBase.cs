using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Interop;
using Keiki;

namespace Keiki
{
    public abstract class NativeComboBoxChromeBase : NativeChromeBase
    {
        /// <summary>
        /// The current theme handle.
        /// </summary>
        protected static IntPtr hTheme = IntPtr.Zero;

        /// <summary>
        /// The theme handle the bitmaps were last drawn with.
        /// </summary>
        protected IntPtr hThemeOld;

        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        protected NativeComboBoxChromeBase()
        {
            // This records the handle the instance starts with, so a later theme change can be
            // detected.
            hThemeOld = hTheme;
        }

        /// <summary>
        /// Update the current theme.
        /// </summary>
        protected internal static void UpdateThemeHandle()
        {
            // The old handle is closed before a new one is opened. Reopening without closing would
            // leave the old one open.
            if (hTheme != IntPtr.Zero)
            {
                CloseThemeData(hTheme);
                hTheme = IntPtr.Zero;
            }
            hTheme = OpenThemeData(IntPtr.Zero, "COMBOBOX");
        }

        /// <summary>
        /// Checks if the theme has changed and if it has redraws using the new theme.
        /// </summary>
        protected void UpdateBitmapsIfChanged()
        {
            // Each instance redraws its bitmaps once after the shared handle changes, then records
            // the new handle.
            if (hThemeOld != hTheme)
            {
                hThemeOld = hTheme;
                UpdateBitmaps();
            }
        }

        /// <summary>
        /// Renders the chrome.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect bounds = new Rect(0, 0, this.ActualWidth, this.ActualHeight);
            // The bitmaps are refreshed before drawing, so a theme change never draws with stale
            // images.
            UpdateBitmapsIfChanged();
            if (!Animates())
            {
                DrawBackground(drawingContext, ref bounds);
            }
            else
            {
                DrawBackgroundAnimated(drawingContext, ref bounds);
            }
        }
    }
}
