/*
 * Sets up the WPF application's shared static state and services. The constructor runs its steps
 * in this order: it hooks loading of embedded library assemblies, composes and validates the
 * usage-retriever plugins, fills in paths and defaults, loads settings and then picks the UI
 * language. Startup enforces a single instance through a machine-wide named mutex, which Exit
 * releases, and adds the Windows 8 style dictionaries. Static properties hold settings, window
 * references and update-cycle counters that the rest of the program reads. The theme and colour
 * members swap merged resource dictionaries by position, so they rely on the palette sitting at
 * index 0, the standard theme at 1 and the basic theme, when enabled, in last place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Keiki.Properties;

namespace Keiki
{
	public partial class App : Application
	{
		public const string AppDataDirectoryName = "Keiki Usage Meter";
		public const string RegistryValueName = "Keiki Usage Meter";
		public const string RegistrySettingsLocation = @"Software\Privarel.net\Keiki Usage Meter";

		/// <summary>
		/// Supported UI languages. DefaultLanguage holds a plain index into this array, while
		/// CurrentLanguage holds the index plus one, so that 0 can mean "use the default".
		/// </summary>
		private static readonly CultureInfo[] languages = new []
		{
			new CultureInfo("en-AU"),
			new CultureInfo("en-US"),
			new CultureInfo("ja-JP")
		};

		static int defaultlanguage = -1;

		public App()
		{
			// Registered before plugin composition so that dependencies can be served from
			// resources embedded as Keiki.Libraries.<name>.dll. Returning null lets the runtime's
			// normal resolution failure go ahead.
			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				var assemblyname = "Keiki.Libraries." + new AssemblyName(args.Name).Name + ".dll";

				using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(assemblyname))
				{
					if (resource != null)
					{
						var assemblydata = new Byte[resource.Length];
						resource.Read(assemblydata, 0, assemblydata.Length);
						return Assembly.Load(assemblydata);
					}
				}

				return null;
			};

			WindowsVersion = Compatibility.CurrentWindowsVersion;

			var pluginsvalid = true;

			try
			{
				var helper = new CompositionHelper();
				helper.AssembleUsageRetrieverComponents();
				helper.ValidatePlugins();
			}
			catch
			{
				pluginsvalid = false;
			}

			// An exception during composition or validation, or an empty retriever set, ends the
			// application with an error dialog.
			if (pluginsvalid == false || UsageRetrievers.Count == 0)
			{
				Dialogs.ShowOK(Keiki.Properties.Resources.PluginErrorInstruction, Keiki.Properties.Resources.PluginErrorText, Keiki.Properties.Resources.ProgramName, Dialogs.Icon.Error);
				
				Shutdown(false);
			}

			ShuttingDown = false;
			
			var cargs = Environment.GetCommandLineArgs();
			// Debug mode is on only when -debug is the single argument. GetCommandLineArgs puts
			// the executable path at index 0, so the expected length is 2.
			DebugMode = (cargs.Length == 2 && (cargs[1] == "-debug"));

			AppLocation = Assembly.GetExecutingAssembly().Location;

			SettingsDirectory = Path.Combine(Environment.GetEnvironmentVariable("appdata"), AppDataDirectoryName);
			
			SettingsFile = Path.Combine(SettingsDirectory, "Settings.xml");
			
			LogDirectory = Path.Combine(SettingsDirectory, "Logs");

			LoginURL = "https://idp.optusnet.com.au/idp/optus/Authn/Service/ISP";

			UsageURL = "https://memberservices.optuszoo.com.au/ms/usagemeter/currentmonthbroadbandusagemeter.htm";

			ApplicationHomepage = "http://www.privarel.net/keiki";

			ApplicationUpdateURL = "http://www.privarel.net/keiki/update/v2";

			UpdateAvailable = false;

			DPI = 1;

			// FirstRun is true when LoadSettings reports failure. Settings load before the
			// language is chosen because SetLanguage reads CurrentLanguage, DefaultLanguage and
			// SystemLanguage, and all three must be in place before that call.
			FirstRun = (Settings.LoadSettings() == false);

			DefaultLanguage = getdefaultlanguage();

			// Captured before SetLanguage changes the thread's UI culture, so it keeps the culture
			// the process started with.
			SystemLanguage = CultureInfo.CurrentUICulture;

			SetLanguage();

			Updated = false;

			ErrorUpdateInterval = 10;

			UpdateCountdown = 0;

			UpdateErrorCount = 0;

			UsageData = new Usage();
			
			if (EnableLogging)
			{
				Logging.LoadLastLogLine();
			}

			WindowOffsetHorizontal = 8;

			WindowOffsetVertical = 8;

			DPISet = false;

			BasicThemeEnabled = false;

			var version = Assembly.GetExecutingAssembly().GetName().Version;

			Version = version.Major + "." + version.Minor + "." + version.Build;

			BuildDate = GetBuildDateTime(Assembly.GetExecutingAssembly());
		}
        
		public static string ApplicationGuid { get; private set; }

		static Mutex globalmutex { get; set; }

		public static Dictionary<Guid, UsageRetriever> UsageRetrievers { get; set; }

		public static bool UpdateAvailable { get; set; }
		
		public static CultureInfo[] Languages { get { return App.languages; } }

		public static void SetLanguage()
		{
		    // Returns without touching the thread when the chosen language has the same LCID as
		    // the startup culture. Otherwise 0 selects Languages[DefaultLanguage] and n selects
		    // Languages[n-1]; for example, CurrentLanguage 3 gives ja-JP.
		    if (CurrentLanguage != 0 && SystemLanguage.LCID == App.Languages[CurrentLanguage-1].LCID)
		        return;

            if (CurrentLanguage == 0)
            {
                Thread.CurrentThread.CurrentUICulture = App.Languages[DefaultLanguage];
            }
            else
            {
                Thread.CurrentThread.CurrentUICulture = App.Languages[CurrentLanguage - 1];
            }
		}

        public static CultureInfo CurrentUICulture
        {
            get
            {
                // Repeats the selection rule of SetLanguage without applying it, so it reports the
                // intended culture even when SetLanguage returned early.
                return (CurrentLanguage == 0) ? App.Languages[DefaultLanguage] : App.Languages[CurrentLanguage - 1];
            }
        }

		public static bool LanguageAvailable
		{
		    get
		    {
		        for (int i = 0; i < App.Languages.Length; i++)
		        {
		            // True when either the UI culture or the formatting culture matches a
		            // supported LCID.
		            if (App.Languages[i].LCID == CultureInfo.CurrentUICulture.LCID || App.Languages[i].LCID == CultureInfo.CurrentCulture.LCID)
		            {
		                return true;
		            }
		        }
                return false;
		    }
		}

        public static CultureInfo SystemLanguage { get; private set; }

        private static int getdefaultlanguage()
        {
			// Returns index 0 (en-AU) when both the formatting and UI cultures are English and the
			// formatting culture is not en-US, en-CA or en-PH. Otherwise it looks up the UI
			// culture's exact LCID and falls back to index 1 (en-US). Examples: en-GB gives 0,
			// ja-JP gives 2 and fr-FR gives 1.
			if (CultureInfo.CurrentCulture.Name.StartsWith("en-")
                && CultureInfo.CurrentUICulture.Name.StartsWith("en-")
                && CultureInfo.CurrentCulture.LCID != (new CultureInfo("en-US")).LCID
                && CultureInfo.CurrentCulture.LCID != (new CultureInfo("en-CA")).LCID
                && CultureInfo.CurrentCulture.LCID != (new CultureInfo("en-PH")).LCID)
			{
			    return 0;
			}

			for (int i = 0; i < App.Languages.Length; i++)
			{
				if (App.Languages[i].LCID == CultureInfo.CurrentUICulture.LCID)
			    {
			        return i;
			    }
			}

			return 1;
        }

		public static int DefaultLanguage { get; private set; }

		public static int GetLanguageIndex(string name)
		{
            // Checks the name against the specific cultures first, because the CultureInfo
            // constructor throws on unknown names. Neutral names such as "en" are not specific, so
            // they also return -1.
            if (!IsValidCultureName(name))
                return -1;
		    for (int i = 0; i < App.Languages.Length; i++)
		    {
		        if (App.Languages[i].LCID == new CultureInfo(name).LCID)
		            return i;
		    }
            return -1;
		}

        private static bool IsValidCultureName(string cultureName)
        {
            var specificCultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);
            foreach (CultureInfo item in specificCultures)
            {
                if (item.Name == cultureName)
                {
                    return true;
                }
            }

            return false;
        }

		public static int CurrentLanguage { get; set; }

		public static bool ShuttingDown { get; set; }

		public static bool DebugMode { get; set; }

		public static bool FirstRun { get; set; }

		public static bool RunAtStartup { get; set; }

		public static double DPI { get; set; }

		public static string AppLocation { get; private set; }

		public static string SettingsDirectory { get; private set; }

		public static string SettingsFile { get; private set; }

		public static string LogDirectory { get; set; }
        
		public static string ErrorLogFile { get { return Path.Combine(App.LogDirectory, "errorlog.txt"); } }

		public static bool EnableLogging { get; set; }

		public static string DebugDirectory { get { return Path.Combine(Path.GetTempPath(), AppDataDirectoryName); } }
        
		public static Compatibility.WindowsVersion WindowsVersion { get; private set; }

        private static Colour.ColourSource _colourSource;
        public static Colour.ColourSource ColourSource {
            get { return _colourSource; }
            set { _colourSource = value; }
        }

		public static uint SystemColour { get { return Colour.GetSystemColour(); } }
		
		public static uint StartScreenColour { get { return Colour.GetMetroColour(); } }

        private static uint _colour;
		public static uint AppColour
		{
		    get
		    {
		        // Custom and any unrecognised value return the stored field. The other sources are
		        // read live on each access, so the value given to the setter has no effect for
		        // them.
		        switch (ColourSource)
		        {
		            case Colour.ColourSource.System:
		                return SystemColour;
		            case Colour.ColourSource.StartScreen:
		                return StartScreenColour;
		            case Colour.ColourSource.Default:
		                return DefaultColour;
		            case Colour.ColourSource.Custom:
		            default:
		                return _colour;
		        }
		    }
		    set
		    {
                _colour = value;

                // With no merged dictionaries there is no palette slot to replace, so only the
                // field changes.
                if (Current.Resources.MergedDictionaries.Count > 0)
                {
                    var hexcolour = _colour.ToString("x8");
                    // The dark variant drops the alpha byte and forces full opacity: 0xAB74B8FC
                    // gives "ab74b8fc" for the main colour and "ff74b8fc" for the dark one. The
                    // light colour is fixed white.
                    var hexcolourdark = (_colour & 0xFFFFFF).ToString("x6");
                    var sr = new StringReader(@"<ResourceDictionary xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""><Color x:Key=""ApplicationColour"">#" + hexcolour + @"</Color><Color x:Key=""ApplicationColourDark"">#ff" + hexcolourdark + @"</Color><Color x:Key=""ApplicationColourLight"">#ffffffff</Color><SolidColorBrush x:Key=""ApplicationColourBrush"">#" + hexcolour + @"</SolidColorBrush><SolidColorBrush x:Key=""ApplicationColourDarkBrush"">#ff" + hexcolourdark + @"</SolidColorBrush><SolidColorBrush x:Key=""ApplicationColourLightBrush"">#ffffffff</SolidColorBrush></ResourceDictionary>");
                    var xtr = new System.Xml.XmlTextReader(sr);
                    var palette = (ResourceDictionary) XamlReader.Load(xtr);
                    // Replaces the palette at index 0 so that resources keyed ApplicationColour*
                    // resolve to the new values.
                    Current.Resources.MergedDictionaries.RemoveAt(0);
                    Current.Resources.MergedDictionaries.Insert(0, palette);
                }
		    }
		}

		public static Guid UsageRetrieverID { get; set; }

		public static UsageRetriever UsageRetriever
        {
		    get
		    {
		        // Null when no retriever is chosen (the empty Guid) or when the chosen ID is not
		        // among the composed plugins.
		        return (UsageRetrieverID != new Guid() && UsageRetrievers.ContainsKey(UsageRetrieverID)) ? UsageRetrievers[UsageRetrieverID] : null;
		    }
		}
		
		public static string Username { get; set; }

		public static byte[] Password { get; set; }

		/// <summary>
		/// Decrypted from the stored bytes on every read.
		/// </summary>
		public static string PasswordDecrypted { get { return Encryption.DecryptString(Password); } }

		public static string LoginURL { get; set; }

		public static string UsageURL { get; set; }

		public static string UsageTextURL { get; set; }

		public static int UpdateInterval { get; set; }
		
		public static int ErrorUpdateInterval { get; set; }

		public static bool LogUsage { get; set; }

		public static int WindowOffsetHorizontal { get; set; }

		public static int WindowOffsetVertical { get; set; }

		public static bool DPISet { get; set; }
		
		public static string Version { get; private set; }

		public static string NewVersion { get; set; }

		public static string NewVersionDescription { get; set; }

		public static DateTime BuildDate { get; private set; }

		public static DateTime BuildDateLocal { get { return BuildDate.ToLocalTime(); } }

		public static DateTime NewBuildDate { get; set; }
        
		public static string ApplicationHomepage { get; private set; }
		
		public static string ApplicationUpdateURL { get; private set; }

		public static bool CheckForUpdates { get; set; }

		public static bool ShowTargets { get; set; }

		public static bool ShowLogo { get; set; }

		public static CultureInfo Language { get; set; }

		public static string DefaultUsername { get { return "username"; } }

		public static string DefaultPassword { get { return "password"; } }

		public static int DefaultUpdateInterval { get { return 15; } }
		
		public static string DefaultLogDirectory { get { return Path.Combine(SettingsDirectory, "Logs"); } }

		public static bool DefaultEnableLogging { get { return true; } }

		public static uint DefaultColour { get { return 0xAB74B8FC; } }

		public static Colour.ColourSource DefaultColourSource { get { return Colour.ColourSource.System; } }

		public static bool DefaultCheckForUpdates { get { return true; } }

		public static bool DefaultShowTargets { get { return false; } }

		public static bool DefaultShowLogo { get { return true; } }

		public static int MinimumUpdateInterval { get { return 1; } }
		
		public static int MaximumUpdateInterval { get { return 60; } }
		
		public static UsageView UsageWindow { get; set; }

		public static About AboutWindow { get; set; }

		public static SettingsView SettingsWindow { get; set; }

		public static Usage UsageData { get; set; }

		public static bool Updated { get; set; }

		public static int UpdateCountdown { get; set; }

		public static bool UpdateInProgress { get; set; }

		public static int UpdateErrorCount { get; set; }

		public static bool QuerySuccess { get; set; }

		public static bool BasicThemeEnabled { get; set; }

		/// <summary>
		/// Matches the 20-byte COFF file header of a PE image so that GetBuildDateTime can marshal
		/// it from raw bytes. Field order and sizes must follow the file layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct IMAGE_FILE_HEADER
		{
			public ushort Machine;
			public ushort NumberOfSections;
			public uint TimeDateStamp;
			public uint PointerToSymbolTable;
			public uint NumberOfSymbols;
			public ushort SizeOfOptionalHeader;
			public ushort Characteristics;
		}
        
		static ResourceDictionary standardtheme;
		
		static ResourceDictionary basictheme;

		static Color cachedgreytextcolour;

		static Color cachedcontroltextcolour;

		public static void SetTheme(bool forced)
		{
			// The basic theme is used when forced, or for a remote session, a colour depth below
			// 32 bits or render tier 0.
			if (forced || Compatibility.IsRemoteSession || Compatibility.GetColourDepth() < 32 || Compatibility.GetRenderCapabilityTier() < 1)
			{
				// The flag ensures the basic dictionary is appended only once, and LoadThemes runs
				// only when first needed.
				if (!BasicThemeEnabled)
				{
					if (basictheme == null) LoadThemes();

					Current.Resources.MergedDictionaries.Add(basictheme);

					BasicThemeEnabled = true;
				}
			}
			else
			{
				if (BasicThemeEnabled)
				{
					// If basic theme is the last merged dictionary, remove it - otherwise
					// we will already have removed it when switching to non-standard theme
					Current.Resources.MergedDictionaries.RemoveAt(Current.Resources.MergedDictionaries.Count - 1);
				}

				BasicThemeEnabled = false;
			}
		}

		public static void Shutdown(bool restart)
		{
			// ShuttingDown is set before WPF is asked to exit. With restart, a new process is
			// started from the same executable before this one ends.
			NativeToolTip.Dispose();

			ShuttingDown = true;

			if (restart)
			{
				Process.Start(ResourceAssembly.Location);
			}

			Current.Shutdown();
		}

		public static void LoadThemes()
		{
			// Both themes are parsed from embedded XAML, and Windows 8 and 8.1 get their own basic
			// variant. The two system text colours are cached so that UpdateThemes can detect a
			// change in the system palette.
			using (var xtr = new System.Xml.XmlTextReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Keiki.Styles.Standard-Embed.xaml")))
			{
				standardtheme = (ResourceDictionary)XamlReader.Load(xtr);
			}

			using (var xtr = new System.Xml.XmlTextReader(Assembly.GetExecutingAssembly().GetManifestResourceStream((WindowsVersion == Compatibility.WindowsVersion.Windows8 || WindowsVersion == Compatibility.WindowsVersion.Windows81) ? "Keiki.Styles.BasicWindows8.xaml" : "Keiki.Styles.Basic.xaml")))
			{
				basictheme = (ResourceDictionary)XamlReader.Load(xtr);
			}

			cachedgreytextcolour = SystemColors.GrayTextColor;
			cachedcontroltextcolour = SystemColors.ControlTextColor;
		}

		public static void UpdateThemes()
		{
			// Reloads only when a cached system colour differs. It then swaps the standard theme
			// at index 1 and, if active, the basic theme at the end, keeping both in their
			// positions.
			if (cachedgreytextcolour != SystemColors.GrayTextColor || cachedcontroltextcolour != SystemColors.ControlTextColor)
			{
				LoadThemes();

                Current.Resources.MergedDictionaries.RemoveAt(1);
                Current.Resources.MergedDictionaries.Insert(1, standardtheme);

				if (BasicThemeEnabled)
				{
					Current.Resources.MergedDictionaries.RemoveAt(Current.Resources.MergedDictionaries.Count - 1);
					Current.Resources.MergedDictionaries.Add(basictheme);
				}
			}
		}

		public static DateTime GetBuildDateTime(Assembly assembly)
		{
			if (File.Exists(assembly.Location))
			{
				// 20 bytes, the size of the header; the Max keeps room for the 4-byte reads below.
				var buffer = new byte[Math.Max(Marshal.SizeOf(typeof(IMAGE_FILE_HEADER)), 4)];

				using (var filestream = new FileStream(assembly.Location, FileMode.Open, FileAccess.Read))
				{
					// Offset 0x3C of a PE file holds the position of the PE signature. After
					// seeking there, the 4-byte signature is read and discarded, so the next read
					// lands on the COFF header.
					filestream.Position = 0x3C;
					filestream.Read(buffer, 0, 4);
					filestream.Position = BitConverter.ToUInt32(buffer, 0);
					filestream.Read(buffer, 0, 4);
					filestream.Read(buffer, 0, buffer.Length);
				}

				var pinnedbuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);

				try
				{
					var coffheader = (IMAGE_FILE_HEADER) Marshal.PtrToStructure(pinnedbuffer.AddrOfPinnedObject(), typeof (IMAGE_FILE_HEADER));
					// TimeDateStamp counts seconds since the Unix epoch, and one second is
					// 10,000,000 ticks, so a stamp of 60 gives one minute past the epoch.
					// BuildDateLocal converts the result as if it were UTC.
					return (new DateTime(1970, 1, 1)) + new TimeSpan(coffheader.TimeDateStamp*10000000L);
				}
				finally
				{
					pinnedbuffer.Free();
				}
			}

			// A missing file yields DateTime's default value.
			return new DateTime();
		}

		private void Application_Startup(object sender, StartupEventArgs e)
		{
			// Without a GuidAttribute there is no mutex name, so the single-instance check is
			// skipped and ApplicationGuid stays empty.
			if (Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).Length == 0)
			{
				ApplicationGuid = String.Empty;
				return;
			}

			var applicationguid = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof (GuidAttribute), false).GetValue(0)).Value;
			
			ApplicationGuid = applicationguid;

			// The Global prefix makes the mutex visible across sessions. The rule below gives the
			// World SID full control so that another user's instance can open it.
			var mutexname = "Global\\" + applicationguid;

			var mutex = new Mutex(false, mutexname);

			var allowedsid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

			var mutexrule = new MutexAccessRule(allowedsid, MutexRights.FullControl, AccessControlType.Allow);

			var mutexsecurity = new MutexSecurity();

			mutexsecurity.AddAccessRule(mutexrule);

			mutex.SetAccessControl(mutexsecurity);

			var running = false;

			try
			{
				// Waits up to two seconds for ownership. If that fails, another instance holds the
				// mutex: it is asked to show itself and this process shuts down, showing a dialog
				// only when no visible window was found.
				running = mutex.WaitOne(2000, false);

				if (!running)
				{
					var sent = ShowRunningInstance();

					if (!sent)
					{
						Dialogs.ShowOK(Keiki.Properties.Resources.AlreadyRunningDialogInstruction, Keiki.Properties.Resources.AlreadyRunningDialogText, Keiki.Properties.Resources.ProgramName, Dialogs.Icon.Information);
					}
					
					Shutdown(false);
				}
			}
			catch (AbandonedMutexException)
			{
				// An abandoned mutex is still acquired by this wait, so this instance proceeds as
				// the owner.
				running = true;
			}

			if (running)
			{
				// Kept only when owned, so Application_Exit releases just the mutex this process
				// holds.
				globalmutex = mutex;
			}

			// On Windows 8 and 8.1, the extra style and button dictionaries are appended after any
			// existing merged dictionaries.
			if (Compatibility.CurrentWindowsVersion == Compatibility.WindowsVersion.Windows8 || Compatibility.CurrentWindowsVersion == Compatibility.WindowsVersion.Windows81)
			{
				using (var xtr = new System.Xml.XmlTextReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Keiki.Styles.Windows8.xaml")))
				{
					var rd = (ResourceDictionary)XamlReader.Load(xtr);
					Current.Resources.MergedDictionaries.Add(rd);
				}

                // Buttons use reset system theme values
                var btnrd = new ResourceDictionary {Source = new Uri(@"Styles\ButtonsWindows8.xaml", UriKind.Relative)};
			    Current.Resources.MergedDictionaries.Add(btnrd);
			}
		}

		private void Application_Exit(object sender, ExitEventArgs e)
		{
			if (globalmutex != null)
			{
				globalmutex.ReleaseMutex();
				globalmutex.Dispose();
			}
		}

		public static bool ShowRunningInstance()
		{
			// Broadcasts the custom show message to all top-level windows. It then reports success
			// only if a visible window titled with the program name exists.
			NativeMethods.SendMessage(new IntPtr(NativeMethods.HWND_BROADCAST), NativeMethods.WM_SHOWFIRSTINSTANCE, IntPtr.Zero, IntPtr.Zero);
			var appwindow = NativeMethods.FindWindow(null, Keiki.Properties.Resources.ProgramName);

			return (appwindow != IntPtr.Zero && NativeMethods.IsWindowVisible(appwindow));
		}

		public static void OpenAboutWindow()
		{
			// A closed window is no longer loaded and cannot be shown again, so a new one is
			// created.
			if (AboutWindow == null || !AboutWindow.IsLoaded)
			{
				AboutWindow = new About();
			}

			AboutWindow.Show();

			AboutWindow.Activate();
		}

		public static void OpenDebugDirectory()
		{
			if (Directory.Exists(DebugDirectory))
			{
				Process.Start(DebugDirectory);
			}
			else
			{
				Dialogs.ShowOK(Keiki.Properties.Resources.DebugDirectoryDoesNotExist, Keiki.Properties.Resources.ProgramName, Dialogs.Icon.Error);
			}
		}
	}
}
