/*
 * Draws a combo box's border or its drop-down arrow by rendering every button state once into GDI
 * bitmaps held in shared memory sections, then drawing WPF BitmapSource views of those sections.
 * UpdateBitmaps fills the per-state images whenever ArrangeOverride sees a new size. When a theme
 * handle is open it uses the visual-styles theme; otherwise it uses classic DrawFrameControl or
 * DrawEdge calls. Changes to RenderMouseOver, RenderPressed and RenderEnabled either just
 * invalidate the visual or, when animation is on, start a timed cross-fade. During a fade a
 * DispatcherTimer keeps invalidating while DrawBackgroundAnimated alpha-blends the old and new
 * state bitmaps into one transition bitmap. The static duration tables that time each fade are
 * filled from the theme by UpdateThemeHandle.
 */
using System;
using System.Linq;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace Keiki
{
    public class NativeComboBoxChrome : NativeComboBoxChromeBase
    {
        /// <summary>
        /// Debounce delay for bitmap rebuilds. While it is zero, which is the field's default,
        /// ArrangeOverride rebuilds on every size change instead of restarting updatetimer.
        /// </summary>
        protected int UPDATEDELAY;

        /// <summary>Native ComboBox Parts.</summary>
        private enum COMBOBOXPARTS
        {
            /// <summary>
            /// Part ids passed to the theme API. Only CP_READONLY, CP_DROPDOWNBUTTON and
            /// CP_DROPDOWNBUTTONRIGHT are drawn or queried in this class.
            /// </summary>
            CP_DROPDOWNBUTTON = 1,
            CP_BACKGROUND = 2,
            CP_TRANSPARENTBACKGROUND = 3,
            CP_BORDER = 4,
            CP_READONLY = 5,
            CP_DROPDOWNBUTTONRIGHT = 6,
            CP_DROPDOWNBUTTONLEFT = 7,
            CP_CUEBANNER = 8
        }

        /// <summary>Legacy button states used for XP/2003 Style ComboBoxes.</summary>
        private enum COMBOBOXSTYLESTATES
        {
            /// <summary>
            /// State values double as indexes into images[1..4], hbitmaps[value - 1] and both
            /// dimensions of the duration tables, so they must stay 1 through 4 with no gaps.
            /// </summary>
            CBXS_NORMAL = 1,
            CBXS_HOT = 2,
            CBXS_PRESSED = 3,
            CBXS_DISABLED = 4
        }

        /// <summary>Used for determining which renderer to create and render in NativeComboBoxChrome.</summary>
        public enum Parts
        {
            /// <summary>The border of the containing box.</summary>
            Border = 0,
            /// <summary>The actual dropdown arrow button.</summary>
            DropDownArrow = 1
        }

        private static Brush[] textcolors;

        // Preferences
        public static Thickness DropDownArrowMargin
        {
            get
            {
                // Dividing by DPIratio keeps the margin at a fixed count of device pixels, because
                // the bitmaps are sized as bounds times DPIratio. That count is 2 unthemed and 1
                // on themed pre-Vista; at DPIratio 1.5, 2 device pixels become about 1.33 units.
                if (hTheme == IntPtr.Zero)
                    return new Thickness(2 / DPIratio);
                else if (IsVistaPlus())
                    return new Thickness(0);
                else
                    return new Thickness(1 / DPIratio);
            }
        }

        private bool HasMultipleStates
        {
            get
            {
                // A read-only Vista+ arrow has no hot or pressed look of its own, so both
                // DrawBackground and the hover and press handlers fall back to CBXS_NORMAL for it.
                if ((Part == Parts.DropDownArrow) && IsReadOnly &&
                    IsVistaPlus())
                    return false;
                else
                    return true;
            }
        }

        private int ActivePart
        {
            get
            {
                // The border always uses the read-only part. The arrow uses the right-aligned
                // button part on Vista+ and the plain button part earlier; the Vista+ choices are
                // the same parts whose durations SetTransitionDurations reads.
                if (Part == Parts.Border)
                    return (int)COMBOBOXPARTS.CP_READONLY;

                if (IsVistaPlus())
                    return (int)COMBOBOXPARTS.CP_DROPDOWNBUTTONRIGHT;
                else
                    return (int)COMBOBOXPARTS.CP_DROPDOWNBUTTON;
            }
        }

        protected override bool Animates()
        {
            // Fading needs Vista+ and an active theme. Beyond that, Animated forces it on or off,
            // and Default follows the system client-area animation setting.
            if (!IsVistaPlus() || !ThemeActive)
                return false;

            if (Animated == AnimationSettings.Default)
                return SystemParameters.ClientAreaAnimation;

            return (Animated == AnimationSettings.True);
        }

        /// <summary>
        /// Whichever of oldState or currentState is more than half visible in the latest animated
        /// frame. Each new transition starts from it, so an interrupted fade continues from what is
        /// on screen instead of snapping back.
        /// </summary>
        private COMBOBOXSTYLESTATES closestState;

        #region Animation Related
        // Animation Properties
        private COMBOBOXSTYLESTATES oldState;

        // other
        private COMBOBOXSTYLESTATES currentState;

        private static void OnTransitionStateChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeComboBoxChrome chrome = o as NativeComboBoxChrome;
            if (chrome != null)
                chrome.InvalidateVisual();
        }

        /// <summary>
        /// AffectsRender makes any Background change redraw without a property-changed callback.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty
            = Control.BackgroundProperty.AddOwner(typeof(NativeComboBoxChrome),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// The three Render* flags have no AffectsRender option. Their callbacks decide between
        /// starting a fade and a plain invalidate.
        /// </summary>
        public static readonly DependencyProperty RenderMouseOverProperty =
            DependencyProperty.Register("RenderMouseOver", typeof(bool), typeof(NativeComboBoxChrome),
            new FrameworkPropertyMetadata(false, OnRenderMouseOverChanged));

        public static readonly DependencyProperty RenderPressedProperty =
            DependencyProperty.Register("RenderPressed", typeof(bool), typeof(NativeComboBoxChrome),
            new FrameworkPropertyMetadata(false, OnRenderPressedChanged));

        public static readonly DependencyProperty RenderEnabledProperty =
            DependencyProperty.Register("RenderEnabled", typeof(bool), typeof(NativeComboBoxChrome),
            new FrameworkPropertyMetadata(false, OnRenderEnabledChanged));

        public static readonly DependencyProperty PartProperty =
            DependencyProperty.Register("Part", typeof(Parts), typeof(NativeComboBoxChrome),
            new FrameworkPropertyMetadata(Parts.Border, OnPartChanged));

        /// <summary>
        /// Assigned in the static constructor rather than inline. The default is a transparent
        /// brush, and any change just redraws.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty;

        static NativeComboBoxChrome()
        {
            // UpdateThemeHandle runs last, so the theme handle and both duration tables exist
            // before any instance can start a fade.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NativeComboBoxChrome),
                new FrameworkPropertyMetadata(typeof(NativeComboBoxChrome)));
            IsEnabledProperty.OverrideMetadata(typeof(NativeComboBoxChrome),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

            NativeComboBoxChrome.ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush),
                typeof(NativeComboBoxChrome), new FrameworkPropertyMetadata(new SolidColorBrush(Colors.Transparent),
                OnForegroundChanged));

            AnimatedProperty = DependencyProperty.Register("Animated", typeof(AnimationSettings),
                typeof(NativeComboBoxChrome), new UIPropertyMetadata(AnimationSettings.Default));

            ReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(NativeComboBoxChrome),
                new UIPropertyMetadata(false));

            UpdateThemeHandle();
        }

        // animation fields
        public static DependencyProperty AnimatedProperty;

        public static DependencyProperty ReadOnlyProperty;
        #endregion

        public NativeComboBoxChrome()
        {
            #region Set Initial Styles
            // Sets the initial appearance of the control.
            COMBOBOXSTYLESTATES state = COMBOBOXSTYLESTATES.CBXS_NORMAL;
            // With the registered defaults RenderEnabled is false here, so a new chrome starts in
            // CBXS_DISABLED until a handler moves it.
            if (!RenderEnabled)
                state = COMBOBOXSTYLESTATES.CBXS_DISABLED;
            else if (RenderMouseOver)
                state = COMBOBOXSTYLESTATES.CBXS_HOT;
            oldState = state;
            currentState = state;
            closestState = state;
            #endregion



            // One slot per state plus an unused slot 0, so images[(int)state] indexes directly.
            // With four states the array has 5 entries.
            images = new BitmapSource[Enum.GetValues(typeof(COMBOBOXSTYLESTATES)).Length + 1];

            transitiontimer = new DispatcherTimer();
            // The timer stops once the stopwatch reaches the looked-up duration. It still
            // invalidates on that tick so the final full-alpha frame gets drawn.
            transitiontimer.Tick += delegate(object s, EventArgs e)
                {
                    if (transitionstopwatch.ElapsedMilliseconds >= transitiontime)
                    {
                        (s as DispatcherTimer).Stop();
                        transitionstopwatch.Stop();
                    }

                    InvalidateVisual();
                };

            // 500/15 ms is about 33.3 ms, or roughly 30 redraws per second during a fade.
            transitiontimer.Interval = TimeSpan.FromMilliseconds(500.0d / 15.0d);
        }


        #region Implementation


        #region Animation Related

        private static void SetTransitionDurations()
        {
            // Gets how long the transition between each two states should take

            int count = Enum.GetValues(typeof(COMBOBOXSTYLESTATES)).Length + 1;

            // The table is count by count (5 by 5) and indexed by raw state values. Row and column
            // 0 and the diagonal stay zero, and the whole table stays zero when there is no theme
            // or the system is pre-Vista.
            transitionDurationsBorder = new uint[count, count];

            if (hTheme != IntPtr.Zero && IsVistaPlus())
                foreach (COMBOBOXSTYLESTATES from in Enum.GetValues(typeof(COMBOBOXSTYLESTATES)))
                    foreach (COMBOBOXSTYLESTATES to in Enum.GetValues(typeof(COMBOBOXSTYLESTATES)))
                        if (from != to)
                        {
                            uint duration;
                            // Only ordered pairs of different states are queried, so the border
                            // table is asymmetric if the theme's durations are.
                            GetThemeTransitionDuration(hTheme, (int)NativeComboBoxChrome.COMBOBOXPARTS.CP_READONLY,
                                (int)from, (int)to, NativeChromeBase.TMT_TRANSITIONDURATIONS, out duration);
                            transitionDurationsBorder[(int)from, (int)to] = duration;
                        }

            transitionDurationsDropDownButton = new uint[count, count];
            if (hTheme != IntPtr.Zero && IsVistaPlus())
                foreach (COMBOBOXSTYLESTATES from in Enum.GetValues(typeof(COMBOBOXSTYLESTATES)))
                    foreach (COMBOBOXSTYLESTATES to in Enum.GetValues(typeof(COMBOBOXSTYLESTATES)))
                        if (from != to)
                        {
                            uint duration;
                            GetThemeTransitionDuration(hTheme, (int)NativeComboBoxChrome.COMBOBOXPARTS.CP_DROPDOWNBUTTONRIGHT, 
                                (int)from, (int)to, NativeChromeBase.TMT_TRANSITIONDURATIONS, out duration);
                            transitionDurationsDropDownButton[(int)from, (int)to] = duration;
                        }
        }
        /// <summary>
        /// Static, so all instances share the tables; they are rebuilt only through
        /// UpdateThemeHandle.
        /// </summary>
        protected static uint[,] transitionDurationsBorder;
        protected static uint[,] transitionDurationsDropDownButton;

        /// <summary>
        /// The duration table of the part this chrome draws.
        /// </summary>
        private uint[,] TransitionDurations
        {
            get { return Part == Parts.DropDownArrow ? transitionDurationsDropDownButton : transitionDurationsBorder; }
        }

        private void GetTransitionBitmap(COMBOBOXSTYLESTATES fromstate, COMBOBOXSTYLESTATES tostate, byte alpha, Rect bounds)
        {
            // Converts bounds to device pixels the same way UpdateBitmaps sizes the DIBs, so the
            // blend covers the whole bitmap when bounds match currentbounds.
            int width = (int)Math.Round(bounds.Width * DPIratio);
            int height = (int)Math.Round(bounds.Height * DPIratio);

            // hbitmaps is offset by one from the state values, so state 1 (CBXS_NORMAL) is
            // hbitmaps[0].
            SelectObject(mdc, hbitmaps[(int)tostate - 1]);

            SelectObject(mdcTemp, transitionHbitmap);


            // The first pass blends the target at constant alpha 255 with no per-pixel alpha flag,
            // which lays the target image into the transition bitmap. The source is then blended
            // over it.
            BLENDFUNCTION bf = new BLENDFUNCTION(AC_SRC_OVER, 0, 255, 0);
            AlphaBlend(mdcTemp, 0, 0, width, height, mdc, 0, 0, width, height, bf);


            SelectObject(mdc, hbitmaps[(int)fromstate - 1]);

            // Source weight is 255 - alpha. At alpha 0 the source fully covers the target. At
            // alpha 64 the source is drawn at 191/255, about 75%. At alpha 255 only the target
            // remains.
            BLENDFUNCTION bf2 = new BLENDFUNCTION(AC_SRC_OVER, 0, (byte)(255 - alpha), 0);
            AlphaBlend(mdcTemp, 0, 0, width, height, mdc, 0, 0, width, height, bf2);
        }
        #endregion



        /// <summary>
        /// The new modifier hides the base method, so only calls to this version refresh the
        /// duration tables. The handle is refreshed first because SetTransitionDurations reads
        /// hTheme.
        /// </summary>
        protected static new void UpdateThemeHandle()
        {
            // Get handle to visual styles engine
            NativeComboBoxChromeBase.UpdateThemeHandle();

            SetTransitionDurations();
        }

        protected override void DrawBackgroundAnimated(DrawingContext dc, ref Rect bounds)
        {
            // Sizes of 4 or less draw nothing. This matches the at-most 4 by 4 size
            // MeasureOverride reports when there is no child.
            if ((bounds.Width > 4) && (bounds.Height > 4))
            {
                if (oldState == currentState)
                    dc.DrawImage(images[(int)currentState], bounds);
                else
                {
                    // Example: with transitiontime 200 and 100 ms elapsed the value is 127.5,
                    // stored as 127, so closestState stays oldState. At 150 ms it is 191 and
                    // closestState becomes currentState.
                    byte alpha = (byte)Math.Min(255, 255 * ((double)transitionstopwatch.ElapsedMilliseconds
                        / (double)transitiontime));

                    // If the transparency is less than 50%, draw the old version of the control
                    if (alpha < 128)
                        closestState = oldState;
                    else
                        closestState = currentState;

                    // The GDI blend writes into transitionMemsection. Invalidate makes the
                    // InteropBitmap view of that section pick up the new pixels before it is
                    // drawn.
                    GetTransitionBitmap(oldState, currentState, alpha, bounds);
                    transitionBitmap.Invalidate();
                    dc.DrawImage(transitionBitmap, bounds);
                }
            }
        }

        private static void OnRenderMouseOverChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // A disabled chrome ignores hover entirely, not even redrawing. While pressed, hover
            // changes start no fade, so the pressed look is kept.
            NativeComboBoxChrome chrome = (NativeComboBoxChrome)o;

            if (chrome.RenderEnabled)
                if (chrome.Animates())
                {
                    if (!chrome.RenderPressed)
                        if ((bool)e.NewValue)
                        {
                            // Every transition follows this order: start from closestState, pick
                            // the target, stop the timer, look up the duration for that pair,
                            // start the timer, then restart the stopwatch so alpha begins at 0.
                            chrome.oldState = chrome.closestState;
                            chrome.currentState = chrome.HasMultipleStates ?
                            COMBOBOXSTYLESTATES.CBXS_HOT : COMBOBOXSTYLESTATES.CBXS_NORMAL;
                            chrome.transitiontimer.Stop();
                            // The pair is looked up before the timer starts, so the first tick
                            // compares against the new duration. A zero entry stops the timer on
                            // its first tick.
                            chrome.transitiontime = chrome.TransitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                            chrome.transitiontimer.Start();
                            chrome.transitionstopwatch.Restart();
                        }
                        else
                        {
                            // Leaving hover fades to CBXS_NORMAL from whatever state is currently
                            // closest.
                            chrome.oldState = chrome.closestState;
                            chrome.currentState = COMBOBOXSTYLESTATES.CBXS_NORMAL;
                            chrome.transitiontimer.Stop();
                            chrome.transitiontime = chrome.TransitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                            chrome.transitiontimer.Start();
                            chrome.transitionstopwatch.Restart();
                        }
                }
                else
                    chrome.InvalidateVisual();
        }

        private static void OnRenderPressedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeComboBoxChrome chrome = (NativeComboBoxChrome)o;

            // Same shape as the hover handler but without the RenderMouseOver check. Pressing
            // targets CBXS_PRESSED, or CBXS_NORMAL when HasMultipleStates is false, and releasing
            // targets CBXS_NORMAL.
            if (chrome.RenderEnabled)
                if (chrome.Animates())
                    if ((bool)e.NewValue)
                    {
                        chrome.oldState = chrome.closestState;
                        chrome.currentState = chrome.HasMultipleStates ?
                        COMBOBOXSTYLESTATES.CBXS_PRESSED : COMBOBOXSTYLESTATES.CBXS_NORMAL;
                        chrome.transitiontimer.Stop();
                        chrome.transitiontime = chrome.TransitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                        chrome.transitiontimer.Start();
                        chrome.transitionstopwatch.Restart();
                    }
                    else
                    {
                        chrome.oldState = chrome.closestState;
                        chrome.currentState = COMBOBOXSTYLESTATES.CBXS_NORMAL;
                        chrome.transitiontimer.Stop();
                        chrome.transitiontime = chrome.TransitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                        chrome.transitiontimer.Start();
                        chrome.transitionstopwatch.Restart();
                    }
                else
                    chrome.InvalidateVisual();
        }
        private static void OnRenderEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeComboBoxChrome chrome = (NativeComboBoxChrome)o;

            // Not gated on RenderEnabled, unlike the other two handlers. When animating, this is
            // the only handler that fades into or out of CBXS_DISABLED.
            if (chrome.Animates())
                if (!((bool)e.NewValue))
                {
                    chrome.oldState = chrome.closestState;
                    chrome.currentState = COMBOBOXSTYLESTATES.CBXS_DISABLED;
                    chrome.transitiontimer.Stop();
                    chrome.transitiontime = chrome.TransitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                    chrome.transitiontimer.Start();
                    chrome.transitionstopwatch.Restart();
                }
                else
                {
                    chrome.oldState = chrome.closestState;
                    chrome.currentState = COMBOBOXSTYLESTATES.CBXS_NORMAL;
                    chrome.transitiontimer.Stop();
                    chrome.transitiontime = chrome.TransitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                    chrome.transitiontimer.Start();
                    chrome.transitionstopwatch.Restart();
                }
            else
                chrome.InvalidateVisual();
        }
        private static void OnPartChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeComboBoxChrome chrome = (NativeComboBoxChrome)o;
            // Only redraws. The bitmaps in images were drawn for the part active at the last
            // UpdateBitmaps.
            chrome.InvalidateVisual();
        }

        private static void OnForegroundChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeComboBoxChrome chrome = (NativeComboBoxChrome)o;
            chrome.InvalidateVisual();
        }

        public bool RenderMouseOver
        {
            get { return (bool)GetValue(RenderMouseOverProperty); }
            set { SetValue(RenderMouseOverProperty, value); }
        }

        public bool RenderPressed
        {
            get { return (bool)GetValue(RenderPressedProperty); }
            set { SetValue(RenderPressedProperty, value); }
        }
        public bool RenderEnabled
        {
            get { return (bool)GetValue(RenderEnabledProperty); }
            set { SetValue(RenderEnabledProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        /// <summary>
        /// Read only through HasMultipleStates on each draw or transition. Its metadata has no
        /// callback or AffectsRender, so setting it does not itself redraw.
        /// </summary>
        public bool IsReadOnly
        {
            get { return (bool)GetValue(ReadOnlyProperty); }
            set { SetValue(ReadOnlyProperty, value); }
        }

        public Parts Part
        {
            get { return (Parts)GetValue(PartProperty); }
            set { SetValue(PartProperty, value); }
        }

        /// <summary>
        /// Read by Animates on every render and in every state handler, so a change takes effect at
        /// the next draw or transition.
        /// </summary>
        public NativeChromeBase.AnimationSettings Animated
        {
            get { return (NativeChromeBase.AnimationSettings)GetValue(AnimatedProperty); }
            set { SetValue(AnimatedProperty, value); }
        }

        // Layout
        protected override Size ArrangeOverride(Size finalSize)
        {
            UIElement child = Child;
            // The child gets the rectangle left of the arrow column computed by GetContentRect.
            if (child != null)
                child.Arrange(GetContentRect(finalSize));

            // Only a real size change rebuilds, since the bitmaps are sized from currentbounds.
            // The first arrange always rebuilds at once so images is filled before drawing.
            if (!finalSize.Equals(oldSize))
            {
                currentbounds = finalSize;
                oldSize = finalSize;

                if (firstrender || (UPDATEDELAY == 0))
                {
                    UpdateBitmaps();
                    firstrender = false;
                }
                else
                {
                    // Stop then Start restarts the interval, so a burst of resizes triggers a
                    // single rebuild once it settles.
                    updatetimer.Stop();
                    updatetimer.Start();
                }
            }
            return finalSize;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            UIElement child = Child;
            if (child != null)
            {
                // Compute desired size of child
                child.Measure(new Size(GetContentRect(availableSize).Width, GetContentRect(availableSize).Height));

                Size childSize = child.DesiredSize;
                // Example: with a scroll-bar width of 17 and 200 available, the child is measured
                // at 183 wide. If it wants 120 by 20, the chrome asks for 137 by 20.
                Size mySize = new Size(GetBackgroundRect(childSize).Width, GetBackgroundRect(childSize).Height);

                childSize.Width = mySize.Width;
                childSize.Height = mySize.Height;

                return childSize;
            }
            else
                return new Size(Math.Min(4, availableSize.Width), Math.Min(4, availableSize.Height));
        }

        protected Rect GetBackgroundRect(Size contentSize)
        {
            return GetBackgroundRect(new Rect(0, 0, contentSize.Width, contentSize.Height));
        }

        /// <summary>
        /// Adds back the width GetContentRect removes, so measure and arrange agree on the arrow
        /// column's width.
        /// </summary>
        protected Rect GetBackgroundRect(Rect contentRect)
        {
            contentRect.Width += SystemParameters.VerticalScrollBarWidth;
            return contentRect;
        }

        protected Rect GetContentRect(Size boundingSize)
        {
            return GetContentRect(new Rect(0, 0, boundingSize.Width, boundingSize.Height));
        }


        /// <summary>
        /// Example: a 10-wide box with a scroll-bar width of 17 gets content width 0, not -7.
        /// </summary>
        protected Rect GetContentRect(Rect boundingRect)
        {
            // The content leaves one scroll-bar width for the arrow, and never goes below zero.
            boundingRect.Width = Math.Max(0, boundingRect.Width - SystemParameters.VerticalScrollBarWidth);
            return boundingRect;
        }

        // Render
        protected override void DrawBackground(DrawingContext dc, ref Rect bounds)
        {
            if ((bounds.Width > 4) && (bounds.Height > 4))
            {
                // Priority is disabled, then pressed, then hot. Hot also needs an open theme,
                // since the unthemed bitmaps do not differ for hot.
                COMBOBOXSTYLESTATES state = COMBOBOXSTYLESTATES.CBXS_NORMAL;

                if (!RenderEnabled)
                    state = COMBOBOXSTYLESTATES.CBXS_DISABLED;
                else if (RenderPressed && HasMultipleStates)
                    state = COMBOBOXSTYLESTATES.CBXS_PRESSED;
                else if (RenderMouseOver && HasMultipleStates && hTheme != IntPtr.Zero)
                    state = COMBOBOXSTYLESTATES.CBXS_HOT;

                // This relies on UpdateBitmaps having filled images, which ArrangeOverride does on
                // its first pass.
                dc.DrawImage(images[(int)state], bounds);
            }
        }


        protected override void UpdateBitmaps()
        {
            // Example: currentbounds 100 by 20 at DPIratio 1.5 gives 150 by 30 pixels, a stride of
            // 600 bytes and an 18000-byte section per bitmap.
            int width = (int)Math.Round(currentbounds.Width * DPIratio);
            int height = (int)Math.Round(currentbounds.Height * DPIratio);

            // Create bitmaps
            PixelFormat bmpPixelFormat = (hTheme == IntPtr.Zero) || (!IsVistaPlus()) ?
                PixelFormats.Bgr32 : PixelFormats.Pbgra32;
            int bitsperpixel = bmpPixelFormat.BitsPerPixel;
            int stride = width * (bitsperpixel / 8);
            uint size = (uint)(stride * height);

            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);  // This handle value is used when you create a file mapping object based on the operating-system paging file rather than on a named file. 

            BITMAPV5HEADER bi = new BITMAPV5HEADER();
            bi.bV5Size = (uint)Marshal.SizeOf(bi);
            bi.bV5Width = width;
            // A negative height makes the DIB top-down, so row 0 starts the section, matching the
            // row order of the BitmapSource built on it.
            bi.bV5Height = -height;

            bi.bV5Planes = 1;
            bi.bV5BitCount = 32;
            // The masks lay out each 32-bit pixel as blue, green, red and alpha from the lowest
            // byte up.
            bi.bV5AlphaMask = 0xff000000;
            bi.bV5RedMask = 0x00ff0000;
            bi.bV5GreenMask = 0x0000ff00;
            bi.bV5BlueMask = 0x000000ff;

            // Covers the whole bitmap. It is reused as both the draw and clip rectangle and for
            // the BitmapSource size.
            RECT rcStrut = new RECT() { _Bottom = height, _Left = 0, _Right = width, _Top = 0 };

            uint uiReserved = 0;
            IntPtr pBits;

            // Delete old bitmaps
            DeselectBitmaps();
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

            if (transitionHbitmap != IntPtr.Zero)
            {
                CloseHandle(transitionMemsection);
                transitionMemsection = IntPtr.Zero;
            }

            if (transitionHbitmap != IntPtr.Zero)
            {
                DeleteObject(transitionHbitmap);
                transitionHbitmap = IntPtr.Zero;
            }

            // Four handles and four sections, one per state; hbitmaps[i - 1] and memsections[i -
            // 1] belong to state i.
            hbitmaps = new IntPtr[images.Length - 1];
            memsections = new IntPtr[images.Length - 1];

            // Each DIB is backed by its own page-file section, so what GDI draws lands in memory
            // the BitmapSource reads.
            transitionMemsection = CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, FileMapProtection.PageReadWrite, 0, size,
                null);
            transitionHbitmap = CreateDIBSection(hdc, ref bi, uiReserved, out pBits, transitionMemsection, 0);
            // Kept as an InteropBitmap so DrawBackgroundAnimated can call Invalidate after each
            // blend.
            transitionBitmap = (InteropBitmap)Imaging.CreateBitmapSourceFromMemorySection(transitionMemsection,
                width, height, bmpPixelFormat, stride, 0);

            for (int i = 1; i < images.Length; i++)
            {
                memsections[i - 1] = CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, FileMapProtection.PageReadWrite, 0, size,
                    null);
                hbitmaps[i - 1] = CreateDIBSection(hdc, ref bi, uiReserved, out pBits, memsections[i - 1], 0);

                // Selecting the new bitmap into mdc makes every draw call below paint into this
                // state's section.
                SelectObject(mdc, hbitmaps[i - 1]);

                // The loop index is the state value and is passed straight to the theme as the
                // state id.
                if (hTheme != IntPtr.Zero)
                    DrawThemeBackground(hTheme, mdc, ActivePart, i, ref rcStrut, ref rcStrut);
                else
                    if (Part == Parts.DropDownArrow)
                    {
                        // For the classic arrow, disabled adds DFCS_INACTIVE and pressed adds
                        // DFCS_FLAT and DFCS_PUSHED; normal and hot keep only the base flag.
                        uint state = DFCS_SCROLLCOMBOBOX;
                        // In classic mode, normal and hot draw the same plain button.
                        if (i == (int)COMBOBOXSTYLESTATES.CBXS_DISABLED)
                            state |= DFCS_INACTIVE;
                        else if (i == (int)COMBOBOXSTYLESTATES.CBXS_PRESSED)
                            state |= DFCS_FLAT | DFCS_PUSHED;

                        DrawFrameControl(mdc, ref rcStrut, DFC_SCROLL, state);
                    }
                    else
                    {
                        // The classic border is filled with the system window colour and then gets
                        // a sunken two-line edge on all four sides.
                        IntPtr hBrush = GetSysColorBrush(COLOR_WINDOW);
                        FillRect(mdc, ref rcStrut, hBrush);

                        DrawEdge(mdc, ref rcStrut, EDGE_SUNKEN, BF_RECT);
                    }
            }

            // Create BitmapSources from shared memory for all states
            for (int i = 1; i < images.Length; i++)
            {
                // images[i] pairs with memsections[i - 1], and slot 0 stays unused.
                BitmapSource bitmap = Imaging.CreateBitmapSourceFromMemorySection(memsections[i - 1], rcStrut.Width, rcStrut.Height, bmpPixelFormat, stride, 0);
                images[i] = bitmap;
            }
        }

        #region P/Invoke

        /// <summary>
        /// Flags passed to DrawFrameControl: the base value is ORed with DFCS_INACTIVE or with
        /// DFCS_FLAT | DFCS_PUSHED.
        /// </summary>
        private const uint DFC_SCROLL = 3;
        private const uint DFCS_SCROLLCOMBOBOX = 5;
        private const uint DFCS_INACTIVE = 256;
        private const uint DFCS_FLAT = 0x4000;
        private const uint DFCS_PUSHED = 512;

        private const int COLOR_WINDOW = 5;

        /// <summary>
        /// EDGE_SUNKEN works out to 0x000A and BF_RECT to 0x000F. C# lets these constants refer to
        /// ones declared after them.
        /// </summary>
        private const uint EDGE_SUNKEN = BDR_SUNKENOUTER | BDR_SUNKENINNER;
        private const uint BDR_SUNKENOUTER = 0x0002;
        private const uint BDR_SUNKENINNER = 0x0008;

        private const uint BF_RECT = BF_LEFT | BF_TOP | BF_RIGHT | BF_BOTTOM;
        private const uint BF_LEFT = 0x0001;
        private const uint BF_TOP = 0x0002;
        private const uint BF_RIGHT = 0x0004;
        private const uint BF_BOTTOM = 0x0008;

        #endregion
        #endregion

    }
}
