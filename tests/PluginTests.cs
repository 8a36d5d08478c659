/*
 * xUnit tests that load the current and legacy usage plug-ins from their assemblies, the way the
 * app does, and feed them saved HTML pages through a per-process temp folder. Retrieve writes the
 * page where a plug-in reads it and calls RetrieveUsage, and the tests check the parsed plan,
 * dates and figures, the UpdateException on malformed pages, the Cancelled flag and the debug copy
 * of the page. Tests run one at a time because they all write the same files in the same folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Threading;
using UsageContract;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keiki.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The two keys into Plugins; Page and Retrieve choose current.html for the first name and
        /// legacy.html for any other.
        /// </summary>
        private const string Optus = "Optus Broadband", Legacy = "Optus Broadband (Legacy)";

        /// <summary>
        /// The process ID keeps separate test runs from sharing one folder.
        /// </summary>
        private static readonly string TempDirectory = Path.Combine(Path.GetTempPath(), "keiki-tests-" + Environment.ProcessId);
        /// <summary>
        /// Keyed by the first entry of each export's Name metadata; ToDictionary throws on a
        /// repeated name, which fails the static constructor and so every test.
        /// </summary>
        private static readonly Dictionary<string, Lazy<IUsageRetriever, IDictionary<string, object>>> Plugins;

        static PluginTests()
        {
            // The plug-ins read their saved page and write their debug copy under the temp folder.
            Directory.CreateDirectory(TempDirectory);
            // Set after TempDirectory was computed, so TempDirectory still points under the
            // original temp path; on Unix Path.GetTempPath reads TMPDIR, so later calls resolve to
            // this folder.
            Environment.SetEnvironmentVariable("TMPDIR", TempDirectory);
            // Loaded as the app loads them: a catalog per plug-in file, exports with their metadata.
            Plugins = new[] { "Optus.dll", "OptusLegacy.dll" }
                .SelectMany(file => new CompositionContainer(new AssemblyCatalog(Path.Combine(AppContext.BaseDirectory, file)))
                    .GetExports<IUsageRetriever, IDictionary<string, object>>())
                .ToDictionary(export => ((string[])export.Metadata["Name"])[0]);
        }

        private static string Page(string plugin) =>
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pages", plugin == Optus ? "current.html" : "legacy.html"));

        /// <summary>
        /// Writes the page into the "Keiki Usage Meter" subfolder and retrieves with fixed
        /// credentials; with cancel set, the token is already cancelled before RetrieveUsage
        /// starts.
        /// </summary>
        private static UsageData Retrieve(string plugin, string page, bool cancel = false, bool debugMode = false)
        {
            File.WriteAllText(Path.Combine(TempDirectory, "Keiki Usage Meter\\" + (plugin == Optus ? "current.html" : "legacy.html")), page);
            var source = new CancellationTokenSource();
            if (cancel) source.Cancel();
            return Plugins[plugin].Value.RetrieveUsage("keiki", "test", source, debugMode);
        }

        /// <summary>
        /// Asserts the plug-in returned UTC, then converts to the plug-in's own TimeZone so the
        /// expected values do not depend on the machine's zone.
        /// </summary>
        private static DateTime Local(DateTime utc, UsageData data)
        {
            Assert.Equal(DateTimeKind.Utc, utc.Kind);
            return TimeZoneInfo.ConvertTimeFromUtc(utc, data.TimeZone);
        }

        /// <summary>
        /// de-DE uses a comma as decimal separator, so a plug-in that parsed amounts with the
        /// current culture would give different figures under it.
        /// </summary>
        [Theory]
        [InlineData("en-AU")]
        [InlineData("de-DE")]
        public void OptusParsesPlanPeriodAndFigures(string culture)
        {
            // The page's amounts have a decimal point whatever the machine's culture.
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            UsageData data = Retrieve(Optus, Page(Optus));

            Assert.Null(data.UpdateException);
            Assert.Equal("Super Broadband 200GB", data.PlanName);
            Assert.Equal(new DateTime(2026, 12, 1), Local(data.PeriodStartDate, data));
            Assert.Equal(new DateTime(2026, 12, 31), Local(data.PeriodEndDate, data));
            // Order is peak used, peak total, off-peak used, off-peak total.
            Assert.Equal(new[] { 142400.0, 200000, 20000, 100000 }, new[] { data.PeakData, data.PeakDataTotal, data.OffPeakData, data.OffPeakDataTotal });
        }

        [Fact]
        public void OptusWithoutOffPeakItemsGivesZeroOffPeak()
        {
            string page = Page(Optus);
            // Cuts the page at the last usageItem div, dropping that item and everything after it.
            UsageData data = Retrieve(Optus, page.Substring(0, page.LastIndexOf("<div class=\"usageItem\">")));

            Assert.Null(data.UpdateException);
            Assert.Equal(142400, data.PeakData);
            // A page with no off-peak item gives zeros rather than an exception.
            Assert.Equal(new[] { 0.0, 0 }, new[] { data.OffPeakData, data.OffPeakDataTotal });
        }

        [Fact]
        public void LegacyParsesPlanDatesAndFigures()
        {
            UsageData data = Retrieve(Legacy, Page(Legacy));

            Assert.Null(data.UpdateException);
            Assert.Equal("Broadband 200GB", data.PlanName);
            Assert.Equal(new DateTime(2026, 12, 1), Local(data.PeriodStartDate, data));
            Assert.Equal(new DateTime(2026, 12, 31), Local(data.PeriodEndDate, data));
            Assert.Equal(new DateTime(2026, 12, 14, 10, 30, 0), Local(data.CurrentDate, data));
            // PeakData is the sum of download and upload here: 52000.25 + 1500.5 = 53500.75.
            Assert.Equal(new[] { 53500.75, 52000.25, 1500.5, 200000, 12000, 100000 },
                new[] { data.PeakData, data.PeakDownload, data.PeakUpload, data.PeakDataTotal, data.OffPeakData, data.OffPeakDataTotal });
        }

        [Fact]
        public void LegacyCappedPlanTakesTheLargerFigures()
        {
            // Replaces three zero cells with 60000, 2000 and 62000; these exceed 52000.25, 1500.5
            // and 53500.75, so the expected figures switch to the larger ones.
            UsageData data = Retrieve(Legacy, Page(Legacy).Replace(
                "<td align=\"center\">0</td><td align=\"center\">0</td><td align=\"center\">0</td>",
                "<td align=\"center\">60000</td><td align=\"center\">2000</td><td align=\"center\">62000</td>"));

            Assert.Null(data.UpdateException);
            Assert.Equal(new[] { 62000.0, 60000, 2000 }, new[] { data.PeakData, data.PeakDownload, data.PeakUpload });
        }

        /// <summary>
        /// Each row renames a label, turns a figure into text or changes a date or time separator;
        /// every case must end in an UpdateException with Cancelled false and the figures left at
        /// their defaults.
        /// </summary>
        [Theory]
        [InlineData(Optus, "Usage period", "Period")]
        [InlineData(Optus, "57600.4", "lots")]
        [InlineData(Optus, " to 31 Dec", " until 31 Dec")]
        [InlineData(Legacy, "planDataAlwd", "planData")]
        [InlineData(Legacy, "- 31 Dec", "until 31 Dec")]
        [InlineData(Legacy, "10:30AM", "10.30")]
        public void MalformedPageGivesUpdateExceptionAndNoFigures(string plugin, string from, string to)
        {
            UsageData data = Retrieve(plugin, Page(plugin).Replace(from, to));

            Assert.NotNull(data.UpdateException);
            Assert.False(data.Cancelled);
            Assert.Null(data.PlanName);
            Assert.Equal(0, data.PeakData);
        }

        [Theory]
        [InlineData(Optus)]
        [InlineData(Legacy)]
        public void CancelledTokenIsReported(string plugin)
        {
            // The token is cancelled before the call, so the plug-in must report Cancelled and
            // leave PlanName null.
            UsageData data = Retrieve(plugin, Page(plugin), cancel: true);

            Assert.True(data.Cancelled);
            Assert.Null(data.PlanName);
        }

        [Theory]
        [InlineData(Optus)]
        [InlineData(Legacy)]
        public void DebugModeSavesTheUsagePage(string plugin)
        {
            string copy = Path.Combine(TempDirectory, "Keiki Usage Meter", "usagepage.html");
            // Deleted first so a copy left by an earlier test cannot make the check pass.
            if (File.Exists(copy)) File.Delete(copy);

            UsageData data = Retrieve(plugin, Page(plugin), debugMode: true);

            Assert.Null(data.UpdateException);
            // The debug copy must equal the fixture page exactly.
            Assert.Equal(Page(plugin), File.ReadAllText(copy));
        }
    }
}
