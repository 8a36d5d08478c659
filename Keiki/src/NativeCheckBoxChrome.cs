/*
 * Draws a native check box as a WPF element by pre-rendering one GDI bitmap per check box state
 * and drawing the bitmap that matches the current flags. UpdateBitmaps fills the images array,
 * indexed by raw CHECKBOXSTATES value, using the themed check box part when a theme handle exists
 * and DrawFrameControl otherwise; ArrangeOverride reruns it whenever the arranged size changes.
 * The callbacks for RenderMouseOver, RenderPressed, RenderEnabled and IsChecked either invalidate
 * the visual or, when Animates allows, record a from-state and a to-state and restart the
 * transition timer and stopwatch, subject to the guards each one applies. DrawBackgroundAnimated
 * then cross-fades the two state bitmaps by elapsed time over a duration taken from the static
 * transitionDurations table, which the static constructor fills after refreshing the base theme
 * handle.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Keiki;

namespace Keiki
{
    /// <summary>
    /// Each instance keeps its own three state fields, while the duration table is shared by all
    /// instances; images and transitionDurations are indexed by raw CHECKBOXSTATES values, so index
    /// 0 of each is never filled.
    /// </summary>
    public class NativeCheckBoxChrome : NativeButtonChromeBase
    {
        /// <summary>
        /// The button part for a check box.
        /// </summary>
        protected const int BP_CHECKBOX = 3;

        #region Enums
        /// <summary>
        /// The states for a check box.
        /// </summary>
        private enum CHECKBOXSTATES
        {
            /// <summary>
            /// Values run from 1 to 12 in this order. They serve directly as the theme state id
            /// passed with BP_CHECKBOX, as the images index and as the transitionDurations indexes,
            /// while hbitmaps uses the value minus one, so reordering or renumbering breaks all of
            /// these.
            /// </summary>
            CBS_UNCHECKEDNORMAL = 1,
            CBS_UNCHECKEDHOT,
            CBS_UNCHECKEDPRESSED,
            CBS_UNCHECKEDDISABLED,
            CBS_CHECKEDNORMAL,
            CBS_CHECKEDHOT,
            CBS_CHECKEDPRESSED,
            CBS_CHECKEDDISABLED,
            CBS_MIXEDNORMAL,
            CBS_MIXEDHOT,
            CBS_MIXEDPRESSED,
            CBS_MIXEDDISABLED
        }

        /// <summary>
        /// The possible render states of the knob.
        /// </summary>
        private enum RenderStates
        {
            /// <summary>
            /// Combined with the nullable checked value by GetCheckBoxState to pick one of the
            /// twelve CHECKBOXSTATES.
            /// </summary>
            Normal,
            Hot,
            Pressed,
            Disabled
        }
        #endregion

        #region Private variables
        /// <summary>
        /// The check box state being used before animating starts.
        /// </summary>
        private CHECKBOXSTATES closestState, oldState, currentState;

        /// <summary>
        /// The transition durations for animated effects.
        /// </summary>
        protected static uint[,] transitionDurations;
        #endregion

        #region Dependency properties
        /// <summary>
        /// The background of the chrome.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            Control.BackgroundProperty.AddOwner(
            typeof(NativeCheckBoxChrome),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Whether to render the mouse over state.
        /// </summary>
        public static readonly DependencyProperty RenderMouseOverProperty =
            DependencyProperty.Register(
                "RenderMouseOver",
                typeof(bool),
                typeof(NativeCheckBoxChrome),
                new FrameworkPropertyMetadata(
                    false,
                    new PropertyChangedCallback(OnRenderMouseOverChanged)));

        /// <summary>
        /// Whether to render the pressed state.
        /// </summary>
        public static readonly DependencyProperty RenderPressedProperty =
            DependencyProperty.Register(
                "RenderPressed",
                typeof(bool),
                typeof(NativeCheckBoxChrome),
                new FrameworkPropertyMetadata(
                    false,
                    new PropertyChangedCallback(OnRenderPressedChanged)));

        /// <summary>
        /// Whether to render the enabled state.
        /// </summary>
        public static readonly DependencyProperty RenderEnabledProperty =
            DependencyProperty.Register(
                "RenderEnabled",
                typeof(bool),
                typeof(NativeCheckBoxChrome),
                new FrameworkPropertyMetadata(
                    false,
                    new PropertyChangedCallback(OnRenderEnabledChanged)));

        /// <summary>
        /// The is checked property.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register(
                "IsChecked",
                typeof(bool?),
                typeof(NativeCheckBoxChrome),
                new FrameworkPropertyMetadata(false,
                    new PropertyChangedCallback(OnIsCheckedChanged)));

        /// <summary>
        /// Whether animated transitions are used when state changes.
        /// </summary>
        public static DependencyProperty AnimatedProperty = DependencyProperty.Register(
                "Animated",
                typeof(AnimationSettings),
                typeof(NativeCheckBoxChrome),
                new UIPropertyMetadata(AnimationSettings.Default));
        #endregion

        #region CLR properties
        /// <summary>
        /// Whether to use animations when the element changes state.
        /// </summary>
        public AnimationSettings Animated
        {
            get { return (AnimationSettings)GetValue(AnimatedProperty); }
            set { SetValue(AnimatedProperty, value); }
        }

        /// <summary>
        /// Determines if animations should take place.
        /// </summary>
        protected override bool Animates()
        {
            // Animation needs IsVistaPlus and ThemeActive both true; otherwise a state change just
            // repaints.
            if (!IsVistaPlus() || !ThemeActive) return false;
            // Default defers to the system's client area animation setting, and any value other
            // than Default or True turns animation off.
            return Animated == AnimationSettings.Default ? SystemParameters.ClientAreaAnimation : Animated == AnimationSettings.True;
        }
        #endregion

        #region Constructor

        static NativeCheckBoxChrome()
        {
            // Points the default style lookup at this type, so a style keyed on this type applies.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(NativeCheckBoxChrome),
                new FrameworkPropertyMetadata(typeof(NativeCheckBoxChrome)));
            // Re-registers IsEnabled with AffectsRender so enabling or disabling reruns rendering,
            // which DrawBackground depends on because it reads IsEnabled.
            UIElement.IsEnabledProperty.OverrideMetadata(typeof(NativeCheckBoxChrome),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
            // Runs once per type, so the theme handle and the shared duration table exist before
            // any instance animates.
            UpdateThemeHandle();
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public NativeCheckBoxChrome()
        {
            // At construction the properties hold their registered defaults. RenderEnabled
            // defaults to false, so rs becomes Disabled, and with IsChecked false all three fields
            // start as CBS_UNCHECKEDDISABLED (4).
            RenderStates rs = RenderStates.Normal;
            if (!RenderEnabled)
                rs = RenderStates.Disabled;
            else if (RenderMouseOver)
                rs = RenderStates.Hot;

            // All three fields start equal, so DrawBackgroundAnimated draws a plain image instead
            // of a blend until a callback sets a different target.
            oldState = GetCheckBoxState(rs, IsChecked);
            currentState = GetCheckBoxState(rs, IsChecked);
            closestState = GetCheckBoxState(rs, IsChecked);

            // Sized one more than the 12 states so a raw enum value can index it directly;
            // UpdateBitmaps also derives its handle array sizes from this length.
            images = new BitmapSource[Enum.GetValues(typeof(CHECKBOXSTATES)).Length + 1];
        }
        #endregion

        #region IsChecked property
        /// <summary>
        /// Whether the checkbox is checked.
        /// </summary>
        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        /// <summary>
        /// Sets the transitiondurations variable.
        /// </summary>
        private static void SetTransitionDurations()
        {
            // Sized 13 by 13 for the same reason as images: rows are from-states and columns are
            // to-states, each a raw value from 1 to 12.
            int enumlength = Enum.GetValues(typeof(CHECKBOXSTATES)).Length + 1;
            transitionDurations = new uint[enumlength, enumlength];
            // Without a theme handle or when IsVistaPlus is false, the table stays all zero; the
            // diagonal is zero in every case because same-state pairs are skipped.
            if (hTheme != IntPtr.Zero && IsVistaPlus())
            {
                foreach (CHECKBOXSTATES state1 in Enum.GetValues(typeof(CHECKBOXSTATES)))
                {
                    foreach (CHECKBOXSTATES state2 in Enum.GetValues(typeof(CHECKBOXSTATES)))
                    {
                        if (state1 != state2)
                        {
                            uint value;
                            // The call's return value is ignored, so the stored duration is
                            // whatever the out parameter holds afterwards.
                            GetThemeTransitionDuration(hTheme, BP_CHECKBOX, (int)state1, (int)state2, TMT_TRANSITIONDURATIONS, out value);
                            transitionDurations[(int)state1, (int)state2] = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called when the checkbox is checked.
        /// </summary>
        private static void OnIsCheckedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // This callback shares a pattern with two others. When animating, the fade starts from
            // closestState, the state the running blend currently looks most like, so a change
            // made mid-fade continues from the visible look instead of jumping back.
            NativeCheckBoxChrome cb = (NativeCheckBoxChrome)o;
            if (cb.RenderEnabled)
            {
                if (cb.Animates())
                {
                    // While the box is pressed, a check change starts no fade;
                    // OnRenderPressedChanged starts the next one when the press ends, using the
                    // IsChecked value at that time.
                    if (!cb.RenderPressed)
                    {
                        cb.oldState = cb.closestState;
                        // The target ignores Pressed, because this branch runs only when
                        // RenderPressed is false.
                        cb.currentState = GetCheckBoxState(cb.RenderMouseOver ? RenderStates.Hot : RenderStates.Normal, cb.IsChecked);
                        // The timer is stopped, given the new pair's duration and restarted, and
                        // the stopwatch is reset, so the new fade measures elapsed time from zero.
                        cb.transitiontimer.Stop();
                        cb.transitiontime = transitionDurations[(int)cb.oldState, (int)cb.currentState];
                        cb.transitiontimer.Start();
                        cb.transitionstopwatch.Restart();
                    }
                }
                else { cb.InvalidateVisual(); }
            }
        }

        /// <summary>
        /// Blends the bitmaps of two states into the transition bitmap.
        /// </summary>
        private void GetTransitionBitmap(CHECKBOXSTATES fromstate, CHECKBOXSTATES tostate, byte alpha, Rect bounds)
        {
            // Converts the element size to device pixels; for example, a 13 by 13 bounds at a
            // DPIratio of 1.25 gives 16.25, which rounds to 16.
            int width = (int)Math.Round(bounds.Width * DPIratio);
            int height = (int)Math.Round(bounds.Height * DPIratio);
            // The first pass copies the to-state bitmap into the transition bitmap at full
            // constant alpha, so the result starts as the pure target image.
            SelectObject(mdc, hbitmaps[(int)tostate - 1]);
            SelectObject(mdcTemp, transitionHbitmap);

            BLENDFUNCTION blendFunction = new BLENDFUNCTION(AC_SRC_OVER, 0, 255, 0);
            AlphaBlend(mdcTemp, 0, 0, width, height, mdc, 0, 0, width, height, blendFunction);

            // The second pass paints the from-state over it with constant alpha 255 - alpha. Alpha
            // 0 shows only the from-state and 255 leaves only the to-state; at alpha 64 the
            // from-state weighs 191/255, about 75 percent.
            SelectObject(mdc, hbitmaps[(int)fromstate - 1]);
            BLENDFUNCTION blendFunction2 = new BLENDFUNCTION(AC_SRC_OVER, 0, (byte)(255 - alpha), 0);
            AlphaBlend(mdcTemp, 0, 0, width, height, mdc, 0, 0, width, height, blendFunction2);
        }

        /// <summary>
        /// Updates the theme handle and the transition durations.
        /// </summary>
        protected static void UpdateThemeHandle()
        {
            // The base handle is refreshed first because SetTransitionDurations reads hTheme to
            // query the durations.
            NativeButtonChromeBase.UpdateThemeHandle();
            SetTransitionDurations();
        }

        /// <summary>
        /// Returns the check box state from the given render state.
        /// </summary>
        private static CHECKBOXSTATES GetCheckBoxState(RenderStates state, bool? ischecked)
        {
            // The render state picks the row and the nullable flag picks the column: true gives
            // CHECKED, false gives UNCHECKED and null gives MIXED. For example, Hot with null
            // returns CBS_MIXEDHOT (10).
            switch (state)
            {
                case RenderStates.Normal:
                    if (ischecked == true)
                        return CHECKBOXSTATES.CBS_CHECKEDNORMAL;
                    else if (ischecked == false)
                        return CHECKBOXSTATES.CBS_UNCHECKEDNORMAL;
                    else
                        return CHECKBOXSTATES.CBS_MIXEDNORMAL;
                case RenderStates.Hot:
                    if (ischecked == true)
                        return CHECKBOXSTATES.CBS_CHECKEDHOT;
                    else if (ischecked == false)
                        return CHECKBOXSTATES.CBS_UNCHECKEDHOT;
                    else
                        return CHECKBOXSTATES.CBS_MIXEDHOT;
                case RenderStates.Pressed:
                    if (ischecked == true)
                        return CHECKBOXSTATES.CBS_CHECKEDPRESSED;
                    else if (ischecked == false)
                        return CHECKBOXSTATES.CBS_UNCHECKEDPRESSED;
                    else
                        return CHECKBOXSTATES.CBS_MIXEDPRESSED;
                case RenderStates.Disabled:
                    if (ischecked == true)
                        return CHECKBOXSTATES.CBS_CHECKEDDISABLED;
                    else if (ischecked == false)
                        return CHECKBOXSTATES.CBS_UNCHECKEDDISABLED;
                    else
                        return CHECKBOXSTATES.CBS_MIXEDDISABLED;
                // Reached only for a value outside the four named render states.
                default:
                    return CHECKBOXSTATES.CBS_UNCHECKEDNORMAL;
            }
        }

        /// <summary>
        /// Draw the background of the checkbox.
        /// </summary>
        protected override void DrawBackgroundAnimated(DrawingContext dc, ref Rect bounds)
        {
            // Nothing is drawn when either dimension is 4 or less.
            if (bounds.Width > 4 && bounds.Height > 4)
            {
                if (oldState == currentState)
                {
                    // With no fade pending, the cached image for the state is drawn directly.
                    dc.DrawImage(images[(int)currentState], bounds);
                }
                else
                {
                    // The fade weight grows linearly with elapsed time and is capped at 255. With
                    // a 200 ms duration, 50 ms elapsed gives 63.75, truncated to 63, and 200 ms or
                    // more gives 255.
                    byte alpha = (byte)Math.Min(255, 255 * ((double)transitionstopwatch.ElapsedMilliseconds / transitiontime));
                    // Past the midpoint the blend counts as the target state, and the next state
                    // change fades from that state.
                    closestState = alpha < 128 ? oldState : currentState;
                    GetTransitionBitmap(oldState, currentState, alpha, bounds);
                    // GDI wrote the blend into the mapped memory, so the InteropBitmap is
                    // invalidated to make WPF read the new pixels.
                    transitionBitmap.Invalidate();
                    dc.DrawImage(transitionBitmap, bounds);
                }
            }
        }

        /// <summary>
        /// The mouse over state changed.
        /// </summary>
        private static void OnRenderMouseOverChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeCheckBoxChrome cb = (NativeCheckBoxChrome)o;
            if (cb.RenderEnabled)
            {
                if (cb.Animates())
                {
                    // Uses the same flow as OnIsCheckedChanged; while pressed, entering or leaving
                    // the element keeps the pressed look.
                    if (!cb.RenderPressed)
                    {
                        cb.oldState = cb.closestState;
                        cb.currentState = GetCheckBoxState(cb.RenderMouseOver ? RenderStates.Hot : RenderStates.Normal, cb.IsChecked);
                        cb.transitiontimer.Stop();
                        cb.transitiontime = transitionDurations[(int)cb.oldState, (int)cb.currentState];
                        cb.transitiontimer.Start();
                        cb.transitionstopwatch.Restart();
                    }
                }
                else { cb.InvalidateVisual(); }
            }
        }

        /// <summary>
        /// The pressed state changed.
        /// </summary>
        private static void OnRenderPressedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeCheckBoxChrome cb = (NativeCheckBoxChrome)o;
            if (cb.RenderEnabled)
            {
                if (cb.Animates())
                {
                    // Not gated on RenderPressed, since that is the property that changed; the
                    // target tries Pressed first, then Hot, then Normal.
                    cb.oldState = cb.closestState;
                    cb.currentState = GetCheckBoxState(cb.RenderPressed ? RenderStates.Pressed : cb.RenderMouseOver ? RenderStates.Hot : RenderStates.Normal, cb.IsChecked);
                    cb.transitiontimer.Stop();
                    cb.transitiontime = transitionDurations[(int)cb.oldState, (int)cb.currentState];
                    cb.transitiontimer.Start();
                    cb.transitionstopwatch.Restart();
                }
                else { cb.InvalidateVisual(); }
            }
        }

        /// <summary>
        /// The enabled state changed.
        /// </summary>
        private static void OnRenderEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Runs whether or not RenderEnabled is true. Its target comes from IsEnabled, choosing
            // only between Normal and Disabled without considering hover or press.
            NativeCheckBoxChrome cb = (NativeCheckBoxChrome)o;
            if (cb.Animates())
            {
                cb.oldState = cb.closestState;
                cb.currentState = GetCheckBoxState(cb.IsEnabled ? RenderStates.Normal : RenderStates.Disabled, cb.IsChecked);
                cb.transitiontimer.Stop();
                cb.transitiontime = transitionDurations[(int)cb.oldState, (int)cb.currentState];
                cb.transitiontimer.Start();
                cb.transitionstopwatch.Restart();
            }
            else { cb.InvalidateVisual(); }
        }

        /// <summary>
        /// Whether to render the mouse over state.
        /// </summary>
        public bool RenderMouseOver
        {
            get { return (bool)GetValue(RenderMouseOverProperty); }
            set { SetValue(RenderMouseOverProperty, value); }
        }

        /// <summary>
        /// Whether to render the pressed state.
        /// </summary>
        public bool RenderPressed
        {
            get { return (bool)GetValue(RenderPressedProperty); }
            set { SetValue(RenderPressedProperty, value); }
        }

        /// <summary>
        /// Whether to render the enabled state.
        /// </summary>
        public bool RenderEnabled
        {
            get { return (bool)GetValue(RenderEnabledProperty); }
            set { SetValue(RenderEnabledProperty, value); }
        }


        /// <summary>
        /// Arranges the chrome and redraws the bitmaps when the size changes.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Bitmaps are regenerated only when the arranged size differs from the last one,
            // because each UpdateBitmaps call releases and recreates every GDI bitmap and memory
            // section.
            if (!finalSize.Equals(oldSize))
            {
                // currentbounds must be set before UpdateBitmaps, which reads it to get the pixel
                // size.
                currentbounds = finalSize;
                oldSize = finalSize;
                UpdateBitmaps();
                firstrender = false;
            }
            return finalSize;
        }

        /// <summary>
        /// Determines the desired size.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // The desired size ignores availableSize and never exceeds 13 by 13.
            double ds = Compatibility.PixelToDIU(20);
            return new Size(Math.Min(13, ds), Math.Min(13, ds));
        }

        /// <summary>
        /// Renders the chrome.
        /// </summary>
        protected override void DrawBackground(DrawingContext dc, ref Rect bounds)
        {
            if (bounds.Width > 4 && bounds.Height > 4)
            {
                // The priority is Disabled, then Pressed, then Hot, then Normal. Hot applies only
                // when a theme handle exists, so the unthemed drawing never shows a hover image.
                CHECKBOXSTATES boxstate = GetCheckBoxState(RenderStates.Normal, IsChecked);
                if (!IsEnabled)
                    boxstate = GetCheckBoxState(RenderStates.Disabled, IsChecked);
                else if (RenderPressed)
                    boxstate = GetCheckBoxState(RenderStates.Pressed, IsChecked);
                else if (RenderMouseOver && hTheme != IntPtr.Zero)
                    boxstate = GetCheckBoxState(RenderStates.Hot, IsChecked);
                dc.DrawImage(images[(int)boxstate], bounds);
            }
        }

        /// <summary>
        /// Updates all the images.
        /// </summary>
        protected override void UpdateBitmaps()
        {
            int width = (int)Math.Round(currentbounds.Width * DPIratio);
            int height = (int)Math.Round(currentbounds.Height * DPIratio);

            // Setup destination dibs and dcs.
            PixelFormat pixelFormat = hTheme == IntPtr.Zero ? PixelFormats.Bgr32 : PixelFormats.Pbgra32;
            // Unthemed images use Bgr32, so WPF ignores their alpha byte, while themed images use
            // premultiplied BGRA; both formats are 32 bits, matching bV5BitCount.
            int bitsPerPixel = pixelFormat.BitsPerPixel;
            // Four bytes per pixel with no row padding; a 16 by 16 image gives a stride of 64 and
            // a memsize of 1024 bytes.
            int stride = width * (bitsPerPixel / 8);
            uint memsize = (uint)(stride * height);
            // Passing -1 as the file handle makes CreateFileMapping back each section with the
            // paging file instead of a disk file.
            const int INVALID_HANDLE_VALUE = -1;

            BITMAPV5HEADER dibheader = new BITMAPV5HEADER();
            dibheader.bV5Size = (uint)Marshal.SizeOf(dibheader);
            dibheader.bV5Width = width;
            // A negative height makes the DIB top-down, so row 0 is the top row, matching how WPF
            // reads the section.
            dibheader.bV5Height = -height;
            dibheader.bV5Planes = 1;
            dibheader.bV5BitCount = 32;
            // These masks lay out each pixel in memory as B, G, R, A bytes, the same order as
            // Bgr32 and Pbgra32.
            dibheader.bV5AlphaMask = 0xFF000000;
            dibheader.bV5RedMask = 0x00FF0000;
            dibheader.bV5GreenMask = 0x0000FF00;
            dibheader.bV5BlueMask = 0x000000FF;

            // Win32 flag values for DrawFrameControl, used only on the unthemed path.
            uint DFC_BUTTON = 4;
            uint DFCS_BUTTONCHECK = 0x0000;
            uint DFCS_BUTTON3STATE = 0x0008;
            uint DFCS_INACTIVE = 0x0100;
            uint DFCS_PUSHED = 0x0200;
            uint DFCS_CHECKED = 0x0400;

            // The rectangle is in device pixels and is reused as the draw rectangle, as the clip
            // rectangle and for the bitmap source size.
            RECT backgroundbounds = new RECT { _Left = 0, _Top = 0, _Bottom = height, _Right = width };
            uint DIB_RGB_COLORS = 0;
            IntPtr tmpbits;

            // Delete the old bitmaps.
            DeselectBitmaps();
            // Each non-zero handle is released and then zeroed, so no handle is released twice;
            // null arrays on the first call are skipped.
            if (hbitmaps != null)
                for (int i = 0; i < hbitmaps.Length; i++)
                    if (hbitmaps[i] != IntPtr.Zero)
                    {
                        DeleteObject(hbitmaps[i]);
                        hbitmaps[i] = IntPtr.Zero;
                    }

            if (memsections != null)
                for (int i = 0; i < memsections.Length; i++)
                    if (memsections[i] != IntPtr.Zero)
                    {
                        CloseHandle(memsections[i]);
                        memsections[i] = IntPtr.Zero;
                    }

            // Delete the transition bitmap.
            if (transitionHbitmap != IntPtr.Zero)
            {
                // Both transition releases are guarded by transitionHbitmap, so neither runs on
                // the first call.
                CloseHandle(transitionMemsection);
                transitionMemsection = IntPtr.Zero;
            }

            if (transitionHbitmap != IntPtr.Zero)
            {
                DeleteObject(transitionHbitmap);
                transitionHbitmap = IntPtr.Zero;
            }

            // Create inmemory bitmaps.
            hbitmaps = new IntPtr[images.Length - 1];
            // Both arrays hold one entry per state, 12 here, each at the state value minus one.
            memsections = new IntPtr[images.Length - 1];

            // The transition bitmap gets its own section of the same size; GetTransitionBitmap
            // blends into it and transitionBitmap presents it to WPF.
            transitionMemsection = CreateFileMapping(
                new IntPtr(INVALID_HANDLE_VALUE),
                IntPtr.Zero,
                FileMapProtection.PageReadWrite,
                0,
                memsize,
                null);
            // The DIB's pixel memory is the mapped section, so GDI drawing and the WPF bitmap work
            // on the same bytes.
            transitionHbitmap = CreateDIBSection(hdc, ref dibheader, DIB_RGB_COLORS, out tmpbits, transitionMemsection, 0);
            transitionBitmap = (InteropBitmap)Imaging.CreateBitmapSourceFromMemorySection(transitionMemsection, backgroundbounds.Width, backgroundbounds.Height, pixelFormat, stride, 0);


            // The loop index i equals the CHECKBOXSTATES value, so it is passed straight to the
            // theme as the state id.
            for (int i = 1; i < images.Length; i++)
            {
                memsections[i - 1] = CreateFileMapping(
                    new IntPtr(INVALID_HANDLE_VALUE),
                    IntPtr.Zero,
                    FileMapProtection.PageReadWrite,
                    0,
                    memsize,
                    null);
                hbitmaps[i - 1] = CreateDIBSection(hdc, ref dibheader, DIB_RGB_COLORS, out tmpbits, memsections[i - 1], 0);

                // Selecting the new DIB into mdc makes it the target of the drawing call below.
                SelectObject(mdc, hbitmaps[i - 1]);
                if (hTheme != IntPtr.Zero)
                {
                    DrawThemeBackground(hTheme, mdc, BP_CHECKBOX, i, ref backgroundbounds, ref backgroundbounds);
                }
                else
                {
                    // The classic flags are built from the state: mixed sets BUTTON3STATE and
                    // CHECKED, disabled adds INACTIVE, pressed adds PUSHED and checked adds
                    // CHECKED. For example, CBS_CHECKEDPRESSED (7) gives 0x0600 and
                    // CBS_MIXEDDISABLED (12) gives 0x0508.
                    uint style = DFCS_BUTTONCHECK;
                    if (i == (int)CHECKBOXSTATES.CBS_MIXEDNORMAL ||
                        i == (int)CHECKBOXSTATES.CBS_MIXEDHOT ||
                        i == (int)CHECKBOXSTATES.CBS_MIXEDPRESSED ||
                        i == (int)CHECKBOXSTATES.CBS_MIXEDDISABLED)
                        style = DFCS_BUTTON3STATE | DFCS_CHECKED;
                    if (i == (int)CHECKBOXSTATES.CBS_CHECKEDDISABLED ||
                        i == (int)CHECKBOXSTATES.CBS_UNCHECKEDDISABLED ||
                        i == (int)CHECKBOXSTATES.CBS_MIXEDDISABLED)
                    {
                        style |= DFCS_INACTIVE;
                    }
                    if (i == (int)CHECKBOXSTATES.CBS_CHECKEDPRESSED ||
                        i == (int)CHECKBOXSTATES.CBS_UNCHECKEDPRESSED ||
                        i == (int)CHECKBOXSTATES.CBS_MIXEDPRESSED)
                    {
                        style |= DFCS_PUSHED;
                    }
                    if (i == (int)CHECKBOXSTATES.CBS_CHECKEDNORMAL ||
                        i == (int)CHECKBOXSTATES.CBS_CHECKEDHOT ||
                        i == (int)CHECKBOXSTATES.CBS_CHECKEDPRESSED ||
                        i == (int)CHECKBOXSTATES.CBS_CHECKEDDISABLED)
                    {
                        style |= DFCS_CHECKED;
                    }
                    // A copy is passed by ref so nothing the call writes can change
                    // backgroundbounds, which later iterations and the bitmap sources reuse.
                    RECT copy = backgroundbounds.Clone();
                    DrawFrameControl(mdc, ref copy, DFC_BUTTON, style);
                }
            }

            // Create bitmapsource from memory.
            for (int i = 1; i < images.Length; i++)
            {
                // Each image reads the section GDI drew into and is stored at images[i], so the
                // state value indexes it directly.
                BitmapSource bitmapsource = Imaging.CreateBitmapSourceFromMemorySection(memsections[i - 1], backgroundbounds.Width, backgroundbounds.Height, pixelFormat, stride, 0);
                images[i] = bitmapsource;
            }
        }
        #endregion
    }
}
