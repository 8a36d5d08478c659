/*
 * Serves as the base for button chrome elements that draw with one theme handle for the BUTTON
 * class, shared by all instances. Each instance remembers the handle it last used and rebuilds its
 * bitmaps on render once UpdateThemeHandle has replaced the shared handle.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Keiki
{
    public abstract class NativeButtonChromeBase : NativeChromeBase
    {
        protected IntPtr hThemeOld;

        protected NativeButtonChromeBase()
        {
            // Starting from the current handle means the first render rebuilds nothing unless the
            // handle changes after construction.
            hThemeOld = hTheme;
        }

        protected internal static void UpdateThemeHandle()
        {
            if (hTheme != IntPtr.Zero)
            {
                // The old handle is closed before reopening so it is not left open.
                CloseThemeData(hTheme);
                hTheme = IntPtr.Zero;
            }
            hTheme = OpenThemeData(IntPtr.Zero, "BUTTON");
        }

        protected void UpdateBitmapsIfChanged()
        {
            if (hThemeOld == hTheme)
            {
                return;
            }
            hThemeOld = hTheme;
            UpdateBitmaps();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect rctRender = new Rect(0, 0, ActualWidth, ActualHeight);

            UpdateBitmapsIfChanged();
            // Animates is checked on each render, so one element can switch between plain and
            // animated drawing.
            if (!Animates())
            {
                DrawBackground(drawingContext,
                               ref rctRender);
            }
            else
            {
                DrawBackgroundAnimated(drawingContext,
                                       ref rctRender);
            }
        }

        protected static IntPtr hTheme = IntPtr.Zero;
    }
}
