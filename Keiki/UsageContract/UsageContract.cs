using System;
using System.Threading;

namespace UsageContract
{
    /// <summary>
    /// The contract every usage plug-in exports: downloads and parses the provider's usage page.
    /// </summary>
    public interface IUsageRetriever
    {
        UsageData RetrieveUsage(string username, string password, CancellationTokenSource cancellationToken, bool debugMode);
    }

    /// <summary>
    /// What a plug-in hands back; failures are reported in UpdateException, dates are UTC and
    /// data amounts are in megabytes.
    /// </summary>
    public class UsageData
    {
        public bool Cancelled { get; set; }
        public Exception UpdateException { get; set; }
        public string PlanName { get; set; }
        public TimeZoneInfo TimeZone { get; set; }
        public DateTime PeriodStartDate { get; set; }
        public DateTime PeriodEndDate { get; set; }
        public DateTime CurrentDate { get; set; }
        public double PeakData { get; set; }
        public double OffPeakData { get; set; }
        public double PeakDataTotal { get; set; }
        public double OffPeakDataTotal { get; set; }
        public double PeakDownload { get; set; }
        public double PeakUpload { get; set; }
        public double OffPeakDownload { get; set; }
        public double OffPeakUpload { get; set; }
    }
}
