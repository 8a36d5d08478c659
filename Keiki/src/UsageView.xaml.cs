/*
 * Drives a tray-resident WPF window that shows peak and off-peak usage bars, a date bar and a
 * countdown to the next refresh. A NotifyIcon and its context menu open, pin or hide the window.
 * UpdateWindowDisplay places the window beside the icon and applies glass or classic borders, and
 * a WndProc hook and a SystemEvents subscription re-run it on theme, colour, size and setting
 * changes. UpdateUsage runs Connection.UpdateUsage on a pool thread; FinishUpdate, back on the UI
 * thread, swaps the controls, fades the bars and restarts a one-second countdown that triggers the
 * next update. Most state is shared through App properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using Microsoft.Win32;

namespace Keiki
{
    /// <summary>
    /// Interaction logic for UsageView.xaml
    /// </summary>
    public partial class UsageView : Window
    {
        /// <summary>
        /// Win32 window style bit and message identifiers used by WndProc and UpdateWindowDisplay;
        /// WS_BORDER is ORed into GWL_STYLE in glass mode and masked out otherwise.
        /// </summary>
        private const int WS_BORDER = 0x00800000;
        private const int WM_SETCURSOR = 0x0020;
        private const int WM_THEMECHANGED = 0x031A;
        private const int WM_DWMCOMPOSITIONCHANGED = 0x031E;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_XBUTTONDOWN = 0x020B;

        /// <summary>
        /// Mirrors the signature of SystemEvents.UserPreferenceChanged; SetHandlers wraps an
        /// instance of it in a UserPreferenceChangedEventHandler through its Invoke method, and
        /// ReleaseHandlers sets it back to null.
        /// </summary>
        private delegate void UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e);
        /// <summary>
        /// Non-null only while the subscription made by SetHandlers is live; SetHandlers checks it
        /// together with PreferenceEventHandler so it never subscribes twice.
        /// </summary>
        private UserPreferenceChanged userPreferenceChanged;

        /// <summary>
        /// Custom accessors that update userPreferenceChanged without a lock: each pass combines
        /// or removes against a snapshot and retries until CompareExchange sees that no other
        /// thread replaced the field in between.
        /// </summary>
        private event UserPreferenceChanged PreferenceEvent
        {
            add
            {
                UserPreferenceChanged current = userPreferenceChanged;
                UserPreferenceChanged snapshot;
                do
                {
                    snapshot = current;
                    UserPreferenceChanged updated = (UserPreferenceChanged)System.Delegate.Combine(snapshot, value);
                    current = System.Threading.Interlocked.CompareExchange(ref userPreferenceChanged, updated, snapshot);
                }
                while (current != snapshot);
            }
            remove
            {
                UserPreferenceChanged current = userPreferenceChanged;
                UserPreferenceChanged snapshot;
                do
                {
                    snapshot = current;
                    // Delegate.Remove yields null once the last handler is removed, and that null
                    // is stored like any other result.
                    UserPreferenceChanged updated = (UserPreferenceChanged)System.Delegate.Remove(snapshot, value);
                    current = System.Threading.Interlocked.CompareExchange(ref userPreferenceChanged, updated, snapshot);
                }
                while (current != snapshot);
            }
        }

        /// <summary>
        /// Selects which data blocks AdjustLayout places in the left and right panels;
        /// App.UsageData.ViewConfiguration picks the member. Undefined is the starting
        /// _previousConfig, so the first defined configuration always triggers a rebuild.
        /// </summary>
        public enum UsageViewConfiguration { NoDownloadUploadNoOffpeak, DownloadUploadNoOffpeak, NoDownloadUploadOffpeak, PeakDownloadUpload, OffPeakDownloadUpload, DownloadUpload, Undefined }
        /// <summary>
        /// The configuration AdjustLayout last laid out; each call compares against it, so the
        /// panels are cleared and refilled only when the configuration changes.
        /// </summary>
        private UsageViewConfiguration _previousConfig = UsageViewConfiguration.Undefined;

        /// <summary>
        /// Refers to the same object as the NotifyIcon property once CreateNotifyIcon finishes;
        /// SetNotifyIconText and the balloon code use this field directly.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyicon;

        /// <summary>
        /// The wrapper subscribed to SystemEvents.UserPreferenceChanged. ReleaseHandlers needs this
        /// exact instance to unsubscribe, so it is kept until then.
        /// </summary>
        private Microsoft.Win32.UserPreferenceChangedEventHandler PreferenceEventHandler
        {
            get;
            set;
        }

        /// <summary>
        /// When true, Window_Deactivated leaves the window open. SetPin is the only method here
        /// that changes it, and it keeps the pin buttons and the menu check mark in step.
        /// </summary>
        private bool Pinned
        {
            get;
            set;
        }

        /// <summary>
        /// Menu items are kept as properties so that SetPin can toggle the check mark and
        /// SetNotifyIconMenu can show or hide the log and debug entries and their separators after
        /// the menu is built.
        /// </summary>
        private System.Windows.Forms.MenuItem mnuPin { get; set; }
        private System.Windows.Forms.MenuItem mnuLogFile { get; set; }
        private System.Windows.Forms.MenuItem mnuLogDirectory { get; set; }
        private System.Windows.Forms.MenuItem mnuLogSeparator { get; set; }
        private System.Windows.Forms.MenuItem mnuDebugDirectory { get; set; }
        private System.Windows.Forms.MenuItem mnuDebugSeparator { get; set; }

        private System.Windows.Forms.NotifyIcon NotifyIcon
        {
            get;
            set;
        }

        /// <summary>
        /// Set by HideWindow when a hide happens while the cursor is on the tray icon;
        /// NotifyIconClick then swallows the next left click at that same point instead of
        /// reopening the window.
        /// </summary>
        private bool MouseClickToHideNotifyIcon
        {
            get;
            set;
        }

        private System.Threading.Thread UpdateThread
        {
            get;
            set;
        }

        /// <summary>
        /// Ticks once per second on the UI thread; each tick calls UpdateCountdown, which
        /// decrements App.UpdateCountdown.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer UpdateCountdownTimer
        {
            get;
            set;
        }

        /// <summary>
        /// The cursor position recorded with that flag. NotifyIconClick compares X and Y exactly,
        /// so any cursor movement between the hide and the click lets the click reopen the window.
        /// </summary>
        private System.Windows.Point MouseClickToHideNotifyIconPoint
        {
            get;
            set;
        }

        /// <summary>
        /// Replaced with a fresh source at the start of each UpdateUsage, so a cancel from an
        /// earlier run cannot cancel a new one; AbortUpdateUsage cancels the current source.
        /// </summary>
        private System.Threading.CancellationTokenSource UpdateCancellationTokenSource
        {
            get;
            set;
        }

        public UsageView()
        {
            InitializeComponent();

            // Created here so that UpdateCancellationTokenSource is never null, even before the
            // first UpdateUsage replaces it.
            this.UpdateCancellationTokenSource = new CancellationTokenSource();
            this.Pinned = false;
            this.MouseClickToHideNotifyIcon = false;
            this.PreferenceEventHandler = null;
            this.userPreferenceChanged = null;

            // Create the NotifyIcon.
            this.CreateNotifyIcon();

            // Bind the data.
            this.DataContext = App.UsageData;

            // The timer is built before UpdateUsage because that update's continuation reaches
            // BeginCountdown, which starts the timer; it is not started here.
            this.UpdateCountdownTimer = new System.Windows.Threading.DispatcherTimer();
            this.UpdateCountdownTimer.Interval = TimeSpan.FromMilliseconds(1000);
            this.UpdateCountdownTimer.Tick += new EventHandler(UpdateCountdown);

            // On first run the window is shown straight away, and Window_Loaded then runs the
            // welcome dialog and settings; on any other run a usage update starts immediately.
            if (App.FirstRun)
            {
                this.Visibility = Visibility.Visible;
            }
            else
            {
                this.UpdateUsage();
            }

            // Set targets.
            ShowHideTargets(App.ShowTargets, true);

            // Set logo.
            ShowLogo(App.ShowLogo, true);

            // Set the notify icon menu.
            SetNotifyIconMenu();

            // Check for application updates.
            this.CheckForApplicationUpdate();

            // This is the main usage window.
            App.UsageWindow = this;
        }

        /// <summary>
        /// Refreshes layout and colours without ever showing a hidden window; WndProc and the
        /// preference handler go through here.
        /// </summary>
        public void UpdateWindowDisplayIfOpen(bool activatewindow)
        {
            if (this.Visibility == Visibility.Visible)
            {
                this.UpdateWindowDisplay(activatewindow);
            }
        }

        /// <summary>
        /// Re-applies the theme, colour, system-event handlers, the position next to the notify
        /// icon and the glass or classic border, then optionally shows and activates the window. It
        /// does nothing until the window is loaded, because it needs the HwndSource and its handle.
        /// </summary>
        public void UpdateWindowDisplay(bool activatewindow)
        {
            if (this.IsLoaded)
            {
                // Hide update button.
                if (App.CheckForUpdates == false)
                {
                    this.HideUpdatesAvailableButton();
                }

                // Update start screen colour in case they've changed since last time.
                App.UpdateThemes();

                // Configure style.
                App.SetTheme(false);

                // Set colour.
                if (App.ColourSource == Colour.ColourSource.System)
                {
                    // Override theme colour with system colour.
                    App.AppColour = App.SystemColour;
                }
                else if (App.ColourSource == Colour.ColourSource.StartScreen)
                {
                    // Override theme colour with start screen colour.
                    App.AppColour = App.StartScreenColour;
                }

                // Set system theme colour change handlers.
                this.SetHandlers();

                // Only reached when IsLoaded is true. The source is dereferenced without a null
                // check, and its handle feeds both the size lookup and the GWL_STYLE edits below.
                HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
                System.Runtime.InteropServices.HandleRef handleRef = source.CreateHandleRef();
                // With desktop composition on, positioning uses the full window rectangle; without
                // it, positioning uses only the client area.
                bool aeroMode = Compatibility.IsDWMEnabled;
                Rect WindowSize = (aeroMode ? WindowPositioning.GetWindowSize(source.Handle) : WindowPositioning.GetWindowClientAreaSize(source.Handle));
                // TransformToDevice gives device pixels per WPF unit: at 144 DPI M11 is 1.5, and
                // at 96 DPI it is 1. The horizontal factor is also stored in App.DPI for use
                // elsewhere.
                Matrix matrix = source.CompositionTarget.TransformToDevice;
                double DPI = matrix.M11;
                double DPIy = matrix.M22;
                App.DPI = DPI;

                // GetWindowPosition works in device pixels. Dividing by the scale factors converts
                // the result to WPF units for Left and Top; for example, X 1500 at a factor of 1.5
                // gives Left 1000.
                Point WindowPosition = WindowPositioning.GetWindowPosition(this.NotifyIcon, WindowSize.Width, WindowSize.Height, DPI, Pinned);
                Point WindowStartPosition = new Point(WindowPosition.X / DPI, WindowPosition.Y / DPIy);

                // Set window position.
                this.Left = WindowStartPosition.X;
                this.Top = WindowStartPosition.Y;

                if (aeroMode)
                {
                    // Set aero style.
                    this.Style = this.FindResource("AeroBorderStyle") as Style;
                }
                else
                {
                    // Set non-glass style based on window focus.
                    this.SetNonGlassBorder(this.IsActive);
                }

                // Extend window or not.
                // Extending window is expensive - style gets reset.
                if (aeroMode)
                {
                    // Remove window border.
                    this.WindowBorder.Margin = new Thickness(0);
                    this.BorderThickness = new Thickness(0);

                    // Make window glassy.
                    source.CompositionTarget.BackgroundColor = Colors.Transparent;
                    int border = 1;
                    int borderleftright = 1;
                    NativeMethods.MARGINS margins = new NativeMethods.MARGINS();
                    margins.cxLeftWidth = borderleftright * border;
                    margins.cxRightWidth = borderleftright * border;
                    margins.cyBottomHeight = border;
                    margins.cyTopHeight = border;
                    // Reads the current style, sets WS_BORDER and writes the style back. The split
                    // by pointer size is needed because IntPtr.ToInt32 throws OverflowException
                    // when a 64-bit value does not fit in an int.
                    IntPtr val = NativeMethods.GetWindowLong(handleRef, NativeMethods.GWL_STYLE);

                    if (IntPtr.Size == 4)
                    {
                        val = new IntPtr(val.ToInt32() | WS_BORDER);
                    }
                    else
                    {
                        val = new IntPtr(val.ToInt64() | WS_BORDER);
                    }
                    NativeMethods.SetWindowLong(handleRef, NativeMethods.GWL_STYLE, val);

                    // Don't set DPI every time due to overhead.
                    if (App.DPISet == false)
                    {
                        // Just needs to be set once.
                        this.SetDPI(DPI);
                    }
                }
                else
                {
                    // Add window border.
                    IntPtr val = NativeMethods.GetWindowLong(handleRef, NativeMethods.GWL_STYLE);

                    // Uses the same pointer-size split as the glass branch, here clearing
                    // WS_BORDER with the complement mask.
                    if (IntPtr.Size == 4)
                    {
                        val = new IntPtr(val.ToInt32() & ~WS_BORDER);
                    }
                    else
                    {
                        val = new IntPtr(val.ToInt64() & ~WS_BORDER);
                    }

                    NativeMethods.SetWindowLong(handleRef, NativeMethods.GWL_STYLE, val);

                    this.WindowBorder.Margin = new Thickness(0);
                    // One device pixel expressed in WPF units: at a scale factor of 1.25 this is
                    // 0.8, so the classic border stays a single physical pixel wide.
                    this.BorderThickness = new Thickness((1.0 / DPI));
                }

                // The split bars depend on the bar widths just laid out, so they are recomputed
                // after every display update; both methods return early until the window is
                // loaded.
                this.AdjustPeakSplit();
                this.AdjustOffPeakSplit();

                if (activatewindow == true)
                {
                    this.Show();
                    this.Activate();
                }
            }
        }

        /// <summary>
        /// Hooks WndProc once the HWND exists, which is the earliest point an HwndSource is
        /// available; Window_Closing removes the same hook.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;

            if (source != null)
            {
                source.AddHook(new HwndSourceHook(WndProc));
            }
        }

        /// <summary>
        /// Runs for every window message. Theme, colour, size and setting messages are acted on
        /// only while the window is loaded and visible. WM_SHOWFIRSTINSTANCE is checked outside
        /// that test, so it also reaches a hidden window. IntPtr.Zero is returned in every case,
        /// and it matters only where handled is set.
        /// </summary>
        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Custom processing for window messages.

            if (this.IsLoaded == true && this.Visibility == Visibility.Visible)
            {
                switch (msg)
                {
                    // A hit test outside the client area is marked handled with result zero, which
                    // reports HTNOWHERE, so the frame and border do not act as move or resize
                    // targets.
                    case NativeMethods.WM_NCHITTEST:
                        if (NativeMethods.IsOverClientArea(hWnd, wParam, lParam) == false)
                        {
                            handled = true;
                        }
                        break;
                    case WM_SETCURSOR:
                        // Take focus when a mouse button goes down outside the client area.
                        if (NativeMethods.IsOverClientArea(hWnd, wParam, lParam) == false)
                        {
                            // For WM_SETCURSOR, the high word of lParam carries the mouse message
                            // that triggered it: an lParam whose high word is 0x0201 shifts down
                            // to WM_LBUTTONDOWN.
                            int mouseMessage = lParam.ToInt32() >> 16;

                            if (mouseMessage == WM_LBUTTONDOWN || mouseMessage == WM_RBUTTONDOWN ||
                                mouseMessage == WM_MBUTTONDOWN || mouseMessage == WM_XBUTTONDOWN)
                            {
                                // Handling the button-down here and focusing the window means a
                                // press on the non-client area still gives the window focus.
                                handled = true;
                                this.Focus();
                            }
                        }
                        break;
                    case NativeMethods.WM_SIZE:
                        // AppColour causes grid margin issues during resize.
                        this.UpdateWindowDisplayIfOpen(false);
                        // The margin is reset to 5 after the display refresh; ShowHideTargets and
                        // ShowLogo apply the same value.
                        this.RootGrid.Margin = new Thickness(5);
                        break;
                    case NativeMethods.WM_SYSCOLORCHANGE:
                    case WM_THEMECHANGED:
                        // Update AppColour as user settings have changed.
                        if (App.ColourSource == Colour.ColourSource.System)
                        {
                            // Override theme colour with system colour.
                            App.AppColour = App.SystemColour;
                        }

                        // AppColour causes grid margin issues during resize.
                        this.RootGrid.Margin = new Thickness(5);

                        // Update window chrome style based on user theme settings.
                        NativeChromeBase.UpdateTheme();

                        // Update display accordingly.
                        this.UpdateWindowDisplayIfOpen(false);
                        break;
                    case WM_DWMCOMPOSITIONCHANGED:
                        // Update display accordingly.
                        this.UpdateWindowDisplayIfOpen(false);

                        // Update window chrome style based on user theme settings.
                        NativeChromeBase.UpdateTheme();
                        break;
                    case NativeMethods.WM_DWMCOLORIZATIONCOLORCHANGED:
                        // Update AppColour as user settings have changed.
                        if (App.ColourSource == Colour.ColourSource.System)
                        {
                            // Override theme colour with system colour.
                            App.AppColour = App.SystemColour;
                        }
                        break;
                    case NativeMethods.WM_SETTINGCHANGE:
                        // Check if system colour section has changed.
                        try
                        {
                            // For WM_SETTINGCHANGE, lParam may point to the name of the changed
                            // setting; a zero pointer gives null, which matches neither name. Any
                            // marshalling exception is swallowed, and the message then passes on
                            // unhandled.
                            String SettingName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(lParam);
                            if (SettingName == "ImmersiveColorSet" || SettingName == "WindowsThemeElement")
                            {
                                // Update AppColour if Start Screen colour has changed.
                                // Can't wait for app event as it can be delayed to long if the window is closed.
                                if (App.ColourSource == Colour.ColourSource.StartScreen)
                                {
                                    App.AppColour = App.StartScreenColour;
                                }

                                // Update display accordingly.
                                this.UpdateWindowDisplayIfOpen(false);
                            }
                        }
                        catch
                        {
                        }
                        break;
                }
            }

            // Pins the window, which positions, shows and activates it through
            // UpdateWindowDisplay(true); setting handled stops further processing of this custom
            // message.
            if (msg == NativeMethods.WM_SHOWFIRSTINSTANCE)
            {
                handled = true;
                this.SetPin(true, false);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Subscribes once to SystemEvents.UserPreferenceChanged. It is called on every
        /// UpdateWindowDisplay, so the null checks keep repeated displays from adding duplicate
        /// subscriptions. HideWindow and Window_Closing undo it through ReleaseHandlers, so the
        /// subscription exists only while the window is being displayed.
        /// </summary>
        private void SetHandlers()
        {
            if (this.userPreferenceChanged == null && this.PreferenceEventHandler == null)
            {
                this.userPreferenceChanged = new UserPreferenceChanged(DesktopPreferenceChangedHandler);
                this.PreferenceEventHandler = new UserPreferenceChangedEventHandler(this.userPreferenceChanged.Invoke);
                SystemEvents.UserPreferenceChanged += this.PreferenceEventHandler;
            }
        }

        /// <summary>
        /// Unsubscribes using the stored wrapper and clears both fields so the next SetHandlers can
        /// subscribe again; the OR condition means a half-set state is still cleared. If the
        /// unsubscribe throws, the exception is swallowed and both fields keep their values.
        /// </summary>
        private void ReleaseHandlers()
        {
            if (this.userPreferenceChanged != null || this.PreferenceEventHandler != null)
            {
                try
                {
                    SystemEvents.UserPreferenceChanged -= this.PreferenceEventHandler;
                    this.userPreferenceChanged = null;
                    this.PreferenceEventHandler = null;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Only Desktop-category changes trigger a refresh, and only if the window is visible.
        /// </summary>
        private void DesktopPreferenceChangedHandler(Object sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category == UserPreferenceCategory.Desktop)
            {
                this.UpdateWindowDisplayIfOpen(false);
            }
        }

        /// <summary>
        /// Handles both single and double clicks on the tray icon. Trace: with the window open and
        /// unpinned, pressing the icon deactivates the window, and HideWindow records the cursor
        /// point and hides it; the click that follows at the same point only clears the flag, so
        /// the icon toggles the window closed rather than reopening it. Any other left click runs
        /// UpdateWindowDisplay(true), and other buttons just clear the flag.
        /// </summary>
        private void NotifyIconClick(Object sender, System.Windows.Forms.MouseEventArgs args)
        {
            // Making an unloaded window visible starts its load. UpdateWindowDisplay does nothing
            // until IsLoaded is true, and Window_Loaded runs its own display pass.
            if (args.Button == System.Windows.Forms.MouseButtons.Left && this.IsLoaded == false)
            {
                // Un-hidden window.
                this.Visibility = System.Windows.Visibility.Visible;
            }

            if (args.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (this.MouseClickToHideNotifyIcon == true &&
                    WindowPositioning.GetCursorPosition().X == this.MouseClickToHideNotifyIconPoint.X &&
                        WindowPositioning.GetCursorPosition().Y == this.MouseClickToHideNotifyIconPoint.Y)
                {
                    // Don't need to do anything.
                    this.MouseClickToHideNotifyIcon = false;
                }
                else
                {
                    this.UpdateWindowDisplay(true);
                }
            }
            else
            {
                this.MouseClickToHideNotifyIcon = false;
            }
        }

        /// <summary>
        /// Used by the Open menu item; unlike UpdateWindowDisplay, it does not reposition the
        /// window.
        /// </summary>
        private void OpenWindow()
        {
            this.Visibility = Visibility.Visible;
            this.Activate();
        }

        /// <summary>
        /// Classic border styles for when desktop composition is off; the inactive variant is
        /// applied on deactivation.
        /// </summary>
        private void SetNonGlassBorder(bool windowactivated)
        {
            // Set non-glass screen border style based on window activation
            if (windowactivated == true)
            {
                this.Style = this.FindResource("ClassicBorderStyle") as Style;
            }
            else
            {
                this.Style = this.FindResource("ClassicBorderStyleInactive") as Style;
            }
        }

        /// <summary>
        /// Deactivation is what hides an unpinned window, so clicking anywhere else closes it.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            this.HideWindowIfNotPinned();

            if (Compatibility.IsDWMEnabled == false)
            {
                // Non-glass border.
                this.SetNonGlassBorder(false);
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            if (Compatibility.IsDWMEnabled == false)
            {
                // Non-glass border.
                this.SetNonGlassBorder(true);
            }
        }

        /// <summary>
        /// Runs once the window is loaded. It lays out the panels only if data already exists, then
        /// positions and styles the window without activating it. On first run the welcome dialog
        /// is followed by OpenSettings, which pins and shows the window.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Re-apply the current colour.
            App.AppColour = App.AppColour;

            if (App.UsageData.HasData == true)
            {
                this.AdjustLayout();
            }

            this.UpdateWindowDisplay(false);

            if (App.FirstRun)
            {
                Dialogs.WelcomeDialog();
                this.OpenSettings();
            }
        }

        private void HideWindowIfNotPinned()
        {
            if (this.Pinned == false)
            {
                this.HideWindow(true);
            }
        }

        /// <summary>
        /// Hides the window and drops the system-event subscription. When checkCursor is true and
        /// the cursor is over the tray icon in an active notification area, it records the cursor
        /// point so that NotifyIconClick ignores the click that caused the hide. The method does
        /// nothing while the app is shutting down.
        /// </summary>
        private void HideWindow(bool checkCursor)
        {
            if (App.ShuttingDown == true)
                return;
            if (checkCursor == true && WindowPositioning.IsCursorOverNotifyIcon(this.NotifyIcon) == true &&
                    WindowPositioning.IsNotificationAreaActive == true)
            {
                // This hides the window when the cursor is directly over the NotifyIcon but the hidden window would appear again.
                this.MouseClickToHideNotifyIcon = true;
                this.MouseClickToHideNotifyIconPoint = WindowPositioning.GetCursorPosition();
            }
            else
            {
                this.MouseClickToHideNotifyIcon = false;
            }

            this.ReleaseHandlers();
            this.Visibility = System.Windows.Visibility.Hidden;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Hides and then disposes the tray icon so it leaves the notification area when the
            // window closes.
            if (this.NotifyIcon != null)
            {
                this.NotifyIcon.Visible = false;
                this.NotifyIcon.Dispose();
            }

            if (this.IsLoaded)
            {
                HwndSource source = PresentationSource.FromVisual(this) as HwndSource;

                if (source != null)
                {
                    // A new delegate still removes the hook added in OnSourceInitialized, because
                    // delegates for the same method and target compare equal.
                    source.RemoveHook(new HwndSourceHook(WndProc));
                }
            }

            this.ReleaseHandlers();
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            this.PromptExit();
        }

        private void ExitMenuEventHandler(Object sender, EventArgs e)
        {
            this.Exit();
        }

        /// <summary>
        /// The tray Exit item comes straight here with no exit dialog, unlike the exit button,
        /// which goes through PromptExit.
        /// </summary>
        private void Exit()
        {
            App.Shutdown(false);
        }

        /// <summary>
        /// Pins without toggling; PinUpButton_Click does the same.
        /// </summary>
        private void PinButton_Click(object sender, RoutedEventArgs e)
        {
            this.SetPin(true, false);
        }

        private void OpenMenuEventHandler(Object sender, EventArgs e)
        {
            this.OpenWindow();
        }

        private void PinMenuEventHandler(Object sender, EventArgs e)
        {
            this.ReversePinMenu();
        }

        /// <summary>
        /// Puts the string form of the usage data on the clipboard; its format is whatever
        /// UsageData.ToString produces.
        /// </summary>
        private void CopyDataToClipboard()
        {
            System.Windows.Clipboard.SetText
                    (App.UsageData.ToString());
        }

        private void OpenLogFileMenuEventHandler(Object sender, EventArgs e)
        {
            Logging.OpenCurrentLog();
        }

        private void OpenLogDirectoryMenuEventHandler(Object sender, EventArgs e)
        {
            Logging.OpenLogsDirectory();
        }

        private void OpenDebugDirectoryMenuEventHandler(Object sender, EventArgs e)
        {
            App.OpenDebugDirectory();
        }

        /// <summary>
        /// Shows and pins the usage window so that losing activation to the settings window does
        /// not hide it. A closed WPF window cannot be shown again, so a settings window that is no
        /// longer loaded is replaced with a new one.
        /// </summary>
        private void OpenSettings()
        {
            // Show window.
            this.Show();
            this.SetPin(true, false);

            if (App.SettingsWindow == null || App.SettingsWindow.IsLoaded == false)
            {
                // Open a new window.
                App.SettingsWindow = new SettingsView();
            }

            App.SettingsWindow.Show();
            App.SettingsWindow.Activate();
        }

        private void AboutMenuEventHandler(Object sender, EventArgs e)
        {
            App.OpenAboutWindow();
        }

        /// <summary>
        /// Toggles the pin without ever hiding the window, whereas ReversePinMenu hides the window
        /// when it unpins.
        /// </summary>
        private void ReversePin()
        {
            this.SetPin(!this.Pinned, false);
        }

        private void ReversePinMenu()
        {
            this.SetPin(!this.Pinned, true);
        }

        /// <summary>
        /// The single place that changes Pinned, keeping the pin-up and pin-down buttons and the
        /// tray menu check mark in step. Pinning also shows and activates the window. Unpinning
        /// hides it only when hidewindow is true; otherwise the window stays open until it next
        /// loses activation.
        /// </summary>
        private void SetPin(bool pinned, bool hidewindow)
        {
            this.Pinned = pinned;

            if (pinned == true)
            {
                this.PinUpButton.Visibility = Visibility.Hidden;
                this.PinDownButton.Visibility = Visibility.Visible;
                this.mnuPin.Checked = true;
                this.UpdateWindowDisplay(true);
            }
            else
            {
                this.PinDownButton.Visibility = Visibility.Hidden;
                this.PinUpButton.Visibility = Visibility.Visible;
                this.mnuPin.Checked = false;

                if (hidewindow == true)
                {
                    this.HideWindow(false);
                }
            }
        }

        /// <summary>
        /// Builds the tray icon and its context menu and wires both click events to
        /// NotifyIconClick. It must run before SetNotifyIconMenu and SetPin, which dereference the
        /// menu items it creates; the constructor calls it before either.
        /// </summary>
        private void CreateNotifyIcon()
        {
            this.notifyicon = new System.Windows.Forms.NotifyIcon();

            // Set icon.
            Stream iconStream = Application.GetResourceStream
                                (new Uri("pack://application:,,,/Keiki;component/Images/NotifyIcon.ico")).Stream;
            // Loads the icon from the packed resource stream at the system small-icon size, then
            // closes the stream once the Icon has been built.
            notifyicon.Icon = new System.Drawing.Icon(iconStream, System.Windows.Forms.SystemInformation.SmallIconSize);
            iconStream.Close();

            System.Windows.Forms.MenuItem mnuOpen =
                new System.Windows.Forms.MenuItem(Keiki.Properties.Resources.MenuOpen, new System.EventHandler(OpenMenuEventHandler));

            this.mnuPin =
                new System.Windows.Forms.MenuItem(Keiki.Properties.Resources.MenuPinOpen, new System.EventHandler(PinMenuEventHandler));

            System.Windows.Forms.MenuItem mnuCopy =
                new System.Windows.Forms.MenuItem(Keiki.Properties.Resources.MenuCopyData,
                        new System.EventHandler(delegate (Object s, EventArgs e) { this.CopyDataToClipboard(); }));

            this.mnuLogFile = new System.Windows.Forms.MenuItem(Keiki.Properties.Resources.MenuOpenLogFile, new System.EventHandler(OpenLogFileMenuEventHandler));
            this.mnuLogDirectory = new System.Windows.Forms.MenuItem(Keiki.Properties.Resources.MenuOpenLogDirectory, new System.EventHandler(OpenLogDirectoryMenuEventHandler));
            this.mnuDebugDirectory = new System.Windows.Forms.MenuItem(Keiki.Properties.Resources.MenuOpenDebugDirectory, new System.EventHandler(OpenDebugDirectoryMenuEventHandler));

            System.Windows.Forms.MenuItem mnuSettings =
                new System.Windows.Forms.MenuItem(Keiki.Properties.Resources.MenuSettings,
                        new System.EventHandler(delegate (Object s, EventArgs e) { this.OpenSettings(); }));

            System.Windows.Forms.MenuItem mnuAbout =
                new System.Windows.Forms.MenuItem(Keiki.Properties.Resources.MenuAbout, new System.EventHandler(AboutMenuEventHandler));

            System.Windows.Forms.MenuItem mnuExit =
                new System.Windows.Forms.MenuItem(Keiki.Properties.Resources.MenuExit, new System.EventHandler(ExitMenuEventHandler));

            // The log and debug separators are kept as fields so they can be hidden along with
            // their items; the other separators are created inline and always shown.
            this.mnuLogSeparator = new System.Windows.Forms.MenuItem("-");
            this.mnuDebugSeparator = new System.Windows.Forms.MenuItem("-");

            // Menu order: Open, Pin, separator, Copy, separator, the log items and their
            // separator, the debug item and its separator, Settings, About, separator, Exit.
            System.Windows.Forms.MenuItem[] menuItems =
                    new System.Windows.Forms.MenuItem[] { mnuOpen, mnuPin, new System.Windows.Forms.MenuItem("-"), mnuCopy, new System.Windows.Forms.MenuItem("-"),
                        this.mnuLogFile, this.mnuLogDirectory, this.mnuLogSeparator, this.mnuDebugDirectory, this.mnuDebugSeparator, mnuSettings, mnuAbout, new System.Windows.Forms.MenuItem("-"), mnuExit };

            System.Windows.Forms.ContextMenu cm = new System.Windows.Forms.ContextMenu(menuItems);
            this.notifyicon.ContextMenu = cm;
            this.notifyicon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.NotifyIconClick);
            this.notifyicon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.NotifyIconClick);
            this.notifyicon.Visible = true;
            // From here on, NotifyIcon and notifyicon refer to the same icon, which
            // SetNotifyIconText writes to.
            this.NotifyIcon = notifyicon;
            this.SetNotifyIconText();
        }

        /// <summary>
        /// Builds the tray tooltip. With data, it lists the peak and off-peak percentages, or a
        /// single usage percentage, then the time elapsed, each scaled by 100 and rounded to two
        /// decimals, so PeakDataPercentage 0.45678 becomes 45.68. The plan name goes first when
        /// present. Without data, the tooltip is just the program name.
        /// </summary>
        private void SetNotifyIconText()
        {
            if (App.UsageData.HasData == true)
            {
                var extended = new StringBuilder();

                if (App.UsageData.HasOffPeakData == true)
                {
                    extended.AppendFormat(Keiki.Properties.Resources.NotifyIconToolTipPeak + "\n", Math.Round(100 * App.UsageData.PeakDataPercentage, 2));
                    extended.AppendFormat(Keiki.Properties.Resources.NotifyIconToolTipOffPeak + "\n", Math.Round(100 * App.UsageData.OffPeakDataPercentage, 2));
                }
                else
                {
                    extended.AppendFormat(Keiki.Properties.Resources.NotifyIconToolTipUsage + "\n", Math.Round(100 * App.UsageData.PeakDataPercentage, 2));
                }

                extended.AppendFormat(Keiki.Properties.Resources.NotifyIconToolTipElapsed, Math.Round(100 * App.UsageData.TimeElapsed, 2));

                String text = (String.IsNullOrWhiteSpace(App.UsageData.PlanName) == false ? App.UsageData.PlanName.Replace("&", "&&&") + "\n" : String.Empty) + extended;
                // If the combined text reaches 128 characters, the plan name is dropped: a
                // 40-character name, a newline and 100 characters of figures make 141, so only the
                // figures are passed on.
                UsageView.SetExtendedNotifyIconText
                    (notifyicon, (text.Length < 128 ? text : extended.ToString()));
            }
            else
            {
                this.notifyicon.Text = Keiki.Properties.Resources.ProgramName;
            }
        }

        /// <summary>
        /// Writes the private text field of NotifyIcon by reflection, bypassing the length check in
        /// the public Text setter. If the icon has already been added to the notification area, it
        /// then invokes the private UpdateIcon so the shell picks up the new tooltip. The text is
        /// first cut to 127 characters.
        /// </summary>
        private static void SetExtendedNotifyIconText
                        (System.Windows.Forms.NotifyIcon ni, String text)
        {
            // Using reflection to set Notify Icon Tooltip to greater than 64 characters.
            // http://stackoverflow.com/questions/579665/how-can-i-show-a-systray-tooltip-longer-than-63-chars
            if (text.Length >= 128)
                text = text.Substring(0, 127);
            Type t = typeof(System.Windows.Forms.NotifyIcon);
            System.Reflection.BindingFlags hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            t.GetField("text", hidden).SetValue(ni, text);
            if ((bool)t.GetField("added", hidden).GetValue(ni))
                t.GetMethod("UpdateIcon", hidden).Invoke(ni, new object[] { true });
        }

        /// <summary>
        /// Records in App.DPISet that this step has run, so UpdateWindowDisplay does not call it
        /// again.
        /// </summary>
        private void SetDPI(double DPI)
        {
            App.DPISet = true;
        }

        /// <summary>
        /// No stretching, device-pixel snapping and layout rounding keep a bitmap at its native
        /// pixel size on pixel boundaries; the scaling mode applies if WPF still has to resample
        /// it.
        /// </summary>
        private void SetImageProperties(Image image, BitmapScalingMode scalingmode)
        {
            image.SnapsToDevicePixels = true;
            image.Stretch = System.Windows.Media.Stretch.None;
            image.UseLayoutRounding = true;
            RenderOptions.SetBitmapScalingMode(image, scalingmode);
        }

        /// <summary>
        /// Picks a DPI-specific image file and decodes it at device size. The file name uses the
        /// extension size times the scale, rounded: name "x", extension 16 and scale 1.5 give
        /// Images/x-24.png, decoded at the given width and height times 1.5. Properties are set
        /// between BeginInit and EndInit, as BitmapImage requires.
        /// </summary>
        private BitmapImage SetDPI(int width, int height, int extension, String path, double DPI, BitmapScalingMode scalingmode)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri("pack://application:,,,/Images/" + path + "-" + ((int)Math.Round(extension * DPI)) + ".png", UriKind.Absolute);
            bitmap.DecodePixelWidth = (int)Math.Round(width * DPI);
            bitmap.DecodePixelHeight = (int)Math.Round(height * DPI);
            RenderOptions.SetBitmapScalingMode(bitmap, scalingmode);
            bitmap.EndInit();

            return bitmap;
        }

        /// <summary>
        /// A change in the bar value both resizes the split bar and moves the gradient end point.
        /// </summary>
        private void PeakDataBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.AdjustPeakSplit();
            this.AdjustPeakColour();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            this.UpdateUsage();
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            this.AbortUpdateUsage();
        }

        /// <summary>
        /// The split width is recomputed on hover in case ActualWidth has changed since the last
        /// pass.
        /// </summary>
        private void Peak_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.AdjustPeakSplit();
            this.PeakFade(true);
        }

        private void Peak_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.PeakFade(false);
        }

        private void OffPeak_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.AdjustOffPeakSplit();
            this.OffPeakFade(true);
        }

        private void OffPeak_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OffPeakFade(false);
        }

        private void PeakTarget_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.PeakTargetFade(true);
        }

        private void PeakTarget_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.PeakTargetFade(false);
        }

        private void OffPeakTarget_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OffPeakTargetFade(true);
        }

        private void OffPeakTarget_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OffPeakTargetFade(false);
        }

        private void DateLabel_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.DateLabelFade(true);
        }

        private void DateLabel_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.DateLabelFade(false);
        }

        private void UpdateLabel_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.UpdateLabelFade(true);
        }

        private void UpdateLabel_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.UpdateLabelFade(false);
        }

        private void DateBar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.DateFade(true);
        }

        private void DateBar_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.DateFade(false);
        }

        private void PeakDownload_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.PeakSplitDownloadFade(true);
        }

        private void PeakDownload_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.PeakSplitDownloadFade(false);
        }

        private void PeakUpload_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.PeakSplitUploadFade(true);
        }

        private void PeakUpload_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.PeakSplitUploadFade(false);
        }

        /// <summary>
        /// Hovering an overlay highlights both its split segment and the whole peak bar; leaving
        /// undoes both.
        /// </summary>
        private void PeakDataDownloadOverlay_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.PeakSplitDownloadFade(true);
            this.PeakFade(true);
        }

        private void PeakDataDownloadOverlay_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.PeakSplitDownloadFade(false);
            this.PeakFade(false);
        }

        private void PeakDataUploadOverlay_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.PeakSplitUploadFade(true);
            this.PeakFade(true);
        }

        private void PeakDataUploadOverlay_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.PeakSplitUploadFade(false);
            this.PeakFade(false);
        }

        private void OffPeakDownload_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OffPeakSplitDownloadFade(true);
        }

        private void OffPeakDownload_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OffPeakSplitDownloadFade(false);
        }

        private void OffPeakUpload_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OffPeakSplitUploadFade(true);
        }

        private void OffPeakUpload_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OffPeakSplitUploadFade(false);
        }

        private void OffPeakDataDownloadOverlay_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OffPeakSplitDownloadFade(true);
            this.OffPeakFade(true);
        }

        private void OffPeakDataDownloadOverlay_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OffPeakSplitDownloadFade(false);
            this.OffPeakFade(false);
        }

        private void OffPeakDataUploadOverlay_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OffPeakSplitUploadFade(true);
            this.OffPeakFade(true);
        }

        private void OffPeakDataUploadOverlay_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.OffPeakSplitUploadFade(false);
            this.OffPeakFade(false);
        }

        /// <summary>
        /// Sizes the download/upload split bar to the filled part of the peak bar and sets the star
        /// widths of its two halves. It runs only once the window is loaded, because ActualWidth is
        /// zero before layout.
        /// </summary>
        private void AdjustPeakSplit()
        {
            // Adjust the download - upload split bar based on bar values.
            if (this.IsLoaded)
            {
                if (App.UsageData.HasPeakDownloadUploadData)
                {
                    this.PeakDataSplitBar.Visibility = Visibility.Visible;

                    // Bounds checking.
                    double val = this.PeakDataBar.Value;

                    // The bar value is treated as a fraction and clamped to 0..1 so the split
                    // never exceeds the bar: ActualWidth 200 and Value 0.35 give 70, and Value 1.3
                    // gives 200.
                    if (val < 0)
                    {
                        val = 0;
                    }
                    else if (val > 1)
                    {
                        val = 1;
                    }

                    // Calculate Width.
                    this.PeakDataSplitBar.Width = PeakDataBar.ActualWidth * val;

                    // Star widths turn the proportions into a ratio: download 0.75 and upload 0.25
                    // become 75* and 25*, a 3:1 split. A negative proportion leaves that column's
                    // previous width in place.
                    if (App.UsageData.PeakDownloadProportion >= 0)
                    {
                        // Set proportion to display (download and upload are different amounts).
                        this.PeakDataDownloadBar.Width = new GridLength(App.UsageData.PeakDownloadProportion * 100, GridUnitType.Star);
                    }

                    if (App.UsageData.PeakUploadProportion >= 0)
                    {
                        // Set proportion to display (download and upload are different amounts).
                        this.PeakDataUploadBar.Width = new GridLength(App.UsageData.PeakUploadProportion * 100, GridUnitType.Star);
                    }
                }
                else
                {
                    this.PeakDataSplitBar.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Off-peak counterpart of AdjustPeakSplit, applying the same clamping and star-width rules
        /// to the off-peak bars.
        /// </summary>
        private void AdjustOffPeakSplit()
        {
            // Adjust the download - upload split bar based on bar values.
            if (this.IsLoaded)
            {
                if (App.UsageData.HasOffPeakDownloadUploadData)
                {
                    this.OffPeakDataSplitBar.Visibility = Visibility.Visible;

                    // Bounds checking.
                    double val = this.OffPeakDataBar.Value;

                    if (val < 0)
                    {
                        val = 0;
                    }
                    else if (val > 1)
                    {
                        val = 1;
                    }

                    // Calculate Width.
                    this.OffPeakDataSplitBar.Width = OffPeakDataBar.ActualWidth * val;

                    if (App.UsageData.OffPeakDownloadProportion >= 0)
                    {
                        // Set proportion to display (download and upload are different amounts).
                        this.OffPeakDataDownloadBar.Width = new GridLength(App.UsageData.OffPeakDownloadProportion * 100, GridUnitType.Star);
                    }

                    if (App.UsageData.OffPeakUploadProportion >= 0)
                    {
                        // Set proportion to display (download and upload are different amounts).
                        this.OffPeakDataUploadBar.Width = new GridLength(App.UsageData.OffPeakUploadProportion * 100, GridUnitType.Star);
                    }
                }
                else
                {
                    this.OffPeakDataSplitBar.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Rebuilds the two panels only when the data's view configuration differs from the last
        /// one laid out. Both panels are cleared first because a WPF element can have only one
        /// logical parent, and a block may move between panels from one configuration to the next.
        /// Blocks not listed for a configuration stay detached and are not shown, and Undefined,
        /// having no case, leaves both panels empty.
        /// </summary>
        private void AdjustLayout()
        {
            // Set the layout according to the data.
            UsageViewConfiguration currentconfig = App.UsageData.ViewConfiguration;

            if (currentconfig != this._previousConfig)
            {
                this.LeftPanel.Children.Clear();
                this.RightPanel.Children.Clear();

                switch (currentconfig)
                {
                    case UsageViewConfiguration.NoDownloadUploadNoOffpeak:
                        this.LeftPanel.Children.Add(PeakDataBlock);
                        this.LeftPanel.Children.Add(PeakTargetBlock);
                        this.LeftPanel.Children.Add(DateBlock);
                        this.LeftPanel.Children.Add(UpdateBlock);
                        break;
                    // With a download/upload split but no off-peak data, the left panel holds
                    // usage, download and upload, and the target, date and update blocks go to the
                    // right.
                    case UsageViewConfiguration.DownloadUploadNoOffpeak:
                        this.LeftPanel.Children.Add(PeakDataBlock);
                        this.LeftPanel.Children.Add(PeakDownloadBlock);
                        this.LeftPanel.Children.Add(PeakUploadBlock);
                        this.RightPanel.Children.Add(PeakTargetBlock);
                        this.RightPanel.Children.Add(DateBlock);
                        this.RightPanel.Children.Add(UpdateBlock);
                        break;
                    case UsageViewConfiguration.NoDownloadUploadOffpeak:
                        this.LeftPanel.Children.Add(this.PeakDataBlock);
                        this.LeftPanel.Children.Add(this.PeakTargetBlock);
                        this.LeftPanel.Children.Add(this.DateBlock);
                        this.RightPanel.Children.Add(this.OffPeakDataBlock);
                        this.RightPanel.Children.Add(this.OffPeakTargetBlock);
                        this.RightPanel.Children.Add(this.UpdateBlock);
                        break;
                    // Here peak and off-peak usage stack on the left, and the peak split sits on
                    // the right above the off-peak target.
                    case UsageViewConfiguration.PeakDownloadUpload:
                        this.LeftPanel.Children.Add(this.PeakDataBlock);
                        this.LeftPanel.Children.Add(this.OffPeakDataBlock);
                        this.LeftPanel.Children.Add(this.PeakTargetBlock);
                        this.LeftPanel.Children.Add(this.DateBlock);
                        this.RightPanel.Children.Add(this.PeakDownloadBlock);
                        this.RightPanel.Children.Add(this.PeakUploadBlock);
                        this.RightPanel.Children.Add(this.OffPeakTargetBlock);
                        this.RightPanel.Children.Add(this.UpdateBlock);
                        break;
                    case UsageViewConfiguration.OffPeakDownloadUpload:
                        this.LeftPanel.Children.Add(this.PeakDataBlock);
                        this.LeftPanel.Children.Add(this.OffPeakDataBlock);
                        this.LeftPanel.Children.Add(this.PeakTargetBlock);
                        this.LeftPanel.Children.Add(this.DateBlock);
                        this.RightPanel.Children.Add(this.OffPeakDownloadBlock);
                        this.RightPanel.Children.Add(this.OffPeakUploadBlock);
                        this.RightPanel.Children.Add(this.OffPeakTargetBlock);
                        this.RightPanel.Children.Add(this.UpdateBlock);
                        break;
                    case UsageViewConfiguration.DownloadUpload:
                        this.LeftPanel.Children.Add(this.PeakDataBlock);
                        this.LeftPanel.Children.Add(this.PeakDownloadBlock);
                        this.LeftPanel.Children.Add(this.PeakUploadBlock);
                        this.LeftPanel.Children.Add(this.PeakTargetBlock);
                        this.LeftPanel.Children.Add(this.DateBlock);
                        this.RightPanel.Children.Add(this.OffPeakDataBlock);
                        this.RightPanel.Children.Add(this.OffPeakDownloadBlock);
                        this.RightPanel.Children.Add(this.OffPeakUploadBlock);
                        this.RightPanel.Children.Add(this.OffPeakTargetBlock);
                        this.RightPanel.Children.Add(this.UpdateBlock);
                        break;
                }

                this._previousConfig = currentconfig;
            }
        }

        /// <summary>
        /// When first is true, opacity and visibility are applied at once with no animation, as the
        /// constructor does; otherwise the generic fade storyboards run on both target labels.
        /// </summary>
        public void ShowHideTargets(bool show, bool first)
        {
            if (first == true)
            {
                // Apply changes at launch, no animation.
                if (show == true)
                {
                    this.PeakTargetLabel.Opacity = 1;
                    this.PeakTargetLabel.Visibility = System.Windows.Visibility.Visible;
                    this.OffPeakTargetLabel.Opacity = 1;
                    this.OffPeakTargetLabel.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.PeakTargetLabel.Opacity = 0;
                    this.PeakTargetLabel.Visibility = System.Windows.Visibility.Collapsed;
                    this.OffPeakTargetLabel.Opacity = 0;
                    this.OffPeakTargetLabel.Visibility = System.Windows.Visibility.Collapsed;
                }

                return;
            }

            // Permanent band around window.
            this.RootGrid.Margin = new Thickness(5);

            // Do animation.
            if (show == true)
            {
                this.PeakTargetLabel.BeginStoryboard((Storyboard)this.FindResource("FadeInGeneric"));
                this.OffPeakTargetLabel.BeginStoryboard((Storyboard)this.FindResource("FadeInGeneric"));
            }
            else
            {
                this.PeakTargetLabel.BeginStoryboard((Storyboard)this.FindResource("FadeOutGeneric"));
                this.OffPeakTargetLabel.BeginStoryboard((Storyboard)this.FindResource("FadeOutGeneric"));
            }
        }

        /// <summary>
        /// Shows the logo with the countdown beside it, or hides both and shows the right-hand
        /// countdown instead, so the two countdown displays always take opposite states.
        /// BeginCountdown fades in whichever one matches App.ShowLogo.
        /// </summary>
        public void ShowLogo(bool show, bool first)
        {
            if (first == true)
            {
                // Apply changes at launch, no animation.
                if (show == true)
                {
                    LogoGrid.Opacity = 1;
                    LogoGrid.Visibility = System.Windows.Visibility.Visible;
                    UpdateCountdownDisplay.Opacity = 1;
                    UpdateCountdownDisplay.Visibility = System.Windows.Visibility.Visible;
                    UpdateCountdownDisplayRight.Opacity = 0;
                    UpdateCountdownDisplayRight.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    LogoGrid.Opacity = 0;
                    LogoGrid.Visibility = System.Windows.Visibility.Collapsed;
                    UpdateCountdownDisplay.Opacity = 0;
                    UpdateCountdownDisplay.Visibility = System.Windows.Visibility.Collapsed;
                    UpdateCountdownDisplayRight.Opacity = 1;
                    UpdateCountdownDisplayRight.Visibility = System.Windows.Visibility.Visible;
                }

                return;
            }

            // Permanent band around window.
            this.RootGrid.Margin = new Thickness(5);

            // Do animation.
            if (show == true)
            {
                LogoGrid.BeginStoryboard((Storyboard)this.FindResource("FadeInGeneric"));
                UpdateCountdownDisplay.BeginStoryboard((Storyboard)this.FindResource("FadeInGeneric"));
                UpdateCountdownDisplayRight.BeginStoryboard((Storyboard)this.FindResource("FadeOutGeneric"));
            }
            else
            {
                LogoGrid.BeginStoryboard((Storyboard)this.FindResource("FadeOutGeneric"));
                UpdateCountdownDisplay.BeginStoryboard((Storyboard)this.FindResource("FadeOutGeneric"));
                UpdateCountdownDisplayRight.BeginStoryboard((Storyboard)this.FindResource("FadeInGeneric"));
            }
        }

        /// <summary>
        /// Can be re-run at any time after CreateNotifyIcon to match the menu to the current
        /// logging and debug settings.
        /// </summary>
        public void SetNotifyIconMenu()
        {
            this.mnuLogFile.Visible = App.EnableLogging;
            this.mnuLogDirectory.Visible = App.EnableLogging;
            this.mnuLogSeparator.Visible = App.EnableLogging;
            this.mnuDebugDirectory.Visible = App.DebugMode;
            this.mnuDebugSeparator.Visible = App.DebugMode;
        }

        /// <summary>
        /// Each fade helper pairs a bar-shadow or overlay storyboard with a label storyboard; the
        /// target fades reuse the data bar's shadow, and all three date fades share DateDataBar.
        /// </summary>
        private void PeakFade(bool fadein)
        {
            this.FadeShadow(fadein, this.PeakDataBar);
            this.FadeText(fadein, this.PeakDataLabel);
        }

        private void OffPeakFade(bool fadein)
        {
            this.FadeShadow(fadein, this.OffPeakDataBar);
            this.FadeText(fadein, this.OffPeakDataLabel);
        }

        private void PeakTargetFade(bool fadein)
        {
            this.FadeShadow(fadein, this.PeakDataBar);
            this.FadeText(fadein, this.PeakTargetLabel);
        }

        private void OffPeakTargetFade(bool fadein)
        {
            this.FadeShadow(fadein, this.OffPeakDataBar);
            this.FadeText(fadein, this.OffPeakTargetLabel);
        }

        /// <summary>
        /// Hovering the date bar highlights both the date and update labels, while the label-only
        /// handlers fade just one.
        /// </summary>
        private void DateFade(bool fadein)
        {
            this.FadeShadow(fadein, this.DateDataBar);
            this.FadeText(fadein, this.DateLabel);
            this.FadeText(fadein, this.UpdateLabel);
        }

        private void DateLabelFade(bool fadein)
        {
            this.FadeShadow(fadein, this.DateDataBar);
            this.FadeText(fadein, this.DateLabel);
        }

        private void UpdateLabelFade(bool fadein)
        {
            this.FadeShadow(fadein, this.DateDataBar);
            this.FadeText(fadein, this.UpdateLabel);
        }

        private void PeakSplitDownloadFade(bool fadein)
        {
            this.FadeOverlay(fadein, this.PeakDataDownloadOverlay);
            this.FadeText(fadein, this.PeakDownloadLabel);
        }

        private void PeakSplitUploadFade(bool fadein)
        {
            this.FadeOverlay(fadein, this.PeakDataUploadOverlay);
            this.FadeText(fadein, this.PeakUploadLabel);
        }

        private void OffPeakSplitDownloadFade(bool fadein)
        {
            this.FadeOverlay(fadein, this.OffPeakDataDownloadOverlay);
            this.FadeText(fadein, this.OffPeakDownloadLabel);
        }

        private void OffPeakSplitUploadFade(bool fadein)
        {
            this.FadeOverlay(fadein, this.OffPeakDataUploadOverlay);
            this.FadeText(fadein, this.OffPeakUploadLabel);
        }

        /// <summary>
        /// Storyboards are looked up by key on every call, and FindResource throws if a key is
        /// missing from the resources.
        /// </summary>
        private void FadeShadow(bool fadein, ProgressBar bar)
        {
            if (fadein == true)
            {
                bar.BeginStoryboard((Storyboard)this.FindResource("ShadowFadeIn"));
            }
            else
            {
                bar.BeginStoryboard((Storyboard)this.FindResource("ShadowFadeOut"));
            }
        }

        private void FadeText(bool fadein, TextBlock text)
        {
            if (fadein == true)
            {
                text.BeginStoryboard((Storyboard)this.FindResource("TextFadeIn"));
            }
            else
            {
                text.BeginStoryboard((Storyboard)this.FindResource("TextFadeOut"));
            }
        }

        private void FadeOverlay(bool fadein, ProgressBar overlay)
        {
            if (fadein == true)
            {
                overlay.BeginStoryboard((Storyboard)this.FindResource("SplitOverlayFadeIn"));
            }
            else
            {
                overlay.BeginStoryboard((Storyboard)this.FindResource("SplitOverlayFadeOut"));
            }
        }

        private void OffPeakDataBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.AdjustOffPeakSplit();
            this.AdjustOffPeakColour();
        }

        /// <summary>
        /// Moves the gradient end point to x = 2 - Value, which gives 1 for a full bar, 1.5 at half
        /// and 2 when empty. Unlike the split bars, the value is not clamped here, so 1.2 gives
        /// 0.8.
        /// </summary>
        private void AdjustPeakColour()
        {
            // Adjust the end point of the gradient.
            this.PeakDataBarColour.EndPoint = new Point(2 - this.PeakDataBar.Value, 0.5);
        }

        private void AdjustOffPeakColour()
        {
            // Adjust the end point of the gradient.
            this.OffPeakDataBarColour.EndPoint = new Point(2 - this.OffPeakDataBar.Value, 0.5);
        }

        /// <summary>
        /// Runs the update check on a pool thread, then shows or hides the update button on the UI
        /// thread. It must be called on the UI thread, because FromCurrentSynchronizationContext
        /// captures that thread's context. The continuation runs after the check ends, even if the
        /// check throws, so it sees the last value written to App.UpdateAvailable.
        /// </summary>
        private void CheckForApplicationUpdate()
        {
            Task checkTask = Task.Factory.StartNew(() =>
            {
                App.UpdateAvailable = Update.IsUpdateAvailable();
            });

            checkTask.ContinueWith(t =>
            {
                if (App.UpdateAvailable == true)
                {
                    this.ShowUpdatesAvailableButton();
                }
                else
                {
                    this.HideUpdatesAvailableButton();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Fades in the in-window button and shows a tray balloon; clicking the balloon opens the
        /// same update prompt as the button.
        /// </summary>
        private void ShowUpdatesAvailableButton()
        {
            // Show update button.
            this.AppUpdateButton.BeginStoryboard((Storyboard)this.FindResource("FadeInGeneric"));

            notifyicon.BalloonTipClicked += delegate (Object s, EventArgs e)
            {
                this.PromptApplicationUpdate();
            };

            notifyicon.ShowBalloonTip(0, Keiki.Properties.Resources.ApplicationUpdateBalloonTipTitle,
                Keiki.Properties.Resources.ApplicationUpdateBalloonTipText, System.Windows.Forms.ToolTipIcon.Info);
        }

        private void HideUpdatesAvailableButton()
        {
            // Hide update button.
            this.AppUpdateButton.BeginStoryboard((Storyboard)this.FindResource("FadeOutGeneric"));
        }
        /// <summary>
        /// Starts a usage query unless one is already running. It swaps Refresh for Stop, lights
        /// the logo and sets the busy cursor, then calls Connection.UpdateUsage on a pool thread
        /// with a fresh cancellation source. The continuation returns to the UI thread, and only a
        /// true result writes the log and calls FinishUpdate; on a false result or a cancelled task
        /// it does nothing more. It must be called on the UI thread for the continuation's
        /// scheduler.
        /// </summary>
        public void UpdateUsage()
        {
            if (!App.UpdateInProgress)
            {
                // Run on different thread.
                bool result = false;
                this.EndCountdown();
                this.RefreshButton.Visibility = System.Windows.Visibility.Hidden;
                this.StopButton.Visibility = System.Windows.Visibility.Visible;
                this.LogoGlowColour.BeginStoryboard((Storyboard)this.FindResource("LogoGlowOn"));
                App.UpdateInProgress = true;
                this.Cursor = System.Windows.Input.Cursors.AppStarting;
                this.UpdateCancellationTokenSource = new CancellationTokenSource();

                // result is assigned inside the task and read by the continuation, which runs only
                // after the task ends; if the token is already cancelled, the delegate never runs
                // and result stays false.
                Task.Factory.StartNew<bool>(() => result = Connection.UpdateUsage(
                            this.UpdateCancellationTokenSource), this.UpdateCancellationTokenSource.Token)
                        .ContinueWith(antecedent =>
                {
                    if (result == true)
                    {
                        // Write the log.
                        Logging.WriteLogThreaded();

                        this.FinishUpdate();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Follows the same UI sequence as UpdateUsage, but calls Connection.FakeUpdate with the
        /// requested outcome, uses no cancellation source and always reaches FinishUpdate.
        /// </summary>
        private void UpdateUsageFake(bool success)
        {
            if (!App.UpdateInProgress)
            {
                this.EndCountdown();
                this.RefreshButton.Visibility = System.Windows.Visibility.Hidden;
                this.StopButton.Visibility = System.Windows.Visibility.Visible;
                this.LogoGlowColour.BeginStoryboard((Storyboard)this.FindResource("LogoGlowOn"));
                App.UpdateInProgress = true;
                this.Cursor = System.Windows.Input.Cursors.AppStarting;

                Task.Factory.StartNew(() => Connection.FakeUpdate(success)).ContinueWith(t => FinishUpdate(), TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        /// <summary>
        /// Returns the UI to idle and restarts the countdown; it is called from the update
        /// continuation and from AbortUpdateUsage. App.QuerySuccess decides between re-laying out
        /// the panels and fading in the logo and bars, or showing the disabled logo and fading the
        /// bars out.
        /// </summary>
        private void FinishUpdate()
        {
            // Update notify icon.
            App.UpdateInProgress = false;
            this.SetNotifyIconText();
            this.LogoGlowColour.BeginStoryboard((Storyboard)this.FindResource("LogoGlowOff"));
            this.Cursor = System.Windows.Input.Cursors.Arrow;

            // Swap the stop and refresh buttons.
            this.StopButton.Visibility = System.Windows.Visibility.Hidden;
            this.RefreshButton.Visibility = System.Windows.Visibility.Visible;

            if (App.QuerySuccess == true)
            {
                // Update data bar values.
                this.AdjustLayout();
                this.LogoColour.BeginStoryboard((Storyboard)this.FindResource("FadeInGeneric"));
                this.LogoFrame.BeginStoryboard((Storyboard)this.FindResource("FadeInGeneric"));
                this.LogoDisabled.BeginStoryboard((Storyboard)this.FindResource("FadeOutGeneric"));
                this.PeakDataBarBorder.BeginStoryboard((Storyboard)this.FindResource("FadeInPartialGeneric"));
                this.PeakDataSplitBar.BeginStoryboard((Storyboard)this.FindResource("FadeInPartialGeneric"));
                this.OffPeakDataBarBorder.BeginStoryboard((Storyboard)this.FindResource("FadeInPartialGeneric"));
                this.OffPeakDataSplitBar.BeginStoryboard((Storyboard)this.FindResource("FadeInPartialGeneric"));
                this.DateDataBarBorder.BeginStoryboard((Storyboard)this.FindResource("FadeInPartialGeneric"));
            }
            else
            {
                // Remove data bar values.
                this.LogoColour.BeginStoryboard((Storyboard)this.FindResource("FadeOutGeneric"));
                this.LogoFrame.BeginStoryboard((Storyboard)this.FindResource("FadeOutGeneric"));
                this.LogoDisabled.BeginStoryboard((Storyboard)this.FindResource("FadeInGeneric"));
                this.PeakDataBarBorder.BeginStoryboard((Storyboard)this.FindResource("FadeOutPartialGeneric"));
                this.PeakDataSplitBar.BeginStoryboard((Storyboard)this.FindResource("FadeOutPartialGeneric"));
                this.OffPeakDataBarBorder.BeginStoryboard((Storyboard)this.FindResource("FadeOutPartialGeneric"));
                this.OffPeakDataSplitBar.BeginStoryboard((Storyboard)this.FindResource("FadeOutPartialGeneric"));
                this.DateDataBarBorder.BeginStoryboard((Storyboard)this.FindResource("FadeOutPartialGeneric"));
            }

            // Restart countdown with new values.
            this.BeginCountdown();
        }

        /// <summary>
        /// Cancels the running query's token, marks the update failed and counts an error, so the
        /// BeginCountdown call inside FinishUpdate picks the shorter retry interval; the first
        /// abort gives ErrorUpdateInterval × 1 seconds.
        /// </summary>
        private void AbortUpdateUsage()
        {
            this.UpdateCancellationTokenSource.Cancel();
            App.UpdateInProgress = false;
            App.QuerySuccess = false;
            App.UpdateErrorCount++;
            this.FinishUpdate();
        }

        private void PinUpButton_Click(object sender, RoutedEventArgs e)
        {
            this.SetPin(true, false);
        }

        /// <summary>
        /// Unpinning from the button does not hide the window; it stays open until it next loses
        /// activation.
        /// </summary>
        private void PinDownButton_Click(object sender, RoutedEventArgs e)
        {
            this.SetPin(false, false);
        }

        private void UpdateCountdown(object source, EventArgs e)
        {
            this.UpdateCountdown();
        }

        /// <summary>
        /// Each one-second tick decrements the shared countdown. At zero or below an update starts;
        /// otherwise both countdown texts show the remaining seconds. While an update runs,
        /// UpdateUsage returns at once because App.UpdateInProgress is set.
        /// </summary>
        private void UpdateCountdown()
        {
            App.UpdateCountdown--;
            if (App.UpdateCountdown <= 0)
            {
                this.EndCountdown();
                this.UpdateUsage();
            }
            else
            {
                this.UpdateCountdownDisplay.Text = App.UpdateCountdown.ToString();
                this.UpdateCountdownDisplayRight.Text = App.UpdateCountdown.ToString();
            }
        }

        /// <summary>
        /// Sets the countdown in seconds. While UpdateErrorCount is 1 to 5, the wait is
        /// ErrorUpdateInterval times the error count, for example 30 × 2 = 60. With no errors, or 6
        /// or more, it is UpdateInterval minutes × 60, so 15 gives 900.
        /// </summary>
        private void BeginCountdown()
        {
            if (App.UpdateErrorCount > 0 && App.UpdateErrorCount < 6)
            {
                // Update at a faster interval.
                App.UpdateCountdown = App.ErrorUpdateInterval * App.UpdateErrorCount;
            }
            else
            {
                App.UpdateCountdown = App.UpdateInterval * 60;
            }

            this.UpdateCountdownDisplay.Text = App.UpdateCountdown.ToString();
            if (App.ShowLogo == true)
            {
                UpdateCountdownDisplay.BeginStoryboard((Storyboard)this.FindResource("SecondsFadeIn"));
            }

            this.UpdateCountdownDisplayRight.Text = App.UpdateCountdown.ToString();
            if (App.ShowLogo == false)
            {
                UpdateCountdownDisplayRight.BeginStoryboard((Storyboard)this.FindResource("SecondsFadeIn"));
            }

            this.UpdateCountdownTimer.Start();
        }

        /// <summary>
        /// Fades out both countdown displays while an update runs; BeginCountdown fades the
        /// matching one back in.
        /// </summary>
        private void EndCountdown()
        {
            this.UpdateCountdownDisplay.BeginStoryboard((Storyboard)this.FindResource("SecondsFadeOut"));
            this.UpdateCountdownDisplayRight.BeginStoryboard((Storyboard)this.FindResource("SecondsFadeOut"));
        }

        /// <summary>
        /// Exit shuts the app down and Hide unpins and hides the window; any other answer counts as
        /// a cancel and redisplays the window in place.
        /// </summary>
        private void PromptExit()
        {
            var dialog = Dialogs.ExitDialog();

            if (dialog == Dialogs.ExitDialogOptions.Exit)
            {
                this.Exit();
            }
            else if (dialog == Dialogs.ExitDialogOptions.Hide)
            {
                this.SetPin(false, true);
            }
            else
            {
                // They cancelled the exit.
                this.UpdateWindowDisplay(true);
            }
        }

        private void PromptApplicationUpdate()
        {
            Dialogs.PromptApplicationUpdate();
        }

        /// <summary>
        /// Adds 1000 to both totals directly, with no query; FakeUpdateFail_Click subtracts the
        /// same amount, so one press of each restores the totals.
        /// </summary>
        private void FakeUpdateSuccess_Click(object sender, RoutedEventArgs e)
        {
            App.UsageData.PeakData += 1000;
            App.UsageData.OffPeakData += 1000;
        }

        private void FakeUpdateFail_Click(object sender, RoutedEventArgs e)
        {
            App.UsageData.PeakData -= 1000;
            App.UsageData.OffPeakData -= 1000;
        }

        private void AppUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            this.PromptApplicationUpdate();
        }

        /// <summary>
        /// sender is cast with as and handed to FadeText, which needs a TextBlock; both countdown
        /// displays share these two handlers.
        /// </summary>
        private void UpdateCountdownDisplay_MouseEnter(object sender, MouseEventArgs e)
        {
            this.FadeText(true, sender as TextBlock);
        }

        private void UpdateCountdownDisplay_MouseLeave(object sender, MouseEventArgs e)
        {
            this.FadeText(false, sender as TextBlock);
        }
    }
}
