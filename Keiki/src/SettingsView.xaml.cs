/*
 * Backs the settings window: it copies the current App settings into its own properties and
 * controls, tracks whether any differ to enable Apply, and writes them back to App on OK or Apply.
 * LoadSettings fills the controls on Loaded and again after each Apply, and SaveSettings writes
 * App fields, refreshes usage and the tray window, then persists settings. The colour choice is
 * previewed live by writing App.AppColour while editing, and OriginalColour is what Cancel and
 * closing put back. The three converters at the end serve the window's bindings: one inverts a
 * boolean, one labels the update slider in minutes, one copies a brush.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Keiki.Properties;

namespace Keiki
{
    public partial class SettingsView : NativeChromeWindow
    {
        public SettingsView()
        {
            this.InitializeComponent();

            // The Start screen colour option is offered only on Windows 8, so on other versions
            // that radio button never shows.
            if (Compatibility.CurrentWindowsVersion != Compatibility.WindowsVersion.Windows8)
                this.UseStartScreenColourRadioButton.Visibility = Visibility.Collapsed;
        }

        public string Username
        {
            get
            {
                return _username;
            }
            // Any change passes true when the value differs from App's, forcing Apply on;
            // otherwise false lets HasChanged decide from the other fields.
            set
            {
                if (_username != value)
                {
                    _username = value;
                    if (_username != App.Username)
                        this.SetApplyButton(true);
                    else
                        this.SetApplyButton(false);
                }
            }
        }
        private string _username;

        public string Password { get; set; }
        public bool RunAtStartup { get; set; }
        public double UpdateInterval { get; set; }
        public bool EnableLogging { get; set; }
        public string LogDirectory
        {
            get
            {
                return _logdirectory;
            }
            // Same pattern as Username: differing from App.LogDirectory forces Apply on, matching
            // it defers to HasChanged.
            set
            {
                if (_logdirectory != value)
                {
                    _logdirectory = value;
                    if (_logdirectory != App.LogDirectory)
                        this.SetApplyButton(true);
                    else
                        this.SetApplyButton(false);
                }
            }
        }
        private string _logdirectory;
        public bool ShowTargets { get; set; }
        public bool ShowLogo { get; set; }

        /// <summary>
        /// Build date is shown as a short date in the current culture, e.g. "1.2.3 (05/06/2013)"
        /// for a US locale.
        /// </summary>
        public string Version
        {
            get
            {
                return App.Version + " (" + App.BuildDateLocal.ToShortDateString() + ")";
            }
        }

        public string LatestVersion
        {
            get
            {
                // NewBuildDate is converted to local time here, while the current build date is
                // already held as local.
                return App.NewVersion + " (" + App.NewBuildDate.ToLocalTime().ToShortDateString() + ")";
            }
        }

        public string PlanName
        {
            get
            {
                return App.UsageData.PlanName;
            }
        }

        public bool CheckForUpdates { get; set; }
        /// <summary>
        /// Colour in effect when the window loaded or last saved; Cancel and closing restore
        /// App.AppColour to it.
        /// </summary>
        public uint OriginalColour { get; set; }
        public uint NewColour
        {
            get
            {
                return _newcolour;
            }
            // Unlike the other tracked setters this compares with OriginalColour, not an App
            // field, because App.AppColour changes live during editing.
            set
            {
                if (_newcolour != value)
                {
                    _newcolour = value;
                    if (_newcolour != this.OriginalColour)
                        this.SetApplyButton(true);
                    else
                        this.SetApplyButton(false);
                }
            }
        }
        private uint _newcolour;
        public Colour.ColourSource ColourSource { get; set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadSettings();
        }

        private void LoadSettings()
        {
            // A SortedList keyed by retriever name lists plugins alphabetically; two retrievers
            // with the same name would make Add throw.
            SortedList<string, UsageRetriever> sorted = new SortedList<string, UsageRetriever>(App.UsageRetrievers.Count);
            foreach (UsageRetriever retriever in App.UsageRetrievers.Values)
                sorted.Add(retriever.Name, retriever);

            this.ISPComboBox.Items.Clear();
            int index = -1;
            int i = 0;
            foreach (KeyValuePair<string, UsageRetriever> retriever in sorted)
            {
                // The GUID is kept in Tag so later code can map the selection back to a retriever
                // without relying on position.
                this.ISPComboBox.Items.Add(new ComboBoxItem() { Content = retriever.Key, Tag = retriever.Value.GUID });
                if (retriever.Value.GUID == App.UsageRetrieverID)
                    index = i;
                ++i;
            }
            // If the current retriever's GUID matches no entry nothing is selected and the details
            // button stays off until a selection is made.
            if (index == -1)
                this.ISPDetailsButton.IsEnabled = false;

            this.ISPComboBox.SelectedIndex = index;

            this.Username = App.Username;
            this.UpdateInterval = App.UpdateInterval;
            this.EnableLogging = App.EnableLogging;
            this.LogDirectory = App.LogDirectory;
            this.RunAtStartup = App.RunAtStartup;
            this.ShowTargets = App.ShowTargets;
            this.ShowLogo = App.ShowLogo;

            this.OriginalColour = App.AppColour;
            this.NewColour = this.OriginalColour;
            // X8 pads to eight hex digits, so 0xFF1BA1E2 shows as "#FF1BA1E2" and a small value
            // like 0xABC as "#00000ABC".
            this.CustomColourTextBox.Text = "#" + this.OriginalColour.ToString("X8");
            this.ColourSource = App.ColourSource;
            switch (this.ColourSource)
            {
                case Colour.ColourSource.System:
                    this.UseSystemColourRadioButton.IsChecked = true;
                    break;
                case Colour.ColourSource.StartScreen:
                    this.UseStartScreenColourRadioButton.IsChecked = true;
                    break;
                case Colour.ColourSource.Default:
                    this.UseDefaultColourRadioButton.IsChecked = true;
                    break;
                case Colour.ColourSource.Custom:
                    this.UseCustomColourRadioButton.IsChecked = true;
                    break;
            }

            this.CheckForUpdates = App.CheckForUpdates;

            // Item 0 is a "default" entry and Languages[j] sits at index j+1; the combo index
            // itself is stored as App.CurrentLanguage, so with three languages valid values run 0
            // to 3.
            this.LanguageComboBox.Items.Clear();
            this.LanguageComboBox.Items.Add(string.Format(Properties.Resources.SettingsWindowLanguageDefault, App.Languages[App.DefaultLanguage].NativeName));
            for (int j = 0; j < App.Languages.Length; ++j)
                this.LanguageComboBox.Items.Add(new ComboBoxItem() { Content = App.Languages[j].NativeName });
            this.LanguageComboBox.SelectedIndex = App.CurrentLanguage;

            if (App.UpdateAvailable)
            {
                this.LatestVersionLabel.Visibility = Visibility.Visible;
                this.LatestVersionTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                this.LatestVersionLabel.Visibility = Visibility.Collapsed;
                this.LatestVersionTextBlock.Visibility = Visibility.Collapsed;
            }

            // Binding to itself lets the XAML read and write the properties above.
            this.DataContext = this;
            // This last step sets Apply's state after everything above: it starts enabled only
            // when the active retriever is still untrusted, so an untrusted plugin can be
            // unblocked by pressing Apply without other edits.
            this.ApplyButton.IsEnabled = App.UsageRetriever != null && !App.UsageRetriever.IsTrusted;
        }

        private void ChangeLogsDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is given the current text as its starting folder, and whatever it returns
            // replaces the text.
            string oldFolder = this.LogsDirectoryTextBox.Text;

            // Disabling the window while the folder dialog is open keeps the settings from being
            // edited behind it.
            this.IsEnabled = false;
            string folder = Dialogs.ChangeLogsDirectoryDialog(oldFolder);
            this.IsEnabled = true;

            this.LogsDirectoryTextBox.Text = folder;
        }

        private void OpenLogDirectoryButton_Click(object sender, RoutedEventArgs e)
        {
            Logging.OpenLogsDirectory();
        }

        private void OpenLogFileButton_Click(object sender, RoutedEventArgs e)
        {
            Logging.OpenCurrentLog();
        }

        /// <summary>
        /// Apply is updated only once the window is loaded; passing true forces it on, passing
        /// false enables it only if HasChanged finds any difference.
        /// </summary>
        private void SetApplyButton(bool enabled)
        {
            if (this.IsLoaded)
                this.ApplyButton.IsEnabled = enabled || HasChanged();
        }

        private bool HasChanged()
        {
            // A retriever counts as changed when another GUID is chosen, or when the active
            // retriever is untrusted, so Apply stays available to trigger the unblock prompt.
            ComboBoxItem item = this.ISPComboBox.SelectedValue as ComboBoxItem;
            if ((item != null && (Guid)item.Tag != App.UsageRetrieverID) ||
                (item != null && App.UsageRetriever != null && !App.UsageRetriever.IsTrusted))
            {
                return true;
            }
            // Any text in the password box counts as a change, since the stored password is
            // encrypted and never compared.
            if (this.PasswordTextBox.Password != string.Empty)
                return true;
            if (this.RunAtStartup != App.RunAtStartup)
                return true;
            // The slider value is rounded before comparing, so 14.6 counts as 15 minutes and
            // equals a stored 15.
            if (((int)Math.Round(this.UpdateInterval, 0)) != App.UpdateInterval)
                return true;
            if (this.EnableLogging != App.EnableLogging)
                return true;
            if (this.LogDirectory != App.LogDirectory)
                return true;
            if (this.ShowTargets != App.ShowTargets)
                return true;
            if (this.ShowLogo != App.ShowLogo)
                return true;
            if (this.LanguageComboBox.SelectedIndex != App.CurrentLanguage)
                return true;
            if (this.Username != App.Username)
                return true;
            if (this.ColourSource != App.ColourSource)
                return true;
            if (this.NewColour != this.OriginalColour)
                return true;
            if (this.CheckForUpdates != App.CheckForUpdates)
                return true;

            return false;
        }

        private bool HasLanguageChanged()
        {
            if (this.LanguageComboBox.SelectedIndex != App.CurrentLanguage)
                return true;

            return false;
        }

        /// <summary>
        /// Parses the custom text box and writes the result to App.AppColour at once, giving a live
        /// preview that Cancel can undo.
        /// </summary>
        private void ChangeColour()
        {
            if (this.IsLoaded)
            {
                this.NewColour = GetColour(this.CustomColourTextBox.Text);
                App.AppColour = this.NewColour;
            }
        }

        /// <summary>
        /// Rewrites the text box in canonical "#AARRGGBB" form from NewColour; called on focus loss
        /// so typing is not reformatted mid-edit.
        /// </summary>
        private void FormatColour()
        {
            if (this.IsLoaded)
                this.CustomColourTextBox.Text = "#" + this.NewColour.ToString("X8");
        }

        private uint GetColour(string colourstring)
        {
            // Every '#' is removed, not only a leading one, so "#FF#00FF00" parses the same as
            // "#FF00FF00".
            colourstring = colourstring.Replace("#", string.Empty);
            // More than eight digits would not fit a uint; such input, like "#123456789", falls
            // back to the default colour.
            if (colourstring.Length > 8)
                return App.DefaultColour;

            foreach (char c in colourstring.ToCharArray())
            {
                // Only hex digits are accepted, so "#GG0000" gives the default colour; an empty
                // string passes this loop but fails TryParse below, also giving the default.
                if (!(
                    (c >= '0' && c <= '9') ||
                    (c >= 'a' && c <= 'f') ||
                    (c >= 'A' && c <= 'F')
                    ))
                {
                    return App.DefaultColour;
                }
            }

            uint u;
            // With the invariant culture "ff00ff00" parses to 0xFF00FF00; fewer digits fill from
            // the right, so "ABC" becomes 0x00000ABC.
            if (!uint.TryParse(colourstring, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out u))
                return App.DefaultColour;

            return u;
        }

        private void CustomColourTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            FormatColour();
        }

        private void CustomColourTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ChangeColour();
        }

        private void UseSystemColourRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Checked fires when LoadSettings ticks the radio buttons, so the IsLoaded guard keeps
            // that from overwriting NewColour and App.AppColour.
            if (this.IsLoaded)
            {
                this.ColourSource = Colour.ColourSource.System;
                // Picking a preset replaces NewColour, previews it through App.AppColour and shows
                // it in the text box.
                this.NewColour = App.SystemColour;
                App.AppColour = this.NewColour;
                FormatColour();
                SetApplyButton(false);
            }
        }

        private void UseStartScreenColourRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.IsLoaded)
            {
                this.ColourSource = Colour.ColourSource.StartScreen;
                this.NewColour = App.StartScreenColour;
                App.AppColour = this.NewColour;
                FormatColour();
                SetApplyButton(false);
            }
        }

        private void UseDefaultColourRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (this.IsLoaded)
            {
                this.ColourSource = Colour.ColourSource.Default;
                this.NewColour = App.DefaultColour;
                App.AppColour = this.NewColour;
                FormatColour();
                SetApplyButton(false);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Cancel();
            this.Close();
        }

        /// <summary>
        /// Puts back the colour in effect before editing; SaveSettings first moves OriginalColour
        /// to the saved colour, so after OK or Apply this keeps the saved one.
        /// </summary>
        void Cancel()
        {
            App.AppColour = this.OriginalColour;
        }

        /// <summary>
        /// Closing by any route, including the title bar, undoes an unsaved colour preview.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Cancel();
        }

        private void SaveSettings()
        {
            bool usageretrieverchanged = false;
            ComboBoxItem item = this.ISPComboBox.SelectedValue as ComboBoxItem;
            // Same test as HasChanged: a different retriever was picked, or the active one is
            // still untrusted.
            if ((
                item != null && (Guid)item.Tag != App.UsageRetrieverID) ||
                item != null && App.UsageRetriever != null && !App.UsageRetriever.IsTrusted)
            {
                // App.UsageRetriever is read after this assignment, so the trust checks below are
                // made against the retriever now selected.
                App.UsageRetrieverID = (Guid)item.Tag;

                if (App.UsageRetriever != null && !App.UsageRetriever.IsTrusted)
                {
                    // Trust is granted only by an explicit Unblock; any other answer shows a
                    // warning and leaves the plugin untrusted, so usage is not refreshed for it
                    // here.
                    Dialogs.PluginUnblockOptions option = Dialogs.PluginUnblockDialog(this);
                    if (option == Dialogs.PluginUnblockOptions.Unblock)
                    {
                        App.UsageRetriever.IsTrusted = true;
                        usageretrieverchanged = true;
                    }
                    else
                    {
                        Dialogs.PluginUnblockWarning(this);
                    }
                }
                else if (App.UsageRetriever != null && App.UsageRetriever.IsTrusted)
                    usageretrieverchanged = true;
            }

            // Usage is refreshed after the new username and password are stored in App, so the
            // refresh signs in with them.
            bool credentialschanged = this.Username != App.Username || this.PasswordTextBox.Password != string.Empty;

            App.Username = this.Username;
            // An empty box means keep the stored password; a new one is encrypted before storing
            // and the box is cleared so HasChanged no longer sees it.
            if (this.PasswordTextBox.Password != string.Empty)
            {
                App.Password = Encryption.EncryptString(this.PasswordTextBox.Password);
                this.PasswordTextBox.Password = string.Empty;
            }
            if (usageretrieverchanged || credentialschanged)
                App.UsageWindow.UpdateUsage();
            App.RunAtStartup = this.RunAtStartup;
            // Rounded like the comparison in HasChanged, so 14.6 minutes is saved as 15.
            App.UpdateInterval = (int)Math.Round(this.UpdateInterval, 0);
            App.EnableLogging = this.EnableLogging;
            // The tray window is told only when the flag actually changes, and before
            // App.ShowTargets is overwritten so the comparison still sees the old value.
            if (App.ShowTargets != this.ShowTargets)
                App.UsageWindow.ShowHideTargets(this.ShowTargets, false);
            App.ShowTargets = this.ShowTargets;
            if (App.ShowLogo != this.ShowLogo)
                App.UsageWindow.ShowLogo(this.ShowLogo, false);
            App.ShowLogo = this.ShowLogo;
            // A path that is not an existing directory is silently not saved and the previous log
            // directory stays.
            if (Directory.Exists(this.LogDirectory))
                App.LogDirectory = this.LogDirectory;

            // The colour source is taken from the radio buttons rather than the ColourSource
            // property; if none is checked App.ColourSource keeps its value.
            if (this.UseSystemColourRadioButton.IsChecked.Value)
                App.ColourSource = Colour.ColourSource.System;
            else if (this.UseStartScreenColourRadioButton.IsChecked.Value)
                App.ColourSource = Colour.ColourSource.StartScreen;
            else if (this.UseDefaultColourRadioButton.IsChecked.Value)
                App.ColourSource = Colour.ColourSource.Default;
            else if (this.UseCustomColourRadioButton.IsChecked.Value)
                App.ColourSource = Colour.ColourSource.Custom;

            App.AppColour = this.NewColour;
            // Moving OriginalColour to the saved colour makes later Cancel or closing keep it
            // instead of reverting.
            this.OriginalColour = App.AppColour;

            App.CheckForUpdates = this.CheckForUpdates;

            bool languagechanged = false;
            if (this.LanguageComboBox.SelectedIndex != App.CurrentLanguage)
            {
                App.CurrentLanguage = this.LanguageComboBox.SelectedIndex;
                languagechanged = true;
            }

            // The tray icon menu is rebuilt after all values are written so it reflects the new
            // settings.
            App.UsageWindow.SetNotifyIconMenu();

            // Persisting happens before the restart prompt so a restart loads the new settings.
            Settings.SaveSettings();

            if (languagechanged)
            {
                // The new language applies fully only after a restart; App.Shutdown(true) is
                // called only when the user picks Restart.
                App.SetLanguage();
                Dialogs.RestartDialogOptions option = Dialogs.RestartDialog();
                if (option == Dialogs.RestartDialogOptions.Restart)
                    App.Shutdown(true);
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
            this.Close();
        }

        private void PasswordTextBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            SetApplyButton(false);
        }

        private void Checkbox_Checked(object sender, RoutedEventArgs e)
        {
            SetApplyButton(false);
        }

        private void UpdateFrequency_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SetApplyButton(false);
        }

        private void UseCustomColourRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            this.ColourSource = Colour.ColourSource.Custom;
            SetApplyButton(false);
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Reloading after saving resets the controls and the Apply button to match the newly
            // saved App values.
            SaveSettings();
            LoadSettings();
        }

        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetApplyButton(false);
        }

        private void ISPComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Once a retriever is selected the details button is usable; it is not disabled again
            // here.
            if (this.ISPComboBox.SelectedIndex != -1)
                this.ISPDetailsButton.IsEnabled = true;

            SetApplyButton(false);
        }

        private void AboutHyperlink_Click(object sender, RoutedEventArgs e)
        {
            App.OpenAboutWindow();
        }

        private void UpdateHyperlink_Click(object sender, RoutedEventArgs e)
        {
            Dialogs.PromptApplicationUpdate();
        }

        private void ISPDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            // The details window is opened modally for the selected retriever's GUID; with nothing
            // selected the click does nothing.
            ComboBoxItem item = this.ISPComboBox.SelectedValue as ComboBoxItem;
            if (item != null)
                new AboutPluginWindow((Guid)item.Tag).ShowDialog();
        }
    }

    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only boolean targets are allowed; binding this to any other property type throws.
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a boolean");

            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converters here are one-way; converting back always throws.
            throw new NotSupportedException();
        }
    }

    public class MinuteSliderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The slider value is rounded the same way SaveSettings rounds it, so the label shows
            // the minutes that will be saved, with singular wording only for exactly 1.
            int minutes = (int)Math.Round((double)value, 0);
            return string.Format(Resources.SettingsWindowUpdateFrequencyBase,
                string.Format(Resources.MinutesBase, minutes,
                    minutes == 1 ? Resources.MinutesSingular : Resources.MinutesPlural));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class SystemColoursConverter : IValueConverter
    {
        /// <summary>
        /// A shared instance so XAML can reference the converter without declaring a resource.
        /// </summary>
        public static SystemColoursConverter Instance = new SystemColoursConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The bound value is ignored; the result is a copy of the brush passed as
            // ConverterParameter.
            SolidColorBrush brush = parameter as SolidColorBrush;
            return brush.Clone();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
