using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Keiki.Properties;

namespace Keiki
{
    /// <summary>
    /// The usage log: one CSV file a month in App.LogDirectory, a line an update whose figures
    /// changed.
    /// </summary>
    public class Logging
    {
        private static readonly object writelock = new object();

        /// <summary>
        /// The figures of the last line logged, so the same figures are not logged twice.
        /// </summary>
        private static string lastfigures;

        private static string CurrentLogFile
        {
            get { return Path.Combine(App.LogDirectory, DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".csv"); }
        }

        public static void LoadLastLogLine()
        {
            var file = CurrentLogFile;
            try
            {
                if (File.Exists(file))
                {
                    // The header counts as no line logged yet.
                    var lines = File.ReadAllLines(file);
                    lastfigures = lines.Length > 1 ? Figures(lines[lines.Length - 1]) : null;
                }
            }
            catch (IOException)
            {
                // A log held open elsewhere (a spreadsheet, say) must not stop the start; the
                // next update is then logged even if its figures repeat.
            }
        }

        /// <summary>
        /// Reads App.UsageData on the calling thread, then writes its line in the background.
        /// </summary>
        public static void WriteLogThreaded()
        {
            if (!App.EnableLogging) return;

            var usage = App.UsageData;
            var line = string.Join(",", usage.CurrentDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                usage.TimeElapsed.ToString("0.0000", CultureInfo.InvariantCulture),
                usage.PeakData, usage.PeakDownload, usage.PeakUpload, usage.OffPeakData, usage.OffPeakDownload, usage.OffPeakUpload);
            // Read here too: the resources follow this thread's UI language.
            var header = string.Join(",", Resources.LastUpdated, Resources.LogTimeElapsed, Resources.LogPeakTotal, Resources.LogPeakDownload,
                Resources.LogPeakUpload, Resources.LogOffPeakTotal, Resources.LogOffPeakDownload, Resources.LogOffPeakUpload);
            var file = CurrentLogFile;

            Task.Factory.StartNew(() =>
            {
                lock (writelock)
                {
                    if (Figures(line) == lastfigures) return;

                    try
                    {
                        Directory.CreateDirectory(App.LogDirectory);
                        if (!File.Exists(file))
                        {
                            File.WriteAllText(file, header + Environment.NewLine);
                        }
                        File.AppendAllText(file, line + Environment.NewLine);
                        lastfigures = Figures(line);
                    }
                    catch (IOException)
                    {
                        // A log that cannot be written is tried again at the next update.
                    }
                }
            });
        }

        /// <summary>
        /// A line less its time and the share of the period elapsed then.
        /// </summary>
        private static string Figures(string line)
        {
            return string.Join(",", line.Split(',').Skip(2));
        }

        public static void OpenCurrentLog()
        {
            if (File.Exists(CurrentLogFile))
            {
                Process.Start(CurrentLogFile);
            }
            else
            {
                Dialogs.ShowOK(Resources.LogFileDoesNotExist, Resources.ProgramName, Dialogs.Icon.Error);
            }
        }

        public static void OpenLogsDirectory()
        {
            if (Directory.Exists(App.LogDirectory))
            {
                Process.Start(App.LogDirectory);
            }
            else
            {
                Dialogs.ShowOK(Resources.LogDirectoryDoesNotExist, Resources.ProgramName, Dialogs.Icon.Error);
            }
        }
    }
}
