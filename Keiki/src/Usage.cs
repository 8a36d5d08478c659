/*
 * Holds one billing period's broadband usage for a data-bound view: plan name, period dates, the
 * current date, and peak and off-peak totals with their download and upload figures in MB. Each
 * setter stores its value and raises PropertyChanged for itself and for the derived properties it
 * names, so bound views refresh those values. The derived getters compute percentages,
 * download/upload shares, the fraction of the period elapsed and a daily MB target. Most text
 * getters show "?" until App.Updated is true. ViewConfiguration and ToString both branch on the
 * three Has… flags to choose a layout or a text summary.
 */
using System;
using Keiki.Properties;
using System.ComponentModel;
using System.Text;
using UsageContract;
using static Keiki.UsageView;

namespace Keiki
{
    public class Usage : INotifyPropertyChanged
    {
        #region "Variable Declarations"

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name, or does nothing when no handler is attached.
        /// Names are plain strings, so renaming a property means updating every string that refers
        /// to it.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        private string _planName;
        private TimeZoneInfo _timeZone;
        /// <summary>
        /// The three date fields keep the DateTime exactly as it was set. Its Kind decides whether
        /// a getter converts it from UTC into TimeZone.
        /// </summary>
        private DateTime _currentdate;
        private DateTime _periodstartdate;
        private DateTime _periodenddate;
        /// <summary>
        /// The usage counters are in MB, like the public properties that wrap them.
        /// </summary>
        private int _peakdatatotal;
        private int _peakdata;
        private int _peakdownload;
        private int _peakupload;
        private int _offpeakdownload;
        private int _offpeakupload;
        private int _offpeakdatatotal;
        private int _offpeakdata;

        #endregion "Variable Declarations"

        #region "Data Properties"
        /// <summary>
        /// ToString checks this flag and returns the no-data message when it is false.
        /// </summary>
        public bool HasData { get; set; }

        /// <summary>
        /// Picks a layout from the three Has… flags, in the order the checks are written. Before
        /// App.Updated all three flags are true, so the result is DownloadUpload. Of the eight flag
        /// combinations, only the two with no off-peak data but off-peak download/upload data fall
        /// through to Undefined.
        /// </summary>
        public UsageViewConfiguration ViewConfiguration
        {
            get
            {
                if (HasOffPeakData && HasPeakDownloadUploadData && HasOffPeakDownloadUploadData)
                {
                    return UsageViewConfiguration.DownloadUpload;
                }
                if (HasOffPeakData && HasPeakDownloadUploadData && !HasOffPeakDownloadUploadData)
                {
                    return UsageViewConfiguration.PeakDownloadUpload;
                }
                if (HasOffPeakData && !HasPeakDownloadUploadData && !HasOffPeakDownloadUploadData)
                {
                    return UsageViewConfiguration.NoDownloadUploadOffpeak;
                }
                if (!HasOffPeakData && HasPeakDownloadUploadData && !HasOffPeakDownloadUploadData)
                {
                    return UsageViewConfiguration.DownloadUploadNoOffpeak;
                }
                if (!HasOffPeakData && !HasPeakDownloadUploadData && !HasOffPeakDownloadUploadData)
                {
                    return UsageViewConfiguration.NoDownloadUploadNoOffpeak;
                }
                if (HasOffPeakData && !HasPeakDownloadUploadData && HasOffPeakDownloadUploadData)
                {
                    return UsageViewConfiguration.OffPeakDownloadUpload;
                }
                return UsageViewConfiguration.Undefined;
            }
        }

