/*
 * Draws a group-box frame behind one child. It renders the themed group-box part, or an etched GDI
 * edge when there is no theme handle, into native DIB sections and wraps them as WPF bitmaps, one
 * per state. MeasureOverride grows the child's desired size by the frame extent, and
 * ArrangeOverride places the child inside the theme's content rectangle. When the arranged size
 * changes, UpdateBitmaps rebuilds the images, either at once or via updatetimer, and
 * DrawBackground then picks the image that matches IsEnabled. Theme handle, device contexts,
 * DPIratio and the handle arrays come from the base classes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.IO;


//Uses the Windows Aero UxTheme for bitmap access, nice icons etc

namespace Keiki
{
    public class NativeGroupBoxChrome : NativeButtonChromeBase
    {
        /// <summary>
        /// Part id of the group box in the theme, passed to every theme call below; state ids come
        /// from GROUPBOXSTATES.
        /// </summary>
        protected const int BP_GROUPBOX = 4;
        /// <summary>
        /// Values serve both as theme state ids and as indexes into images: GBS_NORMAL is 1 and
        /// GBS_DISABLED is 2, so slot 0 of images stays empty.
        /// </summary>
        private enum GROUPBOXSTATES
        {
            GBS_NORMAL = 1,
            GBS_DISABLED
        }

        /// <summary>
        /// When zero, a size change rebuilds the bitmaps directly in ArrangeOverride instead of
        /// going through updatetimer.
        /// </summary>
        protected int UPDATEDELAY;

        public static readonly DependencyProperty BackgroundProperty;
        public static readonly DependencyProperty RenderEnabledProperty;

        protected override bool Animates()
        {
            return false;
        }
        static NativeGroupBoxChrome()
        {
            // connect the override with the style you want it to use
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NativeGroupBoxChrome),
               new FrameworkPropertyMetadata(typeof(NativeGroupBoxChrome)));
            // Reuses Control.Background under this owner with AffectsRender, so a new value
            // triggers a redraw.
            BackgroundProperty =
            Control.BackgroundProperty.AddOwner(typeof(NativeGroupBoxChrome),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
            // Its change callback only invalidates the visual.
            RenderEnabledProperty = DependencyProperty.Register("RenderEnabled", typeof(bool), typeof(NativeGroupBoxChrome), new FrameworkPropertyMetadata(false, OnRenderEnabledChanged));
            // DrawBackground chooses the normal or disabled image from IsEnabled, so AffectsRender
            // is what makes a toggle show the other image.
            UIElement.IsEnabledProperty.OverrideMetadata(typeof(NativeGroupBoxChrome),
                new FrameworkPropertyMetadata(true,
                    FrameworkPropertyMetadataOptions.AffectsRender));

            // Runs the base theme setup once, when the type is first used, ahead of any instance's
            // layout calls.
            UpdateThemeHandle();
        }

        public NativeGroupBoxChrome()
        {
            // Two states plus one gives three slots; index 0 is left empty so images[1] and
            // images[2] line up with the state ids passed to DrawThemeBackground.
            images = new BitmapSource[Enum.GetValues(typeof(GROUPBOXSTATES)).Length + 1];

        }
        /// <summary>
        /// Hides the base static method of the same name and only forwards to it.
        /// </summary>
        protected static void UpdateThemeHandle()
        {
            NativeButtonChromeBase.UpdateThemeHandle();

        }


        /// <summary>
        /// The group box reports no animation, and this path draws the same static image as
        /// DrawBackground.
        /// </summary>
        protected override void DrawBackgroundAnimated(DrawingContext dc, ref Rect bounds)
        {
            DrawBackground(dc, ref bounds);
        }

        // === Callbacks ===
        private static void OnRenderEnabledChanged(DependencyObject o,
            DependencyPropertyChangedEventArgs e)
        {
            NativeGroupBoxChrome chrome = (NativeGroupBoxChrome)o;
            // Only a redraw is requested, not a new layout.
            chrome.InvalidateVisual();
        }
        // === Public Getters/Setters ===
        public bool RenderEnabled
        {
            get { return (bool)GetValue(RenderEnabledProperty); }
            set { SetValue(RenderEnabledProperty, value); }
        }

        // === Override Methods ===
        protected override Size ArrangeOverride(Size finalSize)
        {
            UIElement content = Child;
            // Arrange the templated parent
            if (content != null)
            {
                // The child gets only the area inside the frame, computed from the full final
                // size.
                Rect rect = GetContentRect(finalSize);
                //Determine the location and size of the Child within the content rect
                content.Arrange(rect);
            }
            //If the size changed, re-create the bitmaps
            if (!(finalSize.Equals(oldSize)))
            {
                // UpdateBitmaps reads currentbounds, so it must be set before either the immediate
                // rebuild or the timer restart.
                currentbounds = finalSize;
                oldSize = finalSize;
                // The first size is always built at once so DrawBackground has images. Later
                // changes with a nonzero UPDATEDELAY only stop and restart updatetimer here.
                if (firstrender || UPDATEDELAY == 0)
                {
                    UpdateBitmaps();
                    firstrender = false;
                }
                else
                {
                    updatetimer.Stop();
                    updatetimer.Start();
                }
            }

            return finalSize;
        }
        protected override Size MeasureOverride(Size availableSize)
        {
            //Attempt to Measure the child
            UIElement content = Child;
            // With no child the element asks for at most 4 by 4, the same size at or below which
            // DrawBackground draws nothing.
            if (content != null)
            {
                //Based on the size of the aero frame shrink the size available to the rect available to the child object
                Rect rect = GetContentRect(availableSize);
                //Get the child object to measure the size available to it
                content.Measure(new Size(rect.Width, rect.Height));

                //The size the child object desires for itself within the confines of its available measured space
                Size desiredSize = content.DesiredSize;
                //Expand the size available to the child to encorporate the margin (as specified in Aero theme) for the aero frame
                Rect totalRect = GetBackgroundRect(desiredSize);
                // Only the size of the expanded rect is kept; its origin is dropped.
                Size totalSize = new Size(totalRect.Width, totalRect.Height);
                desiredSize.Width = totalSize.Width;
                desiredSize.Height = totalSize.Height;
                return desiredSize;
            }
            //no child, this is a terminating element without contents
            else
            {
                //Math.min effectively bounds the max size to which the empty element will stretch to
                return new Size(Math.Min(4, availableSize.Width), Math.Min(4, availableSize.Height));
            }
        }
        protected Rect GetBackgroundRect(Size contentSize)
        {
            return GetBackgroundRect(new Rect(0, 0, contentSize.Width, contentSize.Height));
        }
        /// <summary>
        /// Scales the content rect to device pixels by DPIratio and asks the theme for the full
        /// extent of the group-box part in state 1. It then divides back and rounds. For example,
        /// at DPIratio 1.5 a 100-unit width becomes 150 pixels; if the frame adds 3 pixels per
        /// side, 156 / 1.5 gives 104 units.
        /// </summary>
        protected Rect GetBackgroundRect(Rect contentRect)
        {
            if (hTheme != IntPtr.Zero)
            {
                NativeChromeBase.RECT content = new NativeChromeBase.RECT
                {
                    _Left = (int)Math.Round(contentRect.Left * DPIratio),
                    _Top = (int)Math.Round(contentRect.Top * DPIratio),
                    _Right = (int)Math.Round(contentRect.Right * DPIratio),
                    _Bottom = (int)Math.Round(contentRect.Bottom * DPIratio)
                };
                NativeChromeBase.RECT background;
                NativeChromeBase.GetThemeBackgroundExtent(hTheme, hdc, BP_GROUPBOX, 1, ref content, out background);
                //mah dpi handling fix when not using 96 dpi desktop resolution
                Rect resultRect = new Rect(new Point(Math.Round(background._Left / DPIratio), (Math.Round(background._Top / DPIratio))),
                                            new Point(Math.Round(background._Right / DPIratio), (Math.Round(background._Bottom / DPIratio))));
                return resultRect;
            }
            else
            {
                // Without a theme the frame is the system thick-border size on each side. For
                // example, 100 by 50 content with 4-unit borders gives a rect from (-4,-4) to
                // (104,54).
                double borderWidth = SystemParameters.ThickVerticalBorderWidth;
                double borderHeight = SystemParameters.ThickHorizontalBorderHeight;


                Rect resultRect = new Rect(new Point(contentRect.Left - borderWidth, contentRect.Top - borderHeight),
                    new Point(contentRect.Right + borderWidth, contentRect.Bottom + borderHeight));
                return resultRect;
            }
        }
        protected Rect GetContentRect(Size boundingSize)
        {
            return GetContentRect(new Rect(0, 0, boundingSize.Width, boundingSize.Height));
        }
        protected Rect GetContentRect(Rect boundingRect)
        {
            if (hTheme != IntPtr.Zero)
            {
                int boundingWidth;
                // Measure can pass infinite space, which cannot be cast to int, so it is clamped
                // to int.MaxValue first.
                if (Double.IsInfinity(boundingRect.Width))
                {
                    boundingWidth = int.MaxValue;
                }
                else
                {
                    boundingWidth = (int)Math.Round(boundingRect.Width);
                }
                int boundingHeight;
                if (Double.IsInfinity(boundingRect.Height))
                {
                    boundingHeight = int.MaxValue;
                }
                else
                {
                    boundingHeight = (int)Math.Round(boundingRect.Height);
                }
                // Math.Min keeps the scaled size in int range, since int.MaxValue times a DPIratio
                // above 1 would not fit the cast.
                NativeChromeBase.RECT bounding = new NativeChromeBase.RECT
                {
                    _Left = 0,
                    _Top = 0,
                    _Right = (int)Math.Min(int.MaxValue, Math.Ceiling(boundingWidth * DPIratio)),
                    _Bottom = (int)Math.Min(int.MaxValue, Math.Ceiling(boundingHeight * DPIratio))

                };
                NativeChromeBase.RECT content;
                NativeChromeBase.GetThemeBackgroundContentRect(hTheme, IntPtr.Zero, BP_GROUPBOX, 1, ref bounding, out content);
                Rect resultRect = new Rect(new Point(Math.Round(content._Left / DPIratio), (Math.Round(content._Top / DPIratio))),
                                            new Point(Math.Round(content._Right / DPIratio), (Math.Round(content._Bottom / DPIratio))));
                return resultRect;
            }
            else
            {
                double borderWidth = SystemParameters.ThickVerticalBorderWidth / DPIratio;
                double borderHeight = SystemParameters.ThickHorizontalBorderHeight / DPIratio;
                Rect resultRect = new Rect(new Point(boundingRect.Left + borderWidth, boundingRect.Top + borderHeight),
                    new Point(boundingRect.Right - borderWidth, boundingRect.Bottom - borderHeight));
                return resultRect;
            }
        }

        protected override void DrawBackground(DrawingContext dc, ref Rect bounds)
        {
            // Images are drawn only above 4 by 4 in both directions, matching the empty-element
            // size from MeasureOverride.
            if (bounds.Width > 4 && bounds.Height > 4)
            {
                GROUPBOXSTATES groupboxState = GROUPBOXSTATES.GBS_NORMAL;
                // Test Disabled first
                if (!IsEnabled)
                    groupboxState = GROUPBOXSTATES.GBS_DISABLED;
                // draw
                dc.DrawImage(images[(int)groupboxState], bounds);
            }
        }
        /// <summary>
        /// Renders each state into its own DIB section, backed by a file mapping and selected into
        /// mdc, then wraps the same memory as a WPF BitmapSource. The handles stay in memsections
        /// and hbitmaps until the next rebuild releases them.
        /// </summary>
        protected override void UpdateBitmaps()
        {
            // Sizes are in device pixels: 200 by 80 units at DPIratio 1.25 gives 250 by 100
            // pixels.
            int PWIDTH = (int)Math.Round(currentbounds.Width * DPIratio);
            int PHEIGHT = (int)Math.Round(currentbounds.Height * DPIratio);

            // Premultiplied alpha is read only with a theme on major version 6 or later; otherwise
            // Bgr32 is read and alpha is added in the pass below.
            PixelFormat pf = hTheme == IntPtr.Zero || Environment.OSVersion.Version.Major < 6 ? PixelFormats.Bgr32 : PixelFormats.Pbgra32;
            int bpp = pf.BitsPerPixel;
            // At 32 bits per pixel each row takes 4 bytes per pixel, so 250 pixels give a
            // 1000-byte stride and 100 rows need 100,000 bytes.
            int stride = PWIDTH * (bpp / 8);
            uint memsize = (uint)(stride * PHEIGHT);

            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

            NativeChromeBase.BITMAPV5HEADER bitmap = new NativeChromeBase.BITMAPV5HEADER();
            bitmap.bV5Size = (uint)Marshal.SizeOf(bitmap);
            bitmap.bV5Width = PWIDTH;
            // A negative height makes the DIB top-down, so its first row is the top row, which is
            // the order BitmapSource reads.
            bitmap.bV5Height = -PHEIGHT;
            bitmap.bV5Planes = 1;
            bitmap.bV5BitCount = 32;
            bitmap.bV5AlphaMask = 0xff000000;
            bitmap.bV5RedMask = 0x00ff0000;
            bitmap.bV5GreenMask = 0x0000ff00;
            bitmap.bV5BlueMask = 0x000000ff;
            NativeChromeBase.RECT bitmapRect = new NativeChromeBase.RECT { _Bottom = PHEIGHT, _Left = 0, _Right = PWIDTH, _Top = 0 };
            UInt32 colorused = 0;

            IntPtr bitsptr;
            //Attempt cleanup of resources first 
            DeselectBitmaps();
            if (hbitmaps != null)
            {
                for (int i = 0; i < hbitmaps.Length; i++)
                {
                    if (hbitmaps[i] != IntPtr.Zero)
                    {
                        NativeChromeBase.DeleteObject(hbitmaps[i]);
                        hbitmaps[i] = IntPtr.Zero;
                    }
                }
            }
            if (memsections != null)
            {
                for (int i = 0; i < memsections.Length; i++)
                {
                    if (memsections[i] != IntPtr.Zero)
                    {
                        NativeChromeBase.CloseHandle(memsections[i]);
                        memsections[i] = IntPtr.Zero;
                    }
                }
            }
            if (transitionHbitmap != IntPtr.Zero)
            {
                NativeChromeBase.CloseHandle(transitionMemsection);
                transitionMemsection = IntPtr.Zero;
            }
            if (transitionHbitmap != IntPtr.Zero)
            {
                NativeChromeBase.DeleteObject(transitionHbitmap);
                transitionHbitmap = IntPtr.Zero;
            }
            // One handle per image slot except the empty slot 0.
            hbitmaps = new IntPtr[images.Length - 1];
            memsections = new IntPtr[images.Length - 1];

            //Setup hbitmaps and memsections
            for (int i = 1; i < images.Length; i++) //images 0 is left empty deliberately
            {
                // With INVALID_HANDLE_VALUE the mapping is backed by the paging file rather than a
                // disk file. The DIB's pixels live in it, which lets
                // CreateBitmapSourceFromMemorySection read them later.
                memsections[i - 1] = NativeChromeBase.CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, NativeChromeBase.FileMapProtection.PageReadWrite,
                    0, memsize, null);
                hbitmaps[i - 1] = NativeChromeBase.CreateDIBSection(hdc, ref bitmap, colorused, out bitsptr, memsections[i - 1], 0);
                // Selecting the bitmap makes the fill and draw calls below paint into it.
                NativeChromeBase.SelectObject(mdc, hbitmaps[i - 1]);

                if (hTheme != IntPtr.Zero)//aero
                {
                    // Below version 6 the area is first filled with the key brush, so untouched
                    // pixels can be recognised in the alpha pass.
                    if (Environment.OSVersion.Version.Major < 6) //highdpi stuff was introduced in vista
                    {
                        IntPtr keyBrush = NativeChromeBase.CreateSolidBrush(0xff00ff);
                        NativeChromeBase.FillRect(mdc, ref bitmapRect, keyBrush);
                        NativeChromeBase.DeleteObject(keyBrush);
                    }
                    // The loop index is passed as the theme state id, so slot 1 gets the normal
                    // look and slot 2 the disabled look.
                    NativeChromeBase.DrawThemeBackground(hTheme, mdc, BP_GROUPBOX, i, ref bitmapRect, ref bitmapRect);
                }
                else // compatability/no-aero
                {
                    // Without a theme both slots get the same key fill and etched edge, so the
                    // normal and disabled images are identical.
                    IntPtr keyBrush = NativeChromeBase.CreateSolidBrush(0xff00ff);
                    NativeChromeBase.FillRect(mdc, ref bitmapRect, keyBrush);
                    NativeChromeBase.DrawEdge(mdc, ref bitmapRect, (uint)NativeChromeBase.EdgeFlags.EDGE_ETCHED, (uint)NativeChromeBase.BorderFlags.TopLeftRightBottom);
                    NativeChromeBase.DeleteObject(keyBrush);
                }
            }
            for (int i = 1; i < images.Length; i++) //images 0 is left empty deliberately
            {
                // Reads the section memory directly, using the chosen format and stride.
                BitmapSource result = Imaging.CreateBitmapSourceFromMemorySection(memsections[i - 1], bitmapRect.Width,
                    bitmapRect.Height, pf, stride, 0);
                //sometimes alpha/transparency is not populated right, mah dirty hack (is this a driver bug?)
                //Windows Vista default driver? (Added only for legacy DwmEnable behaviour)
                if (hTheme == IntPtr.Zero || Environment.OSVersion.Version.Major < 6)
                {
                    byte[] pixels = new byte[bitmapRect.Height * stride];
                    result.CopyPixels(pixels, stride, 0);
                    // Every pixel whose blue, green and red bytes differ from the key fill gets
                    // alpha 0xff; key-coloured pixels keep their existing alpha byte.
                    for (int j = 0; j < pixels.Length / 4; j++)
                    {
                        if (pixels[(j * 4)] != 0xff || pixels[(j * 4) + 1] != 0x00 || pixels[(j * 4) + 2] != 0xff)
                        {
                            pixels[(j * 4) + 3] = 0xff;
                        }
                    }
                    // Re-creating the copy as Bgra32 makes WPF treat the fourth byte as alpha,
                    // which Bgr32 ignored.
                    result = BitmapSource.Create(bitmapRect.Width, bitmapRect.Height,
                        DPIX, DPIY, PixelFormats.Bgra32, null, pixels, stride);
                }
                // Stored at the state index that DrawBackground reads.
                images[i] = result;
            }
        }
    }
}
