/*
 * Shows the About window, which on load sets itself as its own DataContext so the XAML can bind to
 * formatted version, build-date and homepage strings, and starts the logo glow animation. The
 * hyperlink opens the homepage. Two buttons toggle App.DebugMode: only one is visible at a time,
 * and the notify icon menu of App.UsageWindow is rebuilt after each switch.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Keiki
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public string Version
        {
            get { return string.Format(Keiki.Properties.Resources.AboutWindowVersionLabel, App.Version); }
        }
        public string BuildDate
        {
            // Short date and long time are joined with a space and passed as one argument to the
            // resource's format string.
            get { return string.Format(Keiki.Properties.Resources.AboutWindowBuildDateLabel, App.BuildDateLocal.ToShortDateString() + " " + App.BuildDateLocal.ToLongTimeString()); }
        }

        public string Homepage
        {
            get { return App.ApplicationHomepage; }
        }

        public About()
        {
            InitializeComponent();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from launching the homepage is shown as a message box instead of
                // escaping the click handler.
                System.Diagnostics.Process.Start(App.ApplicationHomepage);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Set on load rather than in the constructor, so the XAML bindings resolve against
            // this window's properties.
            DataContext = this;

            // The two buttons start with opposite visibility, matching the current debug mode.
            DebugInactiveButton.Visibility = (App.DebugMode) ? Visibility.Collapsed : Visibility.Visible;
            DebugActiveButton.Visibility = (App.DebugMode) ? Visibility.Visible : Visibility.Collapsed;

            LogoGlowColour.BeginStoryboard((Storyboard)FindResource("LogoGlowPulse"));
        }

        private void DebugInactiveButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchDebugMode(true);
        }

        private void DebugActiveButton_Click(object sender, RoutedEventArgs e)
        {
            SwitchDebugMode(false);
        }

        /// <summary>
        /// Sets the global flag first, then rebuilds the tray menu, then swaps which button is
        /// visible.
        /// </summary>
        private void SwitchDebugMode(bool enable)
        {
            if (enable)
            {
                App.DebugMode = true;
                App.UsageWindow.SetNotifyIconMenu();
                DebugInactiveButton.Visibility = Visibility.Collapsed;
                DebugActiveButton.Visibility = Visibility.Visible;
            }
            else
            {
                App.DebugMode = false;
                App.UsageWindow.SetNotifyIconMenu();
                DebugActiveButton.Visibility = Visibility.Collapsed;
                DebugInactiveButton.Visibility = Visibility.Visible;
            }
        }
    }
}