        /// <summary>
        /// The name of the plan you are on. i.e. Product name, i.e "Volume Broadband Plan"
        /// </summary>
        public string PlanName
        {
            get { return _planName; }
            set
            {
                if (_planName != value)
                {
                    _planName = value;
                    this.NotifyPropertyChanged("PlanName");
                    this.NotifyPropertyChanged("PlanNameLabel");
                }
            }
        }
        /// <summary>
        /// Gives an empty string for a null, empty or whitespace name; otherwise it fills
        /// Resources.PlanLabel with the name. The PlanName setter raises a notification for this
        /// label as well.
        /// </summary>
        public string PlanNameLabel
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_planName))
                {
                    return String.Empty;
                }
                else
                {
                    return string.Format(Resources.PlanLabel, PlanName);
                }
            }
        }

        /// <summary>
        /// The timezone in use in creating all Time Values.
        /// Should always be supplied.
        /// </summary>
        public TimeZoneInfo TimeZone
        {
            get
            {
                // A null zone falls back to the machine's local zone, so the date getters always
                // have a zone to convert into.
                return this._timeZone ?? TimeZoneInfo.Local;
            }
            set
            {
                if (_timeZone != value)
                {
                    _timeZone = value;
                    // The period dates, the elapsed time and the targets all depend on the zone,
                    // so changing it raises notifications for every one of them.
                    this.NotifyPropertyChanged("TimeZone");
                    this.NotifyPropertyChanged("PeriodStartDate");
                    this.NotifyPropertyChanged("PeriodEndDate");
                    this.NotifyPropertyChanged("PeriodEndDateReal");
                    this.NotifyPropertyChanged("CurrentDate");
                    this.NotifyPropertyChanged("CurrentDateText");
                    this.NotifyPropertyChanged("TimeElapsed");
                    this.NotifyPropertyChanged("TimeElapsedText");
                    this.NotifyPropertyChanged("PeakTarget");
                    this.NotifyPropertyChanged("PeakTargetText");
                    this.NotifyPropertyChanged("OffPeakTarget");
                    this.NotifyPropertyChanged("OffPeakTargetText");
                    this.NotifyPropertyChanged("UsagePeriodText");
                }
            }
        }

        public DateTime CurrentDate
        {
            get
            {
                // ToLocalTime converts to the machine's local zone, not to TimeZone. A Local value
                // comes back unchanged, and an Unspecified value is treated as UTC.
                return this._currentdate.ToLocalTime();
            }
            set
            {
                if (_currentdate != value)
                {
                    _currentdate = value;
                    this.NotifyPropertyChanged("CurrentDate");
                    this.NotifyPropertyChanged("CurrentDateText");
                    this.NotifyPropertyChanged("TimeElapsed");
                    this.NotifyPropertyChanged("TimeElapsedText");
                    this.NotifyPropertyChanged("PeakTarget");
                    this.NotifyPropertyChanged("PeakTargetText");
                    this.NotifyPropertyChanged("OffPeakTarget");
                    this.NotifyPropertyChanged("OffPeakTargetText");
                }
            }
        }
        public string CurrentDateText
        {
            get
            {
                // Until the first update, the text shows "?" instead of a default date.
                if (!App.Updated)
                {
                    return "?";
                }
                return this.CurrentDate.ToString();
            }
        }

        /// <summary>
        /// This is the Time Period you are in the middle of in a Period. i.e.  10 days out of 30 == 33%
        /// </summary>
        public double TimeElapsed
        {
            get
            {
                // This zero-length check compares PeriodEndDate (not the Real end) with the start.
                // Equal dates give 0, which also keeps the later division from having a zero
                // denominator.
                var end = this.PeriodEndDate;
                if (end.Ticks - this.PeriodStartDate.Ticks == 0)
                {
                    return 0;
                }
                // The Local-kind test has to come first: ConvertTimeFromUtc throws for a Local
                // DateTime, and the short-circuit || skips that call. A current time before the
                // period start also gives 0.
                if (this._currentdate.Kind == DateTimeKind.Local ||
                    TimeZoneInfo.ConvertTimeFromUtc(this._currentdate, TimeZone).Ticks < this.PeriodStartDate.Ticks
                   )
                {
                    return 0;

                }
                else
                {
                    // Computes 1 minus the share of the period still remaining, measured up to the
                    // Real end. Example: start 1 Jan 00:00, Real end just before 31 Jan 00:00 (30
                    // days), now 11 Jan 00:00: the remaining 20 days out of 30 give 1 − 0.667 ≈
                    // 0.333. The result is not clamped, so a current time past the Real end gives
                    // more than 1.
                    return 1d - (double)(this.PeriodEndDateReal.Ticks - TimeZoneInfo.ConvertTimeFromUtc(this._currentdate, TimeZone).Ticks) / (double)(this.PeriodEndDateReal.Ticks - this.PeriodStartDate.Ticks);
                }
            }
        }

        /// <summary>
        /// Gives the period's length in whole days, and 0 under the same conditions that make
        /// TimeElapsed return 0 early.
        /// </summary>
        public int PeriodDays
        {
            get
            {
                var end = this.PeriodEndDateReal;
                if (end.Ticks - this.PeriodStartDate.Ticks == 0)
                {
                    return 0;
                }
                if (this._currentdate.Kind == DateTimeKind.Local ||
                    TimeZoneInfo.ConvertTimeFromUtc(this._currentdate, TimeZone).Ticks < this.PeriodStartDate.Ticks
                   )
                {
                    return 0;

                }
                else
                {
                    // The Real end lies one tick short of a whole day, so rounding restores the
                    // day count. Example: start 1 Jan, end 30 Jan gives 30 days minus one tick,
                    // which rounds to 30.
                    return (int)Math.Round(new TimeSpan(this.PeriodEndDateReal.Ticks - this.PeriodStartDate.Ticks).TotalDays);
                }
            }
        }
        public string TimeElapsedText
        {
            get
            {
                if (!App.Updated)
                {
                    return "?";
                }
                // Fills Resources.RemainingDays with "elapsed/total" days and then appends the
                // percentage. Example: PeriodDays 30 and TimeElapsed 0.33333 give "10/30" and "
                // (33.33%)".
                return String.Format(Resources.RemainingDays, Math.Round(this.PeriodDays * this.TimeElapsed, 2) + "/" + this.PeriodDays) + " (" + Math.Round(this.TimeElapsed * 100, 2) + "%)";
            }
        }

        // What time the period starts at, not reccomended to use.
        public DateTime PeriodStartDate
        {
            get
            {
                // Any Kind other than Local (Utc or Unspecified) is treated as UTC and converted
                // into TimeZone; a Local value is returned as it is.
                if (_periodstartdate.Kind != DateTimeKind.Local)
                {
                    return TimeZoneInfo.ConvertTimeFromUtc(_periodstartdate, this.TimeZone);
                }
                else
                {
                    return _periodstartdate;
                }
            }
            set
            {
                // The comparison uses the raw value as supplied, not the converted one. Setting an
                // equal value raises no notifications.
                if (_periodstartdate != value)
                {
                    _periodstartdate = value;
                    this.NotifyPropertyChanged("PeriodStartDate");
                    this.NotifyPropertyChanged("TimeElapsed");
                    this.NotifyPropertyChanged("TimeElapsedText");
                    this.NotifyPropertyChanged("PeakTarget");
                    this.NotifyPropertyChanged("PeakTargetText");
                    this.NotifyPropertyChanged("OffPeakTarget");
                    this.NotifyPropertyChanged("OffPeakTargetText");
                    this.NotifyPropertyChanged("UsagePeriodText");
                }
            }
        }

        // What time the period ends at, not reccomended to use. Use the Real End Date instead
        public DateTime PeriodEndDate
        {
            get
            {
                // Same conversion rule as PeriodStartDate: any Kind other than Local is converted
                // from UTC into TimeZone.
                if (_periodenddate.Kind != DateTimeKind.Local)
                {
                    return TimeZoneInfo.ConvertTimeFromUtc(_periodenddate, this.TimeZone);
                }
                else
                {
                    return _periodenddate;
                }
            }
            set
            {
                if (_periodenddate != value)
                {
                    _periodenddate = value;
                    this.NotifyPropertyChanged("PeriodEndDate");
                    // PeriodEndDateReal is computed from this value, so it is notified along with
                    // it.
                    this.NotifyPropertyChanged("PeriodEndDateReal");
                    this.NotifyPropertyChanged("TimeElapsed");
                    this.NotifyPropertyChanged("TimeElapsedText");
                    this.NotifyPropertyChanged("PeakTarget");
                    this.NotifyPropertyChanged("PeakTargetText");
                    this.NotifyPropertyChanged("OffPeakTarget");
                    this.NotifyPropertyChanged("OffPeakTargetText");
                    this.NotifyPropertyChanged("UsagePeriodText");
                }
            }
        }

        // Use this instead of PeriodEndDate
        public DateTime PeriodEndDateReal
        {
            get
            {
                var end = this.PeriodEndDate;
                // Moves the end to the last tick of its day, so the whole end date counts as part
                // of the period. Example: an end of 30 Jan 00:00 becomes 30 Jan 23:59:59.9999999.
                return end.AddDays(1).AddTicks(-1);
            }
        }

        public String UsagePeriodText
        {
            get
            {
                // Shows the start and end as short dates. It uses PeriodEndDate rather than the
                // Real end, so the displayed end date is the stored day itself.
                return String.Format(Resources.UsagePeriodLabel, this.PeriodStartDate.ToShortDateString(), this.PeriodEndDate.ToShortDateString());
            }
        }

        //In MB's
        public int PeakDataTotal
        {
            get
            {

                return _peakdatatotal;
            }
            set
            {
                if (_peakdatatotal != value)
                {
                    // Changing the allowance alters the percentage and the target, so both are
                    // notified along with their texts.
                    _peakdatatotal = value;
                    this.NotifyPropertyChanged("PeakDataTotal");
                    this.NotifyPropertyChanged("PeakDataPercentage");
                    this.NotifyPropertyChanged("PeakDataText");
                    this.NotifyPropertyChanged("PeakDownloadProportion");
                    this.NotifyPropertyChanged("PeakDownloadText");
                    this.NotifyPropertyChanged("PeakUploadProportion");
                    this.NotifyPropertyChanged("PeakUploadText");
                    this.NotifyPropertyChanged("PeakTarget");
                    this.NotifyPropertyChanged("PeakTargetText");
                }
            }
        }
        // In MB's
        public int PeakData
        {
            get
            {
                return _peakdata;
            }
            set
            {
                if (_peakdata != value)
                {
                    // The download and upload shares are divided by PeakData, so they are notified
                    // here as well.
                    _peakdata = value;
                    this.NotifyPropertyChanged("PeakData");
                    this.NotifyPropertyChanged("PeakDataPercentage");
                    this.NotifyPropertyChanged("PeakDataText");
                    this.NotifyPropertyChanged("PeakDownloadProportion");
                    this.NotifyPropertyChanged("PeakDownloadText");
                    this.NotifyPropertyChanged("PeakUploadProportion");
                    this.NotifyPropertyChanged("PeakUploadText");
                    this.NotifyPropertyChanged("PeakTarget");
                    this.NotifyPropertyChanged("PeakTargetText");
                }
            }
        }
        public string PeakDataText
        {
            get
            {
                if (!App.Updated)
                {
                    return "?";
                }
                // Formats as "used/total MB (percent%)". Example: 40000 of 100000 gives
                // "40000/100000 MB (40%)".
                return this.PeakData + "/" + this.PeakDataTotal + " MB (" + Math.Round((this.PeakDataPercentage * 100), 2) + "%)";
            }
        }

        public int PeakDownload
        {
            get
            {
                return _peakdownload;
            }
            set
            {
                // Both shares are notified, since each one reads the same PeakData divisor and the
                // view may show them as a pair.
                if (_peakdownload != value)
                {
                    _peakdownload = value;
                    this.NotifyPropertyChanged("PeakDownload");
                    this.NotifyPropertyChanged("PeakDownloadProportion");
                    this.NotifyPropertyChanged("PeakUploadProportion");
                    this.NotifyPropertyChanged("PeakDownloadText");
                }
                // always notify in case this updated as this is dependent on whether we enable it or not
                this.NotifyPropertyChanged("HasPeakDownloadUploadData");
            }
        }
        public string PeakDownloadText
        {
            get
            {
                if (!App.Updated)
                {
                    return "?";
                }

                // The percentage here is PeakDownloadProportion, which is a share of PeakData and
                // not of the allowance.
                return this.PeakDownload + " MB (" + Math.Round((this.PeakDownloadProportion * 100), 2) + "%)";
            }
        }
        public int PeakUpload
        {
            get
            {
                return _peakupload;
            }
            set
            {
                // Mirrors the PeakDownload setter for the upload figure.
                if (_peakupload != value)
                {
                    _peakupload = value;
                    this.NotifyPropertyChanged("PeakUpload");
                    this.NotifyPropertyChanged("PeakDownloadProportion");
                    this.NotifyPropertyChanged("PeakUploadProportion");
                    this.NotifyPropertyChanged("PeakUploadText");
                }
                // always notify in case this updated as this is dependent on whether we enable it or not
                this.NotifyPropertyChanged("HasPeakDownloadUploadData");
            }
        }
        public string PeakUploadText
        {
            get
            {
                if (!App.Updated)
                {
                    return "?";
                }
                // The percentage is PeakUpload as a share of PeakData.
                return this.PeakUpload + " MB (" + Math.Round((this.PeakUploadProportion * 100), 2) + "%)";
            }
        }

        public int OffPeakDownload
        {
            get
            {
                return _offpeakdownload;
            }
            set
            {
                // Mirrors the peak download setter for the off-peak figures.
                if (_offpeakdownload != value)
                {
                    _offpeakdownload = value;
                    this.NotifyPropertyChanged("OffPeakDownload");
                    this.NotifyPropertyChanged("OffPeakDownloadProportion");
                    this.NotifyPropertyChanged("OffPeakUploadProportion");
                    this.NotifyPropertyChanged("OffPeakDownloadText");
                }
                // always notify in case this updated as this is dependent on whether we enable it or not
                this.NotifyPropertyChanged("HasOffPeakDownloadUploadData");
            }
        }
        public string OffPeakDownloadText
        {
            get
            {
                if (!App.Updated)
                {
                    return "?";
                }
                // The percentage is OffPeakDownload as a share of OffPeakData.
                return this.OffPeakDownload + " MB (" + Math.Round((this.OffPeakDownloadProportion * 100), 2) + "%)";
            }
        }
        public int OffPeakUpload
        {
            get
            {
                return _offpeakupload;
            }
            set
            {
                // Mirrors the OffPeakDownload setter for the upload figure.
                if (_offpeakupload != value)
                {
                    _offpeakupload = value;
                    this.NotifyPropertyChanged("OffPeakUpload");
                    this.NotifyPropertyChanged("OffPeakDownloadProportion");
                    this.NotifyPropertyChanged("OffPeakUploadProportion");
                    this.NotifyPropertyChanged("OffPeakUploadText");
                }
                // always notify in case this updated as this is dependent on whether we enable it or not
                this.NotifyPropertyChanged("HasOffPeakDownloadUploadData");
            }
        }
        public string OffPeakUploadText
        {
            get
            {
                if (!App.Updated)
                {
                    return "?";
                }
                // The percentage is OffPeakUpload as a share of OffPeakData.
                return this.OffPeakUpload + " MB (" + Math.Round((this.OffPeakUploadProportion * 100), 2) + "%)";
            }
        }

        public int OffPeakDataTotal
        {
            get
            {
                return _offpeakdatatotal;
            }
            set
            {
                // Inside the equality check, only the values that divide by or read this total are
                // notified.
                if (_offpeakdatatotal != value)
                {
                    _offpeakdatatotal = value;
                    this.NotifyPropertyChanged("OffPeakDataTotal");
                    this.NotifyPropertyChanged("OffPeakDataPercentage");
                    this.NotifyPropertyChanged("OffPeakDownloadProportion");
                    this.NotifyPropertyChanged("OffPeakDownloadText");
                    this.NotifyPropertyChanged("OffPeakUploadProportion");
                    this.NotifyPropertyChanged("OffPeakUploadText");
                }
                // These notifications run even when the value is unchanged. The off-peak flag and
                // the peak label wording both depend on whether this total is zero.
                this.NotifyPropertyChanged("HasOffPeakData");
                this.NotifyPropertyChanged("PeakDataLabel");
                this.NotifyPropertyChanged("TargetPeakLabel");
                this.NotifyPropertyChanged("PeakDownloadLabel");
                this.NotifyPropertyChanged("PeakUploadLabel");
                this.NotifyPropertyChanged("OffPeakDataText");
                this.NotifyPropertyChanged("OffPeakTarget");
                this.NotifyPropertyChanged("OffPeakTargetText");
            }
        }

        public bool HasOffPeakData
        {
            get
            {
                // A nonzero off-peak allowance means off-peak data exists. Before the first update
                // the flag is forced true, so the full layout shows with "?" placeholders.
                return OffPeakDataTotal != 0 || !App.Updated;
            }
        }

        public bool HasNoOffPeakData
        {
            get
            {
                return !this.HasOffPeakData;
            }
        }
        public bool HasPeakDownloadUploadData
        {
            get
            {
                // The && binds tighter than ||, so this reads as (download and upload both
                // nonzero) or not yet updated. A download figure alone, with an upload of 0,
                // counts as no data.
                return PeakDownload != 0 && PeakUpload != 0 || !App.Updated;
            }
        }
        public bool HasNoPeakDownloadUploadData
        {
            get
            {
                return !this.HasPeakDownloadUploadData;
            }
        }
        public bool HasOffPeakDownloadUploadData
        {

            get
            {
                // Same rule as the peak flag, applied to the off-peak download and upload figures.
                return OffPeakDownload != 0 && OffPeakUpload != 0 || !App.Updated;
            }
        }
        public bool HasNoOffPeakDownloadUploadData
        {
            get
            {
                return !this.HasOffPeakDownloadUploadData;
            }
        }

        // In MB's
        public int OffPeakData
        {
            get
            {
                return _offpeakdata;
            }
            set
            {
                if (_offpeakdata != value)
                {
                    // The off-peak shares and target read OffPeakData, so they are notified along
                    // with it.
                    _offpeakdata = value;
                    this.NotifyPropertyChanged("OffPeakData");
                    this.NotifyPropertyChanged("OffPeakDataPercentage");
                    this.NotifyPropertyChanged("OffPeakDataText");
                    this.NotifyPropertyChanged("OffPeakDownloadProportion");
                    this.NotifyPropertyChanged("OffPeakDownloadText");
                    this.NotifyPropertyChanged("OffPeakUploadProportion");
                    this.NotifyPropertyChanged("OffPeakUploadText");
                    this.NotifyPropertyChanged("OffPeakTarget");
                    this.NotifyPropertyChanged("OffPeakTargetText");
                }
            }
        }
        public string OffPeakDataText
        {
            get
            {
                // The "?" check runs first. Before an update HasOffPeakData is forced true, so the
                // not-applicable branch can only be reached after data has arrived.
                if (!App.Updated)
                {
                    return "?";
                }
                if (!HasOffPeakData)
                {
                    return Resources.NotApplicable;
                }

                return this.OffPeakData + "/" + this.OffPeakDataTotal + " MB (" + Math.Round((this.OffPeakDataPercentage * 100), 2) + "%)";
            }
        }

        public double PeakDataPercentage
        {
            get
            {
                // A zero allowance gives 0 instead of dividing by zero. Example: 40000 of 100000
                // gives 0.4.
                return this.PeakDataTotal == 0 ? 0 : ((double)PeakData / (double)PeakDataTotal);
            }
        }
        public double OffPeakDataPercentage
        {
            get
            {
                // Same zero guard as the peak percentage, applied to the off-peak allowance.
                return this.OffPeakDataTotal == 0 ? 0 : ((double)OffPeakData / (double)OffPeakDataTotal);
            }
        }

        public double PeakDownloadProportion
        {
            get
            {
                // Gives the share of PeakData that was downloaded, with 0 when PeakData is 0.
                // Example: PeakData 1000 with 800 downloaded gives 0.8. The download and upload
                // shares need not add up to 1.
                return this.PeakData == 0 ? 0 : ((double)PeakDownload / (double)PeakData);
            }
        }
        public double PeakUploadProportion
        {
            get
            {
                // Gives the upload share of PeakData, guarded against zero in the same way.
                return this.PeakData == 0 ? 0 : ((double)PeakUpload / (double)PeakData);
            }
        }

        public double OffPeakDownloadProportion
        {
            get
            {
                // Gives the share of OffPeakData that was downloaded, with 0 when OffPeakData is
                // 0.
                return this.OffPeakData == 0 ? 0 : ((double)OffPeakDownload / (double)OffPeakData);
            }
        }
        public double OffPeakUploadProportion
        {
            get
            {
                // Gives the upload share of OffPeakData, guarded against zero in the same way.
                return this.OffPeakData == 0 ? 0 : ((double)OffPeakUpload / (double)OffPeakData);
            }
        }

        /// <summary>
        /// In MB's of targets for Data
        /// </summary>
        public double PeakTarget
        {
            get
            {
                // Before the first update the target is 0 rather than a value computed from empty
                // fields.
                if (!App.Updated)
                {
                    return 0;
                }
                // Divides the MB still available by the days still left. Example: 100000 allowed,
                // 40000 used, TimeElapsed 0.3333, 30 days: 60000 / (0.6667 × 30 = 20) gives 3000
                // MB per day. When the divisor is 0, double division gives Infinity (or NaN if
                // nothing remains) rather than an exception.
                double d = (this.PeakDataTotal - this.PeakData) / ((1 - this.TimeElapsed) * this.PeriodDays);
                // Clamps an overspent allowance, which gives a negative remainder, to a target of
                // 0.
                return Math.Max(d, 0);
            }
        }
        public string PeakTargetText
        {
            get
            {
                if (!App.Updated)
                {
                    return "?";
                }

                // Rounds to whole MB and fills Resources.MBPerDay with the result.
                return String.Format(Resources.MBPerDay, Math.Round(this.PeakTarget));
            }
        }

        /// <summary>
        /// In MB's of targets for Data
        /// </summary>
        public double OffPeakTarget
        {
            get
            {
                if (!App.Updated)
                {
                    return 0;
                }

                // Uses the same remaining-MB-per-remaining-day formula as PeakTarget, applied to
                // the off-peak allowance and usage.
                return Math.Max((this.OffPeakDataTotal - this.OffPeakData) / ((1 - this.TimeElapsed) * this.PeriodDays), 0);
            }
        }
        public string OffPeakTargetText
        {
            get
            {
                if (!App.Updated)
                {
                    return "?";
                }

                // After an update, a plan without an off-peak allowance shows the not-applicable
                // text instead of a target.
                if (!HasOffPeakData)
                {
                    return Resources.NotApplicable;
                }

                return String.Format(Resources.MBPerDay, Math.Round(this.OffPeakTarget));
            }
        }

        public string PeakDataLabel
        {
            get
            {
                // With no off-peak allowance, the peak figures are the whole usage, so the label
                // uses the general "usage" wording. The OffPeakDataTotal setter raises a
                // notification for this label.
                if (!this.HasOffPeakData)
                {
                    return Resources.UsageTotal;
                }
                return Resources.PeakTotal;
            }
        }
        public string TargetPeakLabel
        {
            get
            {
                // Switches between the general and the peak wording in the same way as
                // PeakDataLabel.
                if (!this.HasOffPeakData)
                {
                    return Resources.TargetUsage;
                }
                return Resources.TargetPeak;
            }
        }
        public string PeakDownloadLabel
        {
            get
            {
                // Uses the same wording switch for the download label.
                if (!this.HasOffPeakData)
                {
                    return Resources.UsageDownload;
                }
                return Resources.PeakDownload;
            }
        }
        public string PeakUploadLabel
        {
            get
            {
                // Uses the same wording switch for the upload label.
                if (!this.HasOffPeakData)
                {
                    return Resources.UsageUpload;
                }
                return Resources.PeakUpload;
            }
        }
        public string OffPeakDownloadLabel
        {
            get
            {
                // Always returns the same resource string, since off-peak labels have no
                // alternative wording.
                return Resources.OffPeakDownload;
            }
        }
        public string OffPeakUploadLabel
        {
            get
            {
                return Resources.OffPeakUpload;
            }
        }

        public override string ToString()
        {
            // Without data, the whole summary is the single no-data message.
            if (!HasData)
            {
                return Resources.ClipboardNoData;
            }
            else
            {
                var sb = new StringBuilder();

                // The header gives the current date plus the period dates and the elapsed text.
                // These come from the same getters the view binds to, so the conversions and "?"
                // placeholders are the same.
                sb.AppendLine(Resources.ClipboardLastUpdated + ": " + this.CurrentDate.ToShortDateString() + " " + this.CurrentDate.ToShortTimeString());
                sb.AppendLine("  " + Resources.ClipboardPeriodStartDate + ": " + this.PeriodStartDate.ToShortDateString());
                sb.AppendLine("  " + Resources.ClipboardPeriodEndDate + ": " + this.PeriodEndDate.ToShortDateString());
                sb.AppendLine("  " + Resources.ClipboardTimeElapsed + ": " + this.TimeElapsedText);
                sb.AppendLine();
                // With off-peak data, the summary splits into peak and off-peak sections.
                // Otherwise the peak figures are reported as the total usage.
                if (this.HasOffPeakData)
                {
                    sb.AppendLine(Resources.ClipboardPeakTotal + ": " + this.PeakDataText);
                    if (HasPeakDownloadUploadData)
                    {
                        sb.AppendLine("  " + Resources.ClipboardPeakDownload + ": " + this.PeakDownloadText);
                        sb.AppendLine("  " + Resources.ClipboardPeakUpload + ": " + this.PeakUploadText);
                    }
                    sb.AppendLine();
                    sb.AppendLine(Resources.ClipboardOffPeakTotal + ": " + this.OffPeakDataText);
                    if (HasOffPeakDownloadUploadData)
                    {
                        sb.AppendLine("  " + Resources.ClipboardOffPeakDownload + ": " + this.OffPeakDownloadText);
                        sb.AppendLine("  " + Resources.ClipboardOffPeakUpload + ": " + this.OffPeakUploadText);
                    }
                }
                else
                {
                    sb.AppendLine(Resources.ClipboardUsageTotal + ": " + this.PeakDataText);

                    if (HasPeakDownloadUploadData)
                    {
                        sb.AppendLine("  " + Resources.ClipboardUsageDownload + ": " + this.PeakDownloadText);
                        sb.AppendLine("  " + Resources.ClipboardUsageUpload + ": " + this.PeakUploadText);
                    }
                }

                // The target lines appear only when App.ShowTargets is set.
                if (App.ShowTargets)
                {
                    sb.AppendLine();
                    if (this.HasOffPeakData)
                    {
                        sb.AppendLine(Resources.ClipboardPeakTarget + ": " + this.PeakTargetText);
                        sb.AppendLine(Resources.ClipboardOffPeakTarget + ": " + this.OffPeakTargetText);
                    }
                    else
                    {
                        sb.AppendLine(Resources.ClipboardUsageTarget + ": " + this.PeakTargetText);
                    }
                }

                // TrimEnd strips the line break left by the last AppendLine, so the text ends on
                // its final figure.
                return sb.ToString().TrimEnd();
            }
        }
        #endregion

    }
}
