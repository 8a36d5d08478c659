/*
 * Reads and writes the application's settings as an XML file and keeps its run-at-startup entry in
 * the current user's Windows Run registry key in step with App.RunAtStartup. LoadSettings first
 * reads the startup state from the registry, then parses each XML element into the static App
 * properties, substituting an App default for any missing or invalid value. If loading fails for
 * any reason, defaults are applied and written back, so a damaged file gets replaced. SaveSettings
 * makes sure the needed directories exist and updates the registry entry before serialising the
 * current App values to the same element and attribute names the loader reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Windows;
using System.Xml.Linq;

using Microsoft.Win32;

namespace Keiki {
    /// <summary>
    /// Represents the application settings.
    /// </summary>

    class Settings {

        /// <summary>
        /// Loads application settings from the settings file.
        /// </summary>
        /// <returns>True if settings were loaded otherwise false.</returns>

        public static bool LoadSettings() {
            // Runs outside the try, so a registry failure here propagates to the caller instead of
            // triggering the default-settings fallback.
            GetStartupState();

            try {
                var xSettings = XDocument.Load(App.SettingsFile);

                // Each field falls back to a default string when its element or attribute is
                // absent, so later parsing only has to handle malformed text.
                var settings =
                    from s
                    in xSettings.Descendants("settings")
                    select new {
                        provider = (string)s.Element("provider") ?? new Guid("4ba81c72-ea54-4ace-ae13-24e7ef00e66e").ToString(),
                        username = (string)s.Element("username") ?? App.DefaultUsername,
                        password = (string)s.Element("password") ?? string.Empty,
                        updatefrequency = (string)s.Element("updateinterval") ?? App.DefaultUpdateInterval.ToString(),
                        logdirectory = (string)s.Element("logdirectory") ?? App.DefaultLogDirectory,
                        enablelogging = s.Element("logdirectory") == null ? App.DefaultEnableLogging.ToString()
                                                                          : (string)s.Element("logdirectory").Attribute("enablelogging") ?? App.DefaultEnableLogging.ToString(),
                        colour = (string)s.Element("colour") ?? App.DefaultColour.ToString("x"),
                        coloursource = s.Element("colour") == null ? App.DefaultColourSource.ToString()
                                                                   : (string)s.Element("colour").Attribute("source") ?? App.DefaultColourSource.ToString(),
                        checkforupdates = (string)s.Element("checkforupdates") ?? App.DefaultCheckForUpdates.ToString(),
                        showtargets = (string)s.Element("showtargets") ?? App.DefaultShowTargets.ToString(),
                        showlogo = (string)s.Element("showlogo") ?? App.DefaultShowLogo.ToString(),
                        language = (string)s.Element("language") ?? "Default"
                    };

                // Throws when the document has no settings element; the catch below then rewrites
                // the file with defaults.
                var setting = settings.First();

                Guid UsageRetrieverID;

                App.UsageRetrieverID = Guid.TryParse(setting.provider, out UsageRetrieverID) ? UsageRetrieverID : new Guid("4ba81c72-ea54-4ace-ae13-24e7ef00e66e");

                App.Username = setting.username;
                // Invalid Base64 throws a FormatException and sends the whole load to the defaults
                // path; an empty string gives an empty array.
                App.Password = Convert.FromBase64String(setting.password);

                int UpdateInterval;

                // The value must both parse and lie within the minimum and maximum bounds; for
                // example "abc", or a number above App.MaximumUpdateInterval, gives
                // App.DefaultUpdateInterval.
                App.UpdateInterval = int.TryParse(setting.updatefrequency, out UpdateInterval) && UpdateInterval >= App.MinimumUpdateInterval && UpdateInterval <= App.MaximumUpdateInterval ?
                                         UpdateInterval : App.DefaultUpdateInterval;

                string directory = setting.logdirectory;

                // A missing log directory is created immediately; if creation throws, the default
                // directory is used in its place.
                if (!Directory.Exists(directory)) {
                    try {
                        Directory.CreateDirectory(directory);
                        App.LogDirectory = directory;
                    } catch {
                        App.LogDirectory = App.DefaultLogDirectory;
                    }
                } else {
                    App.LogDirectory = directory;
                }

                bool blResult;

                App.EnableLogging = bool.TryParse(setting.enablelogging, out blResult) ? blResult : App.DefaultEnableLogging;

                // Any text other than the three names listed here, including an unexpected default
                // string, maps to the System colour source.
                switch (setting.coloursource) {
                    case "Custom":
                        App.ColourSource = Colour.ColourSource.Custom;
                        break;
                    case "Default":
                        App.ColourSource = Colour.ColourSource.Default;
                        break;
                    case "StartScreen":
                        App.ColourSource = Colour.ColourSource.StartScreen;
                        break;
                    default:
                        App.ColourSource = Colour.ColourSource.System;
                        break;
                }

                uint intResult;

                // Parsed as invariant hexadecimal without a prefix, so "000000FF" gives 255; both
                // the lowercase default text and the uppercase eight-digit text written by
                // SaveSettings are accepted.
                App.AppColour = uint.TryParse(setting.colour, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out intResult) ? intResult : App.DefaultColour;
                
                App.CheckForUpdates = bool.TryParse(setting.checkforupdates, out blResult) ? blResult : App.DefaultCheckForUpdates;

                App.ShowTargets = bool.TryParse(setting.showtargets, out blResult) ? blResult : App.DefaultShowTargets;

                App.ShowLogo = bool.TryParse(setting.showlogo, out blResult) ? blResult : App.DefaultShowLogo;

                // Language 0 means "Default"; a found language is stored as its index plus one, so
                // index 2 gives 3 and an unknown name gives 0. SaveSettings reverses this mapping.
                App.CurrentLanguage = App.GetLanguageIndex(setting.language) != -1 ? App.GetLanguageIndex(setting.language) + 1 : 0;

                return true;
            } catch {
                // Any failure above overwrites the settings file with defaults; exceptions thrown
                // while saving are not caught here and reach the caller.
                LoadAndSaveDefaultSettings();
            }

            return false;
        }

        /// <summary>
        /// Loads and saves default application settings.
        /// </summary>

        public static void LoadAndSaveDefaultSettings() {
            LoadDefaultSettings();
            // Persists the defaults at once, so the next start finds a readable file.
            SaveSettings();
        }

        /// <summary>
        /// Loads default application settings.
        /// </summary>

        public static void LoadDefaultSettings() {
            App.Username = App.DefaultUsername;
            // Stored in the same byte form that LoadSettings rebuilds from Base64 and SaveSettings
            // writes back out.
            App.Password = Encryption.EncryptString(App.DefaultPassword);
            App.UpdateInterval = App.DefaultUpdateInterval;
            App.LogDirectory = App.DefaultLogDirectory;
            App.EnableLogging = App.DefaultEnableLogging;
            App.AppColour = App.DefaultColour;
            App.ColourSource = App.DefaultColourSource;
            App.CheckForUpdates = App.DefaultCheckForUpdates;
            App.ShowTargets = App.DefaultShowTargets;
            App.ShowLogo = App.DefaultShowLogo;
            App.CurrentLanguage = App.DefaultLanguage;
        }

        /// <summary>
        /// Saves application settings to the settings file.
        /// </summary>

        public static void SaveSettings() {
            // Must come before Save, which would fail if the settings directory did not exist.
            CreateDirectories();
            // Applies App.RunAtStartup to the registry on every save, so the registry and the file
            // change together.
            SetRunAtStartup(App.RunAtStartup);

            // Uses the local date and time in the current culture's short formats; the loader
            // ignores it.
            string settingsComment = "Settings for Keiki Usage Meter (written on " + System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToShortTimeString() + ")";

            var provider = new XElement("provider", App.UsageRetrieverID);
            var username = new XElement("username", App.Username);
            var password = new XElement("password", Convert.ToBase64String(App.Password));
            var updateinterval = new XElement("updateinterval", App.UpdateInterval);
            // The logging flag is stored as an attribute of logdirectory, which is where
            // LoadSettings looks for it.
            var logdirectory = new XElement("logdirectory", new XAttribute("enablelogging", App.EnableLogging), App.LogDirectory);
            // Writes eight uppercase hex digits, which the HexNumber parse in LoadSettings reads
            // back.
            var colour = new XElement("colour", new XAttribute("source", App.ColourSource.ToString()), App.AppColour.ToString("X8"));
            var checkforupdates = new XElement("checkforupdates", App.CheckForUpdates);
            var showtargets = new XElement("showtargets", App.ShowTargets);
            var showlogo = new XElement("showlogo", App.ShowLogo);
            // Inverts the plus-one language encoding, writing "Default" for 0 and the language
            // name otherwise.
            var language = new XElement("language", App.CurrentLanguage == 0 ? "Default" : App.Languages[App.CurrentLanguage - 1].Name);

            var usageMeterSettings = new XElement("settings", provider, username, password, updateinterval, logdirectory, colour, checkforupdates, showtargets, showlogo, language);

            var xSettings = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XComment(settingsComment), usageMeterSettings);
            xSettings.Save(App.SettingsFile);
        }

        /// <summary>
        /// Creates the directories needed for Keiki.
        /// </summary>

        public static void CreateDirectories() {
            string dataDirectory = App.SettingsDirectory;

            if (!Directory.Exists(dataDirectory)) {
                Directory.CreateDirectory(dataDirectory);

                // Re-checks after creating the directory and reports a failure as an IOException
                // naming the path.
                if (!Directory.Exists(dataDirectory)) {
                    throw new IOException("Failed to create data directory: " + dataDirectory);
                }
            }

            // The log directory is only needed, and therefore only created, when logging or debug
            // mode is on.
            if (App.EnableLogging || App.DebugMode) {
                string errorLogDirectory = App.LogDirectory;

                if (!Directory.Exists(errorLogDirectory)) {
                    Directory.CreateDirectory(errorLogDirectory);

                    if (!Directory.Exists(errorLogDirectory)) {
                        throw new IOException("Failed to create log directory: " + errorLogDirectory);
                    }
                }
            }
        }

        /// <summary>
        /// Gets whether Keiki is setup to run at startup. 
        /// </summary>

        public static void GetStartupState() {
            string startupLocation;
            // CreateSubKey opens the Run key for writing and creates it if it is absent; GetValue
            // returns null when the value does not exist.
            using (RegistryKey keyStartup = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                startupLocation = (string)keyStartup.GetValue(App.RegistryValueName);
            // Counts as enabled only when the stored path exactly matches App.AppLocation, so an
            // entry pointing at another location reads as false.
            App.RunAtStartup = startupLocation != null && startupLocation == App.AppLocation;
        }

        /// <summary>
        /// Sets if Keiki is setup to run at startup.
        /// </summary>
        /// <param name="RunAtStartup">Whether Keiki should be added or removed from startup.</param>

        public static void SetRunAtStartup(bool RunAtStartup) {
            using (RegistryKey keyStartup = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                if (RunAtStartup) {
                    keyStartup.SetValue(App.RegistryValueName, App.AppLocation);
                } else if ((string)keyStartup.GetValue(App.RegistryValueName) != null && (string)keyStartup.GetValue(App.RegistryValueName) == App.AppLocation) {
                    keyStartup.DeleteValue(App.RegistryValueName);
                }

                if (RunAtStartup && (string)keyStartup.GetValue("Keiki") != null) {
                    keyStartup.DeleteValue("Keiki");
                }
            }

            // Updated after the registry write, so if the registry work throws, App.RunAtStartup
            // keeps its old value.
            App.RunAtStartup = RunAtStartup;
        }
    }
}
