using System;
using System.IO;
using System.Threading;
using UsageContract;

namespace Keiki
{
    /// <summary>
    /// Runs an update through the chosen plug-in and copies its figures into App.UsageData.
    /// </summary>
    public class Connection
    {
        /// <summary>
        /// Runs on a worker thread. False when the update was cancelled (Stop has already finished
        /// it); true when it ended, in success or failure, and the view is to be finished.
        /// </summary>
        public static bool UpdateUsage(CancellationTokenSource cancellationTokenSource)
        {
            UsageData data = null;
            Exception error;
            var retriever = App.UsageRetriever;

            if (retriever == null || !retriever.IsTrusted)
            {
                error = new InvalidOperationException("The usage plugin " + App.UsageRetrieverID + " is missing or not trusted.");
            }
            else
            {
                try
                {
                    data = retriever.Retriever.RetrieveUsage(App.Username, App.PasswordDecrypted, cancellationTokenSource, App.DebugMode);
                    error = data.UpdateException;
                }
                catch (Exception exception)
                {
                    error = exception;
                }
            }

            if (cancellationTokenSource.IsCancellationRequested || (data != null && data.Cancelled))
            {
                return false;
            }

            if (error != null)
            {
                App.QuerySuccess = false;
                App.UpdateErrorCount++;

                if (App.EnableLogging || App.DebugMode)
                {
                    try
                    {
                        Directory.CreateDirectory(App.LogDirectory);
                        File.AppendAllText(App.ErrorLogFile, DateTime.Now + ": " + error + Environment.NewLine);
                    }
                    catch (IOException)
                    {
                        // A log that cannot be written must not stop the update from finishing.
                    }
                }

                return true;
            }

            SetUsage(data);
            return true;
        }

        /// <summary>
        /// Ends an update as UpdateUsage would, without a plug-in: a failure, or made-up figures for
        /// the current month.
        /// </summary>
        public static void FakeUpdate(bool success)
        {
            if (!success)
            {
                App.QuerySuccess = false;
                App.UpdateErrorCount++;
                return;
            }

            var random = new Random();
            var now = DateTime.UtcNow;
            var start = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var fraction = (now - start).TotalDays / DateTime.DaysInMonth(now.Year, now.Month);

            SetUsage(new UsageData
            {
                PlanName = "Test",
                TimeZone = TimeZoneInfo.Utc,
                PeriodStartDate = start,
                PeriodEndDate = start.AddMonths(1).AddDays(-1),
                CurrentDate = now,
                PeakDataTotal = 100000,
                PeakData = 100000 * fraction * (0.5 + random.NextDouble()),
                PeakDownload = 90000 * fraction,
                PeakUpload = 10000 * fraction,
                OffPeakDataTotal = 100000,
                OffPeakData = 100000 * fraction * random.NextDouble(),
                OffPeakDownload = 45000 * fraction,
                OffPeakUpload = 5000 * fraction
            });
        }

        private static void SetUsage(UsageData data)
        {
            // Set first: the texts and the off-peak flags that the setters raise read it.
            App.Updated = true;

            var usage = App.UsageData;
            usage.PlanName = data.PlanName;
            usage.TimeZone = data.TimeZone;
            usage.PeriodStartDate = data.PeriodStartDate;
            usage.PeriodEndDate = data.PeriodEndDate;
            usage.CurrentDate = data.CurrentDate;
            usage.PeakDataTotal = (int)Math.Round(data.PeakDataTotal);
            usage.PeakData = (int)Math.Round(data.PeakData);
            usage.PeakDownload = (int)Math.Round(data.PeakDownload);
            usage.PeakUpload = (int)Math.Round(data.PeakUpload);
            usage.OffPeakDataTotal = (int)Math.Round(data.OffPeakDataTotal);
            usage.OffPeakData = (int)Math.Round(data.OffPeakData);
            usage.OffPeakDownload = (int)Math.Round(data.OffPeakDownload);
            usage.OffPeakUpload = (int)Math.Round(data.OffPeakUpload);
            usage.HasData = true;

            App.QuerySuccess = true;
            App.UpdateErrorCount = 0;
        }
    }
}
