using System;
using System.Collections.Generic;
using System.Linq;
using UsageContract;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Globalization;
using System.Resources;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Keiki
{
    /// <summary>
    /// Wraps one plug-in retriever together with its assembly details, localized texts, image and
    /// trust state; the plug-in itself is only created when Retriever is first read.
    /// </summary>
    public class UsageRetriever
    {
        #region IsTrusted

        private static List<Guid> _trustedGuids;

        /// <summary>
        /// The list of GUIDs of assemblies that have been confirmed by the user to be safe
        /// </summary>
        private static List<Guid> TrustedGuids
        {
            get
            {
                // The list is read from the registry on first use only, so SaveTrustedGuids can
                // tell from a null field that nothing was loaded or changed.
                if (_trustedGuids == null)
                {
                    _trustedGuids = new List<Guid>();
                    // The list is assigned before loading because LoadTrustedGuids adds straight
                    // into the field and would fail on null.
                    LoadTrustedGuids();
                }
                return _trustedGuids;
            }
            set { _trustedGuids = value; }
        }

        private static void LoadTrustedGuids()
        {
            // CreateSubKey opens the key or creates it, so merely reading the trusted list can
            // leave an empty key behind for the current user.
            string[] trustedPlugins;
            using (var user = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(App.RegistrySettingsLocation))
            {
                // Only a multi-string value is accepted; any other value kind yields null and is
                // treated as no trusted plug-ins.
                trustedPlugins = user != null ? (user.GetValue("TrustedPlugins", null) as string[]) : null;
            }
            if (trustedPlugins != null)
            {
                foreach (var trustedPlugin in trustedPlugins)
                {
                    Guid trustedGuid;
                    // Entries that are not GUIDs are skipped and repeats are kept once, so a
                    // hand-edited value cannot break loading.
                    if (Guid.TryParse(trustedPlugin, out trustedGuid))
                        if (!_trustedGuids.Contains(trustedGuid))
                            _trustedGuids.Add(trustedGuid);
                }
            }
        }

        public static void SaveTrustedGuids()
        {
            // only save it if the TrustedGuids list has been changed (and therefore loaded from the registry)
            if (_trustedGuids == null) return;
            using (var user = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(App.RegistrySettingsLocation))
            {
                if (user != null)
                {
                    var values = new string[_trustedGuids.Count];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = _trustedGuids[i].ToString();
                    // An empty list removes the value instead of writing an empty multi-string; false
                    // keeps a missing value from throwing.
                    if (values.Length == 0) user.DeleteValue("TrustedPlugins", false);
                    else user.SetValue("TrustedPlugins", values, Microsoft.Win32.RegistryValueKind.MultiString);
                }
            }
        }

        public bool IsFirstParty { get; set; }

        /// <summary>
        /// Specifies whether plugins of this specific UsageRetriever instance
        /// are trusted, and therefore allowed to execute arbitrary code.
        /// </summary>
        public bool IsTrusted
        {
            get
            {
                // First-party plug-ins count as trusted without a registry entry, and setting this
                // to false does not change that.
                return IsFirstParty || TrustedGuids.Contains(GUID);
            }
            set
            {
                // Every change is written to the registry at once; setting the current state again
                // writes nothing.
                if (value && !TrustedGuids.Contains(GUID))
                {
                    TrustedGuids.Add(GUID);
                    SaveTrustedGuids();
                }
                else if (!value && TrustedGuids.Contains(GUID))
                {
                    TrustedGuids.Remove(GUID);
                    SaveTrustedGuids();
                }
            }
        }

        #endregion

        /// <summary>
        /// The file name of the owning assembly.
        /// </summary>
        private string _filename;
        /// <summary>
        /// The file name of the owning assembly.
        /// </summary>
        public string Filename
        {
            get
            {
                // Plug-ins built without an assembly report a localized placeholder instead of
                // null.
                return _filename ?? Properties.Resources.PluginFilenameUnknown;
            }
        }

        /// <summary>
        /// The build date of the owning assembly.
        /// </summary>
        public DateTime BuildDate { get; set; }

        /// <summary>
        /// The GUID that identifies the underlying retriever.
        /// </summary>
        public Guid GUID { get; set; }

        /// <summary>
        /// The version number of the owning assembly.
        /// </summary>
        public Version Version { get; set; }

        /// <summary>
        /// The image that represents the retriever.
        /// </summary>
        public BitmapFrame Image { get; set; }

        /// <summary>
        /// How the BitmapFrame should be scaled.
        /// </summary>
        public BitmapScalingMode ImageScalingMode { get; set; }

        /// <summary>
        /// The name of the retriever.
        /// </summary>
        private SortedList<int, string> _names;
        /// <summary>
        /// The name of the retriever.
        /// </summary>
        public string Name
        {
            get
            {
                // Throws KeyNotFoundException if the UI culture is not one of App.Languages, since
                // only those LCIDs are filled in by the constructor.
                return _names[App.CurrentUICulture.LCID];
            }
        }

        /// <summary>
        /// The description of the retriever.
        /// </summary>
        private SortedList<int, string> _descriptions;
        /// <summary>
        /// The description of the retriever.
        /// </summary>
        public string Description
        {
            get
            {
                return _descriptions[App.CurrentUICulture.LCID];
            }
        }

        /// <summary>
        /// The author's name.
        /// </summary>
        private SortedList<int, string> _authors;
        /// <summary>
        /// The author's name.
        /// </summary>
        public string Author
        {
            get
            {
                return _authors[App.CurrentUICulture.LCID];
            }
        }

        /// <summary>
        /// The author's URL.
        /// </summary>
        private SortedList<int, string> _authorurls;
        /// <summary>
        /// The author's URL.
        /// </summary>
        public string AuthorURL
        {
            get
            {
                return _authorurls[App.CurrentUICulture.LCID];
            }
        }

        private Lazy<IUsageRetriever, IDictionary<string, object>> LazyRetriever;

        /// <summary>
        /// Reading this creates the plug-in through MEF, which runs its code, so callers check
        /// IsTrusted before touching it.
        /// </summary>
        public IUsageRetriever Retriever { get { return LazyRetriever.Value; } }

        /// <summary>
        /// The four text arrays are indexed in step with languages, and index 0 is the fallback for
        /// any language a plug-in does not list.
        /// </summary>
        public UsageRetriever(string[] languages, string[] names, string[] descriptions, string[] authors, string[] authorurls,
			Lazy<IUsageRetriever, IDictionary<string, object>> retriever, Assembly assembly)
        {
			_filename = assembly != null ? assembly.ManifestModule.ScopeName : null;
            // A null assembly gives a default DateTime, a random GUID, a null version and the
            // default image below.
            BuildDate = assembly != null ? App.GetBuildDateTime(assembly).ToLocalTime() : new DateTime();
            // Throws if the assembly has no GuidAttribute, because element 0 of the attribute
            // array is read without a check.
            GUID = assembly != null
                ? new Guid(((System.Runtime.InteropServices.GuidAttribute)assembly.GetCustomAttributes(
                    typeof(System.Runtime.InteropServices.GuidAttribute), true)[0]).Value)
                : Guid.NewGuid();
			Version = assembly != null ? assembly.GetName().Version : null;
            // Both values read the same Image.tif; GetBestFrame returns null when the file is
            // missing or unreadable.
            Image = assembly != null ? (new MultiDPIImageSource(assembly.GetName().Name + ";component/Image.tif")).GetBestFrame() : null;
            ImageScalingMode = (assembly != null ? new MultiDPIImageScalingMode(assembly.GetName().Name + ";component/Image.tif").GetScalingMode() : BitmapScalingMode.Unspecified);

            if (Image == null)
            {
                // the plugin has no usable Image.tif, so fall back to the default plugin image
                Image = (new MultiDPIImageSource(@"Images/Plugin.tif")).GetBestFrame();
                // With a null assembly the scaling mode stays Unspecified even though the default
                // image is used.
                ImageScalingMode = (assembly != null ? new MultiDPIImageScalingMode(@"Images/Plugin.tif").GetScalingMode() : BitmapScalingMode.Unspecified);
            }
            
            IsFirstParty = assembly != null && assembly.GetName().GetPublicKey().SequenceEqual(_firstPartyKey);

            LazyRetriever = retriever;

            _names = new SortedList<int, string>(App.Languages.Length);
            _descriptions = new SortedList<int, string>(App.Languages.Length);
            _authors = new SortedList<int, string>(App.Languages.Length);
            _authorurls = new SortedList<int, string>(App.Languages.Length);

            // Each entry of App.Languages gets exactly one entry, so the text getters work for
            // every supported UI language.
            foreach (var language in App.Languages)
            {
                bool found = false;
                for (int i = 0; i < languages.Length; i++)
                {
                    var culture = languages[i];
                    // Names that are not specific cultures are skipped, because new CultureInfo
                    // would throw on unknown names and neutral ones have a different LCID.
                    if (IsValidCulture(culture))
                    {
                        var cultureInfo = new CultureInfo(culture);
                        if (cultureInfo.LCID == language.LCID)
                        {
                            // A null text for a matching language falls back to the first
                            // language's text, then to an empty string. Two entries mapping to the
                            // same LCID would make Add throw.
                            _names.Add(language.LCID, names[i] ?? names[0] ?? string.Empty);
                            _descriptions.Add(language.LCID, descriptions[i] ?? descriptions[0] ?? string.Empty);
                            _authors.Add(language.LCID, authors[i] ?? authors[0] ?? string.Empty);
                            _authorurls.Add(language.LCID, authorurls[i] ?? authorurls[0] ?? string.Empty);
                            found = true;
                        }
                    }
                }

                if (!found)
                {
                    // the language isn't explicitly supported by the plugin
                    _names.Add(language.LCID, names[0] ?? string.Empty);
                    _descriptions.Add(language.LCID, descriptions[0] ?? string.Empty);
                    _authors.Add(language.LCID, authors[0] ?? string.Empty);
                    _authorurls.Add(language.LCID, authorurls[0] ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Compares case-insensitively against the specific cultures known to the system, so
        /// "EN-us" matches "en-US".
        /// </summary>
        private static bool IsValidCulture(string culture)
        {
            foreach (CultureInfo ci in cultures)
            {
                if (culture.ToLowerInvariant() == ci.Name.ToLowerInvariant()) return true;
            }
            return false;
        }

        // we can check this public key against a loaded assembly to determine whether
        // the plugin is a first party plugin
        private static byte[] _firstPartyKey = new byte[] { 0 }; // placeholder for the first party public key

        /// <summary>
        /// Filled once per process because GetCultures is costly and the list does not change while
        /// running.
        /// </summary>
        private static CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);
    }
}
