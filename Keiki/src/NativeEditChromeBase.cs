/*
 * Keeps one static visual-styles handle for the EDIT class, shared by every chrome built on this
 * base, and rebuilds an instance's bitmaps when that handle is reopened. UpdateThemeHandle closes
 * and reopens the handle. Each instance remembers the handle it last built with, and OnRender
 * rebuilds if needed, then draws the animated or static background.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Keiki
{
    public abstract class NativeEditChromeBase : NativeChromeBase
    {
        protected static new IntPtr hTheme = IntPtr.Zero;
        protected IntPtr hThemeOld;

        protected NativeEditChromeBase()
        {
            // Because this starts equal to the current handle, OnRender skips the rebuild until
            // the handle changes.
            hThemeOld = hTheme;
        }

        protected internal new static void UpdateThemeHandle()
        {
            if (hTheme != IntPtr.Zero)
            {
                NativeChromeBase.CloseThemeData(hTheme);
                hTheme = IntPtr.Zero;
            }

            hTheme = NativeChromeBase.OpenThemeData(IntPtr.Zero, "EDIT");
        }

        protected void UpdateBitmapsIfChanged()
        {
            if (hThemeOld == hTheme)
                return;

            hThemeOld = hTheme;
            UpdateBitmaps();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect bounds = new Rect(0, 0, ActualWidth, ActualHeight);

            UpdateBitmapsIfChanged();

            if (!Animates())
                DrawBackground(drawingContext, ref bounds);
            else
                DrawBackgroundAnimated(drawingContext, ref bounds);
        }
    }
}
