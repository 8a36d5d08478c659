/*
 * Draws a WPF push button's background from cached bitmaps, one per push-button state, painted
 * either with the theme API when hTheme is non-zero or with classic frame-control calls. When
 * animating, the four Render* property handlers run a small state machine. Each sets oldState to
 * the state mostly on screen and picks a new currentState, then restarts a dispatcher timer and a
 * stopwatch, and elapsed time over transitiontime gives the cross-fade alpha. On each frame
 * DrawBackgroundAnimated blends the two state bitmaps into a shared transition bitmap with
 * AlphaBlend and blends the text colour in Lab space. UpdateThemeHandle rebuilds the static
 * duration and colour tables, and UpdateBitmaps redraws every state bitmap at the arranged size.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Keiki.ColourSpace;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Pen = System.Windows.Media.Pen;
using PixelFormat = System.Windows.Media.PixelFormat;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Keiki
{
    /// <summary>
    /// Chrome element whose background picture follows the RenderDefaulted, RenderMouseOver,
    /// RenderPressed and RenderEnabled flags, with optional timed fades between the pictures.
    /// </summary>
    public class NativeButtonChrome : NativeButtonChromeBase
    {
        /// <summary>
        /// Part id passed to every theme call here; the PUSHBUTTONSTATES values are the state ids
        /// for this part.
        /// </summary>
        protected const int BP_PUSHBUTTON = 1;
        /// <summary>
        /// Milliseconds for each [from, to] pair of PUSHBUTTONSTATES values. The table is one
        /// larger than the enum so the values 1 to 6 index it directly, and row and column 0 stay
        /// unused. A cell is 0 on the diagonal and whenever no theme is open.
        /// </summary>
        protected static uint[,] transitionDurations;
        public static readonly DependencyProperty BackgroundProperty,
                                                  RenderDefaultedProperty,
                                                  RenderMouseOverProperty,
                                                  RenderPressedProperty,
                                                  RenderEnabledProperty,
                                                  ForegroundProperty;
        /// <summary>
        /// With AnimationSettings.Default, Animates follows SystemParameters.ClientAreaAnimation;
        /// otherwise only True enables fades.
        /// </summary>
        public static DependencyProperty AnimatedProperty;
        /// <summary>
        /// Whichever fade endpoint dominates the last drawn frame. The handlers start each new fade
        /// from here, so a fade cut short continues from what the user mostly sees.
        /// </summary>
        private PUSHBUTTONSTATES closestState;
        /// <summary>
        /// oldState and currentState are the two ends of the running fade; when they are equal the
        /// cached image for that state is drawn as is.
        /// </summary>
        private PUSHBUTTONSTATES oldState;
        private PUSHBUTTONSTATES currentState;
        /// <summary>
        /// Per-state text brushes indexed by enum value, with slot 0 unused; ForegroundColours
        /// holds the same colours in Lab for blending.
        /// </summary>
        private static SolidColorBrush[] ForegroundBrushes;
        private static CIELab[] ForegroundColours;
        /// <summary>
        /// Set by the handlers when a fade ends in the defaulted look, so the timer's Tick starts
        /// the pulse once the fade finishes.
        /// </summary>
        private bool dodefaultedanimation;

        /// <summary>
        /// Values equal the theme's push-button state ids and also serve as array indices;
        /// UpdateBitmaps passes its loop index as the state id.
        /// </summary>
        private enum PUSHBUTTONSTATES : int
        {
            PBS_NORMAL = 1,
            PBS_HOT = 2,
            PBS_PRESSED = 3,
            PBS_DISABLED = 4,
            PBS_DEFAULTED = 5,
            PBS_DEFAULTED_ANIMATING = 6,
        }

        public AnimationSettings Animated
        {
            get { return (AnimationSettings)GetValue(AnimatedProperty); }
            set { SetValue(AnimatedProperty, value); }
        }

        /// <summary>
        /// Fades need a Vista-or-later system with an active theme; the Animated setting then
        /// decides, and Default defers to the system's client area animation setting.
        /// </summary>
        protected override bool Animates()
        {
            if (!IsVistaPlus() || !ThemeActive) return false;
            return Animated == AnimationSettings.Default ? SystemParameters.ClientAreaAnimation : Animated == AnimationSettings.True;
        }

        /// <summary>
        /// Registers the properties, then fills the static duration and colour tables through
        /// UpdateThemeHandle, so they exist before any instance draws. RenderEnabled registers with
        /// false as its default.
        /// </summary>
        static NativeButtonChrome()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NativeButtonChrome), new FrameworkPropertyMetadata(typeof(NativeButtonChrome)));
            BackgroundProperty = Control.BackgroundProperty.AddOwner(typeof(NativeButtonChrome), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
            RenderDefaultedProperty = DependencyProperty.Register("RenderDefaulted", typeof(bool), typeof(NativeButtonChrome), new FrameworkPropertyMetadata(false, OnRenderDefaultedChanged));
            RenderMouseOverProperty = DependencyProperty.Register("RenderMouseOver", typeof(bool), typeof(NativeButtonChrome), new FrameworkPropertyMetadata(false, OnRenderMouseOverChanged));
            RenderPressedProperty = DependencyProperty.Register("RenderPressed", typeof(bool), typeof(NativeButtonChrome), new FrameworkPropertyMetadata(false, OnRenderPressedChanged));
            RenderEnabledProperty = DependencyProperty.Register("RenderEnabled", typeof(bool), typeof(NativeButtonChrome), new FrameworkPropertyMetadata(false, OnRenderEnabledChanged));
            UIElement.IsEnabledProperty.OverrideMetadata(typeof(NativeButtonChrome), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
            ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(NativeButtonChrome), new FrameworkPropertyMetadata(new SolidColorBrush(Colors.Transparent), OnForegroundChanged));
            AnimatedProperty = DependencyProperty.Register("Animated", typeof(AnimationSettings), typeof(NativeButtonChrome), new UIPropertyMetadata(AnimationSettings.Default));
            // This calls the class's own static UpdateThemeHandle, which hides the base one and
            // adds the table rebuilds.
            UpdateThemeHandle();
        }

        /// <summary>
        /// Repaints when o is a NativeButtonChrome and does nothing for any other object.
        /// </summary>
        private static void OnTransitionStateChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var chrome = o as NativeButtonChrome;
            if (chrome != null) chrome.InvalidateVisual();
        }

        /// <summary>
        /// Picks the starting state from the flags, with disabled first, then hot, then defaulted;
        /// pressed is not considered. With the registered defaults RenderEnabled is false, so a
        /// fresh instance starts in PBS_DISABLED.
        /// </summary>
        public NativeButtonChrome()
        {
            var chromestate = PUSHBUTTONSTATES.PBS_NORMAL;

            if (!RenderEnabled)
                chromestate = PUSHBUTTONSTATES.PBS_DISABLED;
            else if (RenderMouseOver)
                chromestate = PUSHBUTTONSTATES.PBS_HOT;
            else if (RenderDefaulted)
                chromestate = PUSHBUTTONSTATES.PBS_DEFAULTED;

            oldState = chromestate;
            currentState = chromestate;
            closestState = chromestate;

            // One slot per enum value plus an unused slot 0, so images[(int)state] indexes
            // directly.
            images = new BitmapSource[Enum.GetValues(typeof(PUSHBUTTONSTATES)).Length + 1];
            transitiontimer = new DispatcherTimer();
            // Every tick repaints, so the frame at full alpha is drawn once the fade ends. When
            // elapsed time reaches transitiontime, both the timer and the stopwatch stop, and the
            // pulse starts if a handler asked for it.
            transitiontimer.Tick += (s, e) =>
            {
                if (transitionstopwatch.ElapsedMilliseconds >= transitiontime)
                {
                    (s as DispatcherTimer).Stop();
                    transitionstopwatch.Stop();
                    if (dodefaultedanimation) //this property is set in the state-change handlers
                    {
                        DoDefaultedAnimation();
                    }
                }
                InvalidateVisual();
            };
            // About 33.3 ms between ticks, which gives roughly 30 repaints per second during a
            // fade.
            transitiontimer.Interval = TimeSpan.FromMilliseconds(500.0d / 15.0d);
        }

        /// <summary>
        /// Asks the theme for each ordered pair of distinct states. DEFAULTED_ANIMATING is not used
        /// as a source state, and as a target it is replaced with DEFAULTED unless the source is
        /// DEFAULTED. For example, NORMAL→DEFAULTED_ANIMATING stores the NORMAL→DEFAULTED time,
        /// while DEFAULTED→DEFAULTED_ANIMATING keeps its own value, which is the pulse length.
        /// Without a theme or before Vista, every cell stays 0.
        /// </summary>
        private static void SetTransitionDurations()
        {
            int transitioncount = Enum.GetValues(typeof(PUSHBUTTONSTATES)).Length + 1;
            transitionDurations = new uint[transitioncount, transitioncount];
            if (hTheme != IntPtr.Zero && IsVistaPlus())
            {
                foreach (PUSHBUTTONSTATES s1 in Enum.GetValues(typeof(PUSHBUTTONSTATES)))
                {
                    foreach (PUSHBUTTONSTATES s2 in Enum.GetValues(typeof(PUSHBUTTONSTATES)))
                    {
                        if (s1 != s2)
                        {
                            var state2 = s2;
                            var state1 = s1;
                            if (s2 == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING && s1 != PUSHBUTTONSTATES.PBS_DEFAULTED)
                                state2 = PUSHBUTTONSTATES.PBS_DEFAULTED;
                            if (s1 == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING)
                                state1 = PUSHBUTTONSTATES.PBS_DEFAULTED;
                            uint d;
                            NativeChromeBase.GetThemeTransitionDuration(hTheme, BP_PUSHBUTTON, (int)state1, (int)state2, TMT_TRANSITIONDURATIONS, out d);
                            transitionDurations[(int)s1, (int)s2] = d;
                        }
                    }
                }
                // Two passes patch the table. A zero entry into DISABLED takes the NORMAL→DISABLED
                // time, and this also covers the DISABLED→DISABLED diagonal. The
                // DEFAULTED_ANIMATING→DEFAULTED cell was queried as DEFAULTED→DEFAULTED because of
                // the source remap, so it is overwritten with the forward pulse time, which makes
                // both halves of the pulse equally long.
                foreach (PUSHBUTTONSTATES b in Enum.GetValues(typeof(PUSHBUTTONSTATES)))
                {
                    //fill in missing transitions into the disabled state from the normal one
                    if (transitionDurations[(int)b, (int)PUSHBUTTONSTATES.PBS_DISABLED] == 0)
                        transitionDurations[(int)b, (int)PUSHBUTTONSTATES.PBS_DISABLED] = transitionDurations[(int)PUSHBUTTONSTATES.PBS_NORMAL, (int)PUSHBUTTONSTATES.PBS_DISABLED];
                }
                //build the reverse transition from the fordward one, don't know why they're left out
                transitionDurations[(int)PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING, (int)PUSHBUTTONSTATES.PBS_DEFAULTED] = transitionDurations[(int)PUSHBUTTONSTATES.PBS_DEFAULTED, (int)PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING];
            }
        }

        /// <summary>
        /// Builds one text brush per state, from the theme's font colour or, without a theme, from
        /// system gray text for DISABLED and control text for all other states. A Lab copy of each
        /// is kept so fades blend in a perceptual colour space.
        /// </summary>
        private static void SetForegroundColours()
        {
            ForegroundBrushes = new SolidColorBrush[Enum.GetValues(typeof(PUSHBUTTONSTATES)).Length + 1];
            ForegroundColours = new CIELab[ForegroundBrushes.Length];
            foreach (PUSHBUTTONSTATES state in Enum.GetValues(typeof(PUSHBUTTONSTATES)))
            {
                if (hTheme != IntPtr.Zero) ForegroundBrushes[(int)state] = GetThemedFontBrush(hTheme, BP_PUSHBUTTON, (int)state);
                else ForegroundBrushes[(int)state] = state == PUSHBUTTONSTATES.PBS_DISABLED ? SystemColors.GrayTextBrush : SystemColors.ControlTextBrush;
                ForegroundColours[(int)state] = ColourSpace.ColorSpaceHelper.RGBtoLab(ForegroundBrushes[(int)state].Color);
            }
        }

        /// <summary>
        /// Ignored while RenderEnabled is false. Without animation it only repaints. While pressed
        /// it changes nothing, because the pressed-release handler chooses the state after the
        /// button is released.
        /// </summary>
        private static void OnRenderDefaultedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeButtonChrome chrome = (NativeButtonChrome)o;

            if (chrome.RenderEnabled)
            {
                if (chrome.Animates())
                {
                    if (!chrome.RenderPressed)
                    {
                        if (chrome.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING) chrome.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                        if ((bool)e.NewValue)
                        {
                            // Example: a HOT→NORMAL fade of 300 ms interrupted at 100 ms drew
                            // alpha 85, which is below 128, so closestState is HOT and the new
                            // fade starts from HOT.
                            chrome.oldState = chrome.closestState;
                            chrome.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                            //animation to make point of interest stand out, then do the defaulted animation
                            var d = TimeSpan.FromMilliseconds(transitionDurations[(int)chrome.oldState, (int)chrome.currentState]);
                            var duration = new Duration(d);
                            var animation = new ByteAnimation((byte)0, (byte)255, duration);
                            Timeline.SetDesiredFrameRate(animation, 30);
                            animation.Completed += (a, b) => { chrome.DoDefaultedAnimation(); };
                            // Asks the timer's Tick to start the defaulted pulse after this fade
                            // reaches DEFAULTED.
                            chrome.dodefaultedanimation = true;
                            // Stopping the timer before changing transitiontime and restarting the
                            // stopwatch resets elapsed time to 0, so the next frame draws alpha 0,
                            // which is the old state in full.
                            chrome.transitiontimer.Stop();
                            chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                            chrome.transitiontimer.Start();
                            chrome.transitionstopwatch.Restart();
                        }
                        else
                        {
                            // Leaving the defaulted look goes to HOT under the pointer, or to
                            // NORMAL otherwise, and cancels any pulse request.
                            chrome.oldState = chrome.closestState;
                            if (!chrome.RenderEnabled) chrome.currentState = PUSHBUTTONSTATES.PBS_DISABLED;
                            else if (chrome.RenderMouseOver) chrome.currentState = PUSHBUTTONSTATES.PBS_HOT;
                            else chrome.currentState = PUSHBUTTONSTATES.PBS_NORMAL;
                            chrome.dodefaultedanimation = false;
                            chrome.transitiontimer.Stop();
                            chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                            chrome.transitiontimer.Start();
                            chrome.transitionstopwatch.Restart();
                        }
                    }
                }
                else chrome.InvalidateVisual();
            }
        }

        /// <summary>
        /// Composes a fade frame in transitionHbitmap. It copies the target state at full opacity,
        /// then draws the source state over it at constant opacity 255 − alpha. With alpha 64, for
        /// example, the source shows at 191/255 and the target at the rest. hbitmaps has no slot
        /// for value 0, so state s maps to hbitmaps[s − 1].
        /// </summary>
        private void GetTransitionBitmap(PUSHBUTTONSTATES fromstate, PUSHBUTTONSTATES tostate, byte alpha, Rect bounds)
        {
            // Device-pixel size. At DPIratio 1.25, bounds of 75 × 23 become 94 × 29, because 93.75
            // and 28.75 round up.
            int w = (int)Math.Round(bounds.Width * DPIratio);
            int h = (int)Math.Round(bounds.Height * DPIratio);
            SelectObject(mdc, hbitmaps[(int)tostate - 1]);
            SelectObject(mdcTemp, transitionHbitmap);
            // An AlphaFormat of 0 makes AlphaBlend ignore per-pixel alpha and use only the
            // constant alpha, so the first pass overwrites the pixels left from the previous
            // frame.
            BLENDFUNCTION blend = new BLENDFUNCTION(AC_SRC_OVER, 0, 255, 0);
            AlphaBlend(mdcTemp, 0, 0, w, h, mdc, 0, 0, w, h, blend);
            SelectObject(mdc, hbitmaps[(int)fromstate - 1]);
            BLENDFUNCTION blend2 = new BLENDFUNCTION(AC_SRC_OVER, 0, (byte)(255 - alpha), 0);
            AlphaBlend(mdcTemp, 0, 0, w, h, mdc, 0, 0, w, h, blend2);
        }

        /// <summary>
        /// Runs the base handle refresh first, because both table builders read hTheme.
        /// </summary>
        protected static new void UpdateThemeHandle()
        {
            NativeButtonChromeBase.UpdateThemeHandle();
            SetTransitionDurations();
            SetForegroundColours();
        }

        /// <summary>
        /// Bounds of 4 or less in either dimension draw nothing. A static state sets its text brush
        /// and draws the cached image, and a running fade builds a blended frame instead.
        /// </summary>
        protected override void DrawBackgroundAnimated(DrawingContext dc, ref Rect bounds)
        {
            if (bounds.Width > 4 && bounds.Height > 4)
            {
                if (oldState == currentState)
                {
                    Foreground = ForegroundBrushes[(int)currentState];
                    dc.DrawImage(images[(int)currentState], bounds);
                }
                else
                {
                    // Example: 60 ms into a 200 ms fade gives 255 × 0.3 = 76.5, which is truncated
                    // to 76. Because 76 is below 128, closestState is still oldState.
                    byte alpha = (byte)Math.Min(255, 255 * ((double)transitionstopwatch.ElapsedMilliseconds / transitiontime));
                    closestState = (alpha < 128) ? oldState : currentState;
                    // The text colour is blended only when the two states' colours differ; t is
                    // elapsed over transitiontime, clamped to 1, with at least 1 ms as the
                    // divisor, so 60 of 200 ms gives 0.3.
                    if (ForegroundColours[(int)oldState] != ForegroundColours[(int)currentState])
                    {
                        // One shared brush is recoloured each frame and reassigned to Foreground.
                        transitionForegroundBrush.Color = ColorSpaceHelper.LabtoRGB(CIELab.Blend(ForegroundColours[(int)oldState], ForegroundColours[(int)currentState], Math.Min(1.0d, transitionstopwatch.ElapsedMilliseconds / Math.Max(transitiontime, 1.0d)))).ToColor();
                        Foreground = transitionForegroundBrush;
                    }
                    else
                        Foreground = ForegroundBrushes[(int)currentState];
                    GetTransitionBitmap(oldState, currentState, alpha, bounds);
                    // GDI wrote into the memory section behind transitionBitmap, and Invalidate
                    // makes WPF pick up the new pixels before the bitmap is drawn.
                    transitionBitmap.Invalidate();
                    dc.DrawImage(transitionBitmap, bounds);
                }
            }
        }

        /// <summary>
        /// Runs one half of the defaulted pulse. It returns at once when the theme gives no pulse
        /// length, and it acts only while the button is defaulted, enabled, not hovered and not
        /// pressed. Each call reverses direction, DEFAULTED→DEFAULTED_ANIMATING and then back. The
        /// Tick calls it again at the end of each half while dodefaultedanimation stays true, so
        /// the pulse continues until a handler clears that flag or a condition fails.
        /// </summary>
        protected void DoDefaultedAnimation()
        {
            if (transitionDurations[(int)PUSHBUTTONSTATES.PBS_DEFAULTED, (int)PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING] == 0) return;
            //defaulted animation, a special kind of transition
            if (RenderDefaulted && !RenderMouseOver && !RenderPressed && IsEnabled)
            {
                //if the last state was DEFAULTED, increment so it swaps direction, otherwise go to whatever the next state that supports it
                if (oldState == PUSHBUTTONSTATES.PBS_DEFAULTED && currentState == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING)
                {
                    oldState = PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING;
                    currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                }
                else
                {
                    oldState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                    currentState = PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING;
                }
                // Both directions read the same duration, because SetTransitionDurations copies
                // the forward value into the reverse cell.
                var d = TimeSpan.FromMilliseconds(transitionDurations[(int)oldState, (int)currentState]);
                var duration = new Duration(d);
                var animation = new ByteAnimation((byte)0, (byte)255, duration) { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
                Timeline.SetDesiredFrameRate(animation, 30);
                transitiontimer.Stop();
                // The fade is restarted exactly as in the handlers, and DrawBackgroundAnimated
                // takes alpha from this stopwatch.
                transitiontime = transitionDurations[(int)oldState, (int)currentState];
                transitiontimer.Start();
                transitionstopwatch.Restart();
            }
        }

        /// <summary>
        /// Ignored while disabled or pressed, and only repaints without animation. Entering hover
        /// fades to HOT from any state. Leaving hover fades to DEFAULTED, followed by the pulse,
        /// when the button is defaulted, and to NORMAL otherwise.
        /// </summary>
        private static void OnRenderMouseOverChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeButtonChrome chrome = (NativeButtonChrome)o;
            if (chrome.RenderEnabled)
            {
                if (chrome.Animates())
                {
                    if (!chrome.RenderPressed)
                    {
                        if (chrome.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING) chrome.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                        if ((bool)e.NewValue)
                        {
                            chrome.oldState = chrome.closestState;
                            chrome.currentState = PUSHBUTTONSTATES.PBS_HOT;
                            // Hover stops a pending pulse, since HOT replaces the defaulted look.
                            chrome.dodefaultedanimation = false;
                            chrome.transitiontimer.Stop();
                            chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                            chrome.transitiontimer.Start();
                            chrome.transitionstopwatch.Restart();
                        }
                        else
                        {
                            if (chrome.RenderDefaulted)
                            {
                                chrome.oldState = chrome.closestState;
                                chrome.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                                chrome.dodefaultedanimation = true;
                                chrome.transitiontimer.Stop();
                                chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                                chrome.transitiontimer.Start();
                                chrome.transitionstopwatch.Restart();
                            }
                            else
                            {
                                chrome.oldState = chrome.closestState;
                                chrome.currentState = PUSHBUTTONSTATES.PBS_NORMAL;
                                chrome.dodefaultedanimation = false;
                                chrome.transitiontimer.Stop();
                                chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                                chrome.transitiontimer.Start();
                                chrome.transitionstopwatch.Restart();
                            }
                        }
                    }
                }
                else chrome.InvalidateVisual();
            }
        }

        /// <summary>
        /// Ignored while disabled, and only repaints without animation. Pressing fades to PRESSED
        /// from the look currently on screen and cancels the pulse.
        /// </summary>
        private static void OnRenderPressedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeButtonChrome chrome = (NativeButtonChrome)o;
            if (chrome.RenderEnabled)
            {
                if (chrome.Animates())
                {
                    if (chrome.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING) chrome.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                    if ((bool)e.NewValue)
                    {
                        chrome.oldState = chrome.closestState;
                        chrome.currentState = PUSHBUTTONSTATES.PBS_PRESSED;
                        chrome.dodefaultedanimation = false;
                        chrome.transitiontimer.Stop();
                        chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                        chrome.transitiontimer.Start();
                        chrome.transitionstopwatch.Restart();
                    }
                    else
                    {
                        // A defaulted button released fades to HOT and requests the pulse.
                        // DoDefaultedAnimation refuses while RenderMouseOver is true, so the pulse
                        // begins only once the pointer leaves and the mouse-over handler fades to
                        // DEFAULTED.
                        if (chrome.RenderDefaulted)
                        {
                            chrome.oldState = chrome.closestState;
                            chrome.currentState = PUSHBUTTONSTATES.PBS_HOT;
                            //animation to make point of interest stand out, then do the defaulted animation
                            var d = TimeSpan.FromMilliseconds(transitionDurations[(int)chrome.oldState, (int)chrome.currentState]);
                            var duration = new Duration(d);
                            var animation = new ByteAnimation((byte)0, (byte)255, duration);
                            Timeline.SetDesiredFrameRate(animation, 30);
                            animation.Completed += (a, b) => { chrome.DoDefaultedAnimation(); };
                            chrome.dodefaultedanimation = true;
                            chrome.transitiontimer.Stop();
                            chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                            chrome.transitiontimer.Start();
                            chrome.transitionstopwatch.Restart();
                        }
                        else
                        {
                            chrome.oldState = chrome.closestState;
                            // Released under the pointer, the button keeps its hot look.
                            chrome.currentState = chrome.RenderMouseOver ? PUSHBUTTONSTATES.PBS_HOT : PUSHBUTTONSTATES.PBS_NORMAL;
                            chrome.dodefaultedanimation = false;
                            chrome.transitiontimer.Stop();
                            chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                            chrome.transitiontimer.Start();
                            chrome.transitionstopwatch.Restart();
                        }
                    }
                }
                else chrome.InvalidateVisual();
            }
        }

        /// <summary>
        /// Unlike the other handlers, this one is not gated on RenderEnabled, because it is the one
        /// that moves into and out of PBS_DISABLED.
        /// </summary>
        private static void OnRenderEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeButtonChrome chrome = (NativeButtonChrome)o;
            if (chrome.Animates())
            {
                if (chrome.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING) chrome.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                if (!(bool)e.NewValue)
                {
                    chrome.oldState = chrome.closestState;
                    // Disabling fades to DISABLED from the look on screen and stops any pulse.
                    chrome.currentState = PUSHBUTTONSTATES.PBS_DISABLED;
                    chrome.dodefaultedanimation = false;
                    chrome.transitiontimer.Stop();
                    chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                    chrome.transitiontimer.Start();
                    chrome.transitionstopwatch.Restart();
                }
                else
                {
                    chrome.oldState = chrome.closestState;
                    // Re-enabled, the button goes to the look its other states call for, as in
                    // the constructor; a default button's pulse follows the fade.
                    chrome.currentState = chrome.RenderMouseOver ? PUSHBUTTONSTATES.PBS_HOT : chrome.RenderDefaulted ? PUSHBUTTONSTATES.PBS_DEFAULTED : PUSHBUTTONSTATES.PBS_NORMAL;
                    // The pulse is requested only when the target is DEFAULTED, so a hovered
                    // default button stays HOT.
                    chrome.dodefaultedanimation = chrome.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED;
                    chrome.transitiontimer.Stop();
                    chrome.transitiontime = transitionDurations[(int)chrome.oldState, (int)chrome.currentState];
                    chrome.transitiontimer.Start();
                    chrome.transitionstopwatch.Restart();
                }
            }
            else chrome.InvalidateVisual();
        }

        /// <summary>
        /// Repaints after any Foreground change.
        /// </summary>
        private static void OnForegroundChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeButtonChrome chrome = (NativeButtonChrome)o;
            chrome.InvalidateVisual();
        }

        public bool RenderDefaulted
        {
            get { return (bool)GetValue(RenderDefaultedProperty); }
            set { SetValue(RenderDefaultedProperty, value); }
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

        /// <summary>
        /// The draw methods write this on every frame they draw, so a value assigned from outside
        /// is replaced at the next render.
        /// </summary>
        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty,value); }
        }

        /// <summary>
        /// The child is placed inside the theme's content area for the arranged size. Only a size
        /// change updates currentbounds. The first time, the bitmaps are built at once; after that,
        /// updatetimer is restarted, so a burst of resizes does not redraw every state bitmap each
        /// time.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            UIElement child = Child;
            if (child != null)
            {
                Rect r = GetContentRect(finalSize);

                child.Arrange(r);
            }

            if (!finalSize.Equals(oldSize))
            {
                currentbounds = finalSize;
                oldSize = finalSize;
                if (firstrender)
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

        /// <summary>
        /// The child is measured inside the content rectangle, and the desired size is then grown
        /// to the background extent around the child's desired size. Without a child the chrome
        /// asks for at most 4 × 4, which is the size at or below which the draw methods paint
        /// nothing.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            UIElement child = Child;

            if (child != null)
            {
                Rect r = GetContentRect(availableSize);

                child.Measure(new Size(r.Width, r.Height));
                Size desired = child.DesiredSize;
                Rect rect = GetBackgroundRect(desired);
                Size size2 = new Size(rect.Width, rect.Height);

                desired.Width = size2.Width;
                desired.Height = size2.Height;
                return desired;
            }
            else
            {
                return new Size(Math.Min(4, availableSize.Width), Math.Min(4, availableSize.Height));
            }
        }

        protected Rect GetBackgroundRect(Size contentSize)
        {
            return GetBackgroundRect(new Rect(0, 0, contentSize.Width, contentSize.Height));
        }

        //gets the rectangle the background of the button should be drawn at, given the content rect
        //the background will typically be larger than the content
        protected Rect GetBackgroundRect(Rect contentRect)
        {
            // The theme path converts to device pixels, asks the theme for the background extent
            // around that content with the normal state id 1 for every state, and converts back to
            // rounded units. Without a theme, the rectangle grows by the thick border width and
            // height on each side.
            Rect rect;
            if (hTheme != IntPtr.Zero)
            {
                RECT contentRECT = new RECT()
                {
                    _Left = (int)Math.Round(contentRect.Left * DPIratio),
                    _Top = (int)Math.Round(contentRect.Top * DPIratio),
                    _Right = (int)Math.Round(contentRect.Right * DPIratio),
                    _Bottom = (int)Math.Round(contentRect.Bottom * DPIratio)
                };
                RECT backgroundRect;
                GetThemeBackgroundExtent(hTheme, hdc, BP_PUSHBUTTON, 1, ref contentRECT, out backgroundRect);
                rect = new Rect(new Point(Math.Round(backgroundRect._Left / DPIratio), Math.Round(backgroundRect._Top / DPIratio)), new Point(Math.Round(backgroundRect._Right / DPIratio), Math.Round(backgroundRect._Bottom / DPIratio)));
            }
            else
            {
                double borderXoffset = SystemParameters.ThickVerticalBorderWidth;
                double borderYoffset = SystemParameters.ThickHorizontalBorderHeight;
                rect = new Rect(new Point(contentRect.Left - borderXoffset, contentRect.Top - borderYoffset), new Point(contentRect.Right + borderXoffset, contentRect.Bottom + borderYoffset));
            }
            return rect;
        }

        protected Rect GetContentRect(Size boundingSize)
        {
            return GetContentRect(new Rect(0, 0, boundingSize.Width, boundingSize.Height));
        }

        //gets the rectangle the content of the button should be drawn at given the total bounding rect
        protected Rect GetContentRect(Rect boundingRect)
        {
            Rect rect;
            // An infinite width or height from an unconstrained measure is replaced with
            // int.MaxValue. After scaling, Math.Min in double keeps the value at most int.MaxValue
            // before the cast to int.
            if (hTheme != IntPtr.Zero)
            {
                int width;
                if (double.IsInfinity(boundingRect.Width))
                {
                    width = int.MaxValue;
                }
                else
                {
                    width = (int)Math.Round(boundingRect.Width);
                }
                int height;
                if (double.IsInfinity(boundingRect.Height))
                {
                    height = int.MaxValue;
                }
                else
                {
                    height = (int)Math.Round(boundingRect.Height);
                }

                RECT boundingRECT = new RECT()
                {
                    _Left = 0,
                    _Top = 0,
                    _Right = (int)Math.Min(int.MaxValue, Math.Ceiling(width * DPIratio)),
                    _Bottom = (int)Math.Min(int.MaxValue, Math.Ceiling(height * DPIratio))
                };
                RECT contentRect;
                // The theme's content rectangle for the normal state, with no device context, is
                // converted back to rounded units.
                GetThemeBackgroundContentRect(hTheme, IntPtr.Zero, BP_PUSHBUTTON, 1, ref boundingRECT, out contentRect);
                rect = new Rect(new Point(Math.Round(contentRect._Left / DPIratio), Math.Round(contentRect._Top / DPIratio)), new Point(Math.Round(contentRect._Right / DPIratio), Math.Round(contentRect._Bottom / DPIratio)));
            }
            else
            {
                // Without a theme, the border is removed on each side. For example, bounds of 75 ×
                // 23 with a border of 4 give a rectangle from (4, 4) to (71, 19).
                double borderXoffset = SystemParameters.ThickVerticalBorderWidth / DPIratio;
                double borderYoffset = SystemParameters.ThickHorizontalBorderHeight / DPIratio;
                rect = new Rect(new Point(boundingRect.Left + borderXoffset, boundingRect.Top + borderYoffset), new Point(boundingRect.Right - borderXoffset, boundingRect.Bottom - borderYoffset));
                // Unpressed content moves up and left by one unit, so pressing makes it shift down
                // and right by one.
                if (!RenderPressed)
                {
                    rect.X -= 1;
                    rect.Y -= 1;
                }
            }
            return rect;
        }

        /// <summary>
        /// Draws without a fade and chooses the state from the flags, with disabled first, then
        /// pressed, then hot, then defaulted. It reads IsEnabled where the handlers use
        /// RenderEnabled, and HOT is chosen only when a theme is open.
        /// </summary>
        protected override void DrawBackground(DrawingContext dc, ref Rect bounds)
        {
            if (bounds.Width > 4 && bounds.Height > 4)
            {
                PUSHBUTTONSTATES chromestate = PUSHBUTTONSTATES.PBS_NORMAL;
                if (!IsEnabled) chromestate = PUSHBUTTONSTATES.PBS_DISABLED;
                else if (RenderPressed) chromestate = PUSHBUTTONSTATES.PBS_PRESSED;
                else if (RenderMouseOver && hTheme != IntPtr.Zero) chromestate = PUSHBUTTONSTATES.PBS_HOT;
                else if (RenderDefaulted) chromestate = PUSHBUTTONSTATES.PBS_DEFAULTED;
                Foreground = ForegroundBrushes[(int)chromestate];
                dc.DrawImage(images[(int)chromestate], bounds);
            }
        }

        protected override void UpdateBitmaps()
        {
            // Bitmaps are in device pixels. Without a theme the format is Bgr32, and with one it
            // is Pbgra32, premultiplied, which is the form AlphaBlend works with.
            int width = (int)Math.Round(currentbounds.Width * DPIratio);
            int height = (int)Math.Round(currentbounds.Height * DPIratio);
            PixelFormat fmt = hTheme == IntPtr.Zero ? PixelFormats.Bgr32 : PixelFormats.Pbgra32;

            int bitDepth = fmt.BitsPerPixel;
            // Four bytes per pixel with no row padding. For example, 94 × 29 gives a stride of 376
            // and 10,904 bytes per bitmap.
            int stride = width * (bitDepth / 8);
            uint numbytes = (uint)(stride * height);

            const int INVALIDHANDLEVALUE = -1;
            // The header always declares 32 bits with BGRA masks, which matches both pixel formats
            // in size.
            BITMAPV5HEADER bmiHdr = new BITMAPV5HEADER
            {
                bV5Size = (uint)Marshal.SizeOf(typeof(BITMAPV5HEADER)),
                bV5Width = width,
                bV5Height = -(height), //note: negative height specifies topdownDIB
                bV5Planes = 1,
                bV5BitCount = 32,
                bV5AlphaMask = 0xff000000,
                bV5RedMask = 0x00FF0000,
                bV5GreenMask = 0x0000FF00,
                bV5BlueMask = 0x000000FF
            };

            const uint DFC_BUTTON = 4;
            const uint DFCS_BUTTONPUSH = 0x0010;
            const uint DFCS_INACTIVE = 0x0100;
            RECT r = new RECT()
            {
                _Bottom = height,
                _Left = 0,
                _Right = width,
                _Top = 0
            };

            uint flag = 0;
            IntPtr ppvbits;

            //cleanup old resources
            DeselectBitmaps();
            // DeselectBitmaps runs first, because GDI does not delete a bitmap that is still
            // selected into a device context.
            if (hbitmaps != null)
            {
                for (int i = 0; i < hbitmaps.Length; i++)
                {
                    if (hbitmaps[i] != IntPtr.Zero)
                    {
                        DeleteObject(hbitmaps[i]);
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
                        CloseHandle(memsections[i]);
                        memsections[i] = IntPtr.Zero;
                    }
                }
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

            // These arrays have one fewer slot than images, because state i uses slot i − 1.
            hbitmaps = new IntPtr[images.Length - 1];
            memsections = new IntPtr[images.Length - 1];

            // A file mapping on INVALID_HANDLE_VALUE is backed by the paging file. The DIB section
            // and transitionBitmap both use this memory, so GDI blends done in mdcTemp show up in
            // the WPF bitmap after Invalidate.
            transitionMemsection = CreateFileMapping(new IntPtr(INVALIDHANDLEVALUE), IntPtr.Zero, FileMapProtection.PageReadWrite, 0, numbytes, null);
            transitionHbitmap = CreateDIBSection(hdc, ref bmiHdr, flag, out ppvbits, transitionMemsection, 0);
            transitionBitmap = (InteropBitmap)System.Windows.Interop.Imaging.CreateBitmapSourceFromMemorySection(transitionMemsection, r.Width, r.Height, fmt, stride, 0);
            for (int i = 1; i < images.Length; i++)
            {
                // Each state gets its own section and DIB. The DIB is selected into mdc so the
                // state's look is painted straight into that memory.
                memsections[i - 1] = CreateFileMapping(new IntPtr(INVALIDHANDLEVALUE), IntPtr.Zero, FileMapProtection.PageReadWrite, 0, numbytes, null);
                hbitmaps[i - 1] = CreateDIBSection(hdc, ref bmiHdr, flag, out ppvbits, memsections[i - 1], 0);

                SelectObject(mdc, hbitmaps[i - 1]);
                // With a theme, the loop index i is the state id passed to DrawThemeBackground.
                if (hTheme != IntPtr.Zero) DrawThemeBackground(hTheme, mdc, BP_PUSHBUTTON, i, ref r, ref r);
                else
                {
                    // Classic look: DISABLED adds DFCS_INACTIVE, while HOT and DEFAULTED_ANIMATING
                    // are drawn like NORMAL.
                    uint content = DFCS_BUTTONPUSH;
                    if (i == (int)PUSHBUTTONSTATES.PBS_DISABLED) content |= DFCS_INACTIVE;

                    RECT contentrect = r.Clone();
                    // DEFAULTED and PRESSED get a one-pixel window-frame border, and the rectangle
                    // shrinks by one pixel inside it.
                    if (i == (int)PUSHBUTTONSTATES.PBS_DEFAULTED || i == (int)PUSHBUTTONSTATES.PBS_PRESSED)
                    {
                        int COLOR_WINDOWFRAME = 6;
                        IntPtr brush = GetSysColorBrush(COLOR_WINDOWFRAME);
                        FrameRect(mdc, ref contentrect, brush);
                        contentrect.Inflate(-1, -1);
                    }
                    if (i != (int)PUSHBUTTONSTATES.PBS_PRESSED)
                        DrawFrameControl(mdc, ref contentrect, DFC_BUTTON, content);
                    else {
                        // PRESSED is drawn by hand as a shadow-coloured frame around a
                        // face-coloured fill, instead of with DrawFrameControl.
                        int COLOR_BTNSHADOW = 16;
                        int COLOR_BTNFACE = 15;
                        IntPtr brush = GetSysColorBrush(COLOR_BTNSHADOW);
                        FrameRect(mdc, ref contentrect, brush);
                        contentrect.Inflate(-1, -1);
                        brush = GetSysColorBrush(COLOR_BTNFACE);
                        FillRect(mdc, ref contentrect, brush);
                    }
                }
            }

            // The WPF images are created only after every state has been painted, each over its
            // own memory section, and indexed by state value.
            for (int i = 1; i < images.Length; i++)
            {
                BitmapSource bms = System.Windows.Interop.Imaging.CreateBitmapSourceFromMemorySection(memsections[i - 1], r.Width, r.Height, fmt, stride, 0);
                images[i] = bms;
            }
        }
    }
}
