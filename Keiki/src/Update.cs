/*
 * Checks a remote endpoint for a newer build and, when one is found, stores its build date,
 * version and description on App for the caller to show. IsUpdateAvailable sends the app's
 * settings and environment as a query string, reads a plain-text reply and parses it line by line,
 * returning false instead of throwing on any failure.
 */
using System;
using System.IO;
using System.Net;
using System.Globalization;

namespace Keiki
{
    public class Update
    {
        public static bool IsUpdateAvailable()
        {
            if (App.CheckForUpdates == false)
            {
                return false;
            }

            string data;
            string parameters;

            try
            {
                string language = "";

                // A CurrentLanguage of 0 uses the default language entry; otherwise it is
                // one-based, so CurrentLanguage 2 reads Languages[1].
                if (App.CurrentLanguage == 0)
                {
                    language = App.Languages[App.DefaultLanguage].Name;
                }
                else
                {
                    language = App.Languages[App.CurrentLanguage - 1].Name;
                }

                // Colours are sent as eight hex digits, and the last parameter falls back to an
                // empty GUID when UsageRetriever is null.
                parameters = String.Format("?version={0}&winver={1}&dwm={2}&remote={3}&smicon={4}&rct={5}&col={6}&ac={7}&acs={8}&sc={9}&st={10}&tb={11}&t={12}&logo={13}&lang={14}&langdef={15}&langsys={16}&provider={17}",
                                       App.Version,
                                       Environment.OSVersion.Version,
                                       Compatibility.IsDWMEnabled,
                                       Compatibility.IsRemoteSession,
                                       Compatibility.SmallIconHeight,
                                       Compatibility.GetRenderCapabilityTier(),
                                       Compatibility.GetColourDepth(),
                                       App.AppColour.ToString("X8"),
                                       App.ColourSource,
                                       App.SystemColour.ToString("X8"),
                                       App.RunAtStartup,
                                       WindowPositioning.GetTaskBarInfo().Alignment.ToString(),
                                       App.ShowTargets,
                                       App.ShowLogo,
                                       language,
                                       App.Languages[App.DefaultLanguage].Name,
                                       App.SystemLanguage.Name,
                                       ((App.UsageRetriever == null) ? Guid.Empty.ToString() : App.UsageRetriever.GUID.ToString() )
                                      );

                System.Net.HttpWebRequest request=(System.Net.HttpWebRequest) WebRequest.Create(App.ApplicationUpdateURL + parameters);
        	    using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse) request.GetResponse())
        	    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
        	    {
        	        data = sr.ReadToEnd();
        	    }
            }
            catch 
            {
                // Any exception in the language lookups, the request or the read is reported as no
                // update.
                return false;
            }

            // Blank lines are dropped, so the reply needs at least three non-empty lines: build
            // date, version and description.
            string[] lines = data.Split(new string[] { "\r\n", "\n"}, StringSplitOptions.RemoveEmptyEntries);

            if (lines.Length < 3) {
                return false;
            }

            DateTime buildDate;

            // The date must match this exact pattern and is read with the invariant culture as
            // UTC; any other format rejects the reply.
            if (!DateTime.TryParseExact(lines[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out buildDate))
            {
                return false;
            }

            // Only a strictly newer build counts; an equal date returns false.
            if (buildDate.ToUniversalTime().CompareTo(App.BuildDate) <= 0) {
                return false;
            }

            // These App fields are written only after every check has passed.
            App.NewBuildDate = buildDate;
            App.NewVersion = lines[1];
            App.NewVersionDescription = lines[2];

            if (lines.Length > 3) {
                for (int i = 3; i < lines.Length; i++) {
                    // Extra lines of the form "culture: text" replace the description for the
                    // current UI culture; with culture "de-DE", the line "de-DE: Neu" gives "Neu".
                    // If several lines match, the last one wins.
                    string check = App.CurrentUICulture.Name + ": ";
                    if (lines[i].StartsWith(check)) {
                        App.NewVersionDescription = lines[i].Substring(check.Length);
                    }
                }
            }

            return true;
        }
    }
}
