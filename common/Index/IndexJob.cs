using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;
using priteZaCommon.Model;

namespace priteZaCommon.DTO
{
    [DataContract]
    public enum IndexJobScheduleEnum
    {
        [EnumMember] Daily,
        [EnumMember] Weekly,
        [EnumMember] Monthly
    }

    [DataContract]
    public enum IndexJobStatus
    {
        [EnumMember] Idle,
        [EnumMember] Running,
        [EnumMember] Cancelling,
        [EnumMember] Cancelled,
        [EnumMember] Stopped,
        [EnumMember] Complete
    }

    /// <summary>
    /// A scheduled index maintenance job: which databases (SelectedDatabases, "ss:server:dbname;"
    /// entries), when it runs, which indexes it ignores, and the server conditions that pause or
    /// stop it. Saved as a file in the jobs folder and sent across the service as is.
    /// </summary>
    [DataContract]
    public class IndexJob : INotifyPropertyChanged
    {
        private string _name;
        private IndexJobStatus _status;
        private bool _isRunning;
        private int _historicExecutionsCount;
        private List<IndexJobExecution> _historicExecutions = new List<IndexJobExecution>();
        private DateTime? _startDateTime;

        public event PropertyChangedEventHandler PropertyChanged;

        public IndexJob()
        {
        }

        public IndexJob(string id)
        {
            Id = id;
        }

        [DataMember] public string Id { get; set; }

        [DataMember]
        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        [DataMember] public bool Enabled { get; set; }
        [DataMember] public IndexJobScheduleEnum ScheduleType { get; set; }
        [DataMember] public int StartHour { get; set; }
        [DataMember] public int StartMinute { get; set; }
        /// <summary>The start time as the time picker holds it; until set, today at StartHour:StartMinute.</summary>
        [DataMember]
        public DateTime StartDateTime
        {
            get => _startDateTime ?? DateTime.Today.AddHours(StartHour).AddMinutes(StartMinute);
            set => _startDateTime = value;
        }

        /// <summary>Day name for weekly jobs, e.g. "Saturday".</summary>
        [DataMember] public string WeeklyDay { get; set; } = "Monday";
        /// <summary>Day of the month, as text ("1" to "31"), used when MonthlyUseDate is set.</summary>
        [DataMember] public string MonthlyDate { get; set; } = "1";
        /// <summary>Day name for monthly jobs that run on the first such day of the month.</summary>
        [DataMember] public string MonthlyDay { get; set; } = "Monday";
        [DataMember] public bool MonthlyUseDate { get; set; }
        [DataMember] public int MaxDurationMinutes { get; set; }
        [DataMember] public string ObjectsDesc { get; set; }
        [DataMember] public string SelectedDatabases { get; set; } = "";
        [DataMember] public int DatabaseCount { get; set; }
        [DataMember] public DefragActionType DefragType { get; set; } = DefragActionType.Auto;
        [DataMember] public int RebuildThreshold { get; set; } = 30;
        [DataMember] public int ReorganizeThreshold { get; set; } = 10;
        [DataMember] public bool OnlineRebuild { get; set; }
        [DataMember] public bool SortInTempDb { get; set; }
        [DataMember] public bool RunPostDefragAnalysis { get; set; }
        [DataMember] public int IgnoreMinMb { get; set; }
        [DataMember] public int IgnoreMaxMb { get; set; }
        [DataMember] public int IgnoreModifyOpWithinMins { get; set; }
        [DataMember] public bool IgnoreNoUserOperations { get; set; }
        [DataMember] public int StopActiveRequests { get; set; }
        [DataMember] public int StopActiveTransactions { get; set; }
        [DataMember] public int StopConnectedSessions { get; set; }
        [DataMember] public int StopInstanceCpuOverPc { get; set; }
        [DataMember] public int StopInstanceCpuOverMinutes { get; set; }
        [DataMember] public int StopServerCpuOverPc { get; set; }
        [DataMember] public int StopServerCpuOverMinutes { get; set; }
        [DataMember] public int StopTranLogFillPc { get; set; }
        [DataMember] public int PausePeriodMinutes { get; set; }
        [DataMember] public DateTime? LastRunTime { get; set; }

        [DataMember]
        public IndexJobStatus Status
        {
            get => _status;
            set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                if (_isRunning == value) return;
                _isRunning = value;
                OnPropertyChanged(nameof(IsRunning));
            }
        }

        /// <summary>Filled from the job's history file when the history is loaded; not saved with the job.</summary>
        [DataMember]
        public List<IndexJobExecution> HistoricExecutions
        {
            get => _historicExecutions;
            set
            {
                _historicExecutions = value;
                OnPropertyChanged(nameof(HistoricExecutions));
            }
        }

        [DataMember]
        public int HistoricExecutionsCount
        {
            get => _historicExecutionsCount;
            set
            {
                if (_historicExecutionsCount == value) return;
                _historicExecutionsCount = value;
                OnPropertyChanged(nameof(HistoricExecutionsCount));
            }
        }

        public string ScheduleDesc { get; private set; }
        public DateTime? NextRunTime { get; private set; }

        /// <summary>
        /// Recomputes the schedule text and the next run time from the schedule fields, e.g.
        /// "Weekly, on Saturday @ 22:00".
        /// </summary>
        public void UpdateDescFields()
        {
            var time = new TimeSpan(StartHour, StartMinute, 0).ToString(@"hh\:mm");
            switch (ScheduleType)
            {
                case IndexJobScheduleEnum.Weekly:
                    ScheduleDesc = "Weekly, on " + WeeklyDay + " @ " + time;
                    break;
                case IndexJobScheduleEnum.Monthly:
                    ScheduleDesc = MonthlyUseDate
                        ? "Monthly, on day " + MonthlyDate + " @ " + time
                        : "Monthly, on the first " + MonthlyDay + " @ " + time;
                    break;
                default:
                    ScheduleDesc = "Daily @ " + time;
                    break;
            }

            NextRunTime = Enabled ? GetNextRunTime(DateTime.Now) : (DateTime?)null;
            OnPropertyChanged(nameof(ScheduleDesc));
            OnPropertyChanged(nameof(NextRunTime));
        }

        /// <summary>
        /// The first time after <paramref name="after"/> at which the schedule fires: every day at
        /// StartHour:StartMinute, every WeeklyDay at that time, or each month on day MonthlyDate
        /// (the month's last day when it is shorter) or on the first MonthlyDay of the month.
        /// </summary>
        public DateTime GetNextRunTime(DateTime after)
        {
            var startOfDay = after.Date;
            switch (ScheduleType)
            {
                case IndexJobScheduleEnum.Weekly:
                {
                    var day = ParseDay(WeeklyDay);
                    for (int i = 0; i <= 7; i++)
                    {
                        var candidate = startOfDay.AddDays(i).AddHours(StartHour).AddMinutes(StartMinute);
                        if (candidate.DayOfWeek == day && candidate > after) return candidate;
                    }
                    break;
                }
                case IndexJobScheduleEnum.Monthly:
                {
                    var month = new DateTime(after.Year, after.Month, 1);
                    for (int i = 0; i <= 2; i++)
                    {
                        var candidate = MonthlyRunDate(month.AddMonths(i)).AddHours(StartHour).AddMinutes(StartMinute);
                        if (candidate > after) return candidate;
                    }
                    break;
                }
                default:
                {
                    var candidate = startOfDay.AddHours(StartHour).AddMinutes(StartMinute);
                    return candidate > after ? candidate : candidate.AddDays(1);
                }
            }

            throw new InvalidOperationException("No run time found for job " + Name);
        }

        private DateTime MonthlyRunDate(DateTime firstOfMonth)
        {
            if (MonthlyUseDate)
            {
                int day = int.TryParse(MonthlyDate, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : 1;
                day = Math.Max(1, Math.Min(day, DateTime.DaysInMonth(firstOfMonth.Year, firstOfMonth.Month)));
                return firstOfMonth.AddDays(day - 1);
            }

            var weekDay = ParseDay(MonthlyDay);
            var date = firstOfMonth;
            while (date.DayOfWeek != weekDay) date = date.AddDays(1);
            return date;
        }

        private static DayOfWeek ParseDay(string day)
        {
            if (Enum.TryParse(day, true, out DayOfWeek result)) return result;
            throw new FormatException("Not a day of the week: " + day);
        }

        /// <summary>
        /// The (server, database) pairs named by SelectedDatabases, e.g. "ss:S1:dbSales;ss:S1:dbHR;"
        /// gives (S1, Sales) and (S1, HR).
        /// </summary>
        public List<KeyValuePair<string, string>> GetSelectedDatabaseList()
        {
            var result = new List<KeyValuePair<string, string>>();
            foreach (var entry in (SelectedDatabases ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!entry.StartsWith("ss:")) continue;
                int dbMarker = entry.LastIndexOf(":db", StringComparison.Ordinal);
                if (dbMarker < 3) continue;
                result.Add(new KeyValuePair<string, string>(entry.Substring(3, dbMarker - 3), entry.Substring(dbMarker + 3)));
            }

            return result;
        }

        /// <summary>A copy to save to the job's file, whose history is kept in a file of its own.</summary>
        internal IndexJob CopyWithoutHistory()
        {
            var copy = (IndexJob)MemberwiseClone();
            copy.PropertyChanged = null;
            copy._historicExecutions = null;
            return copy;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The options an index run works with, wrapped around its job so that a manual run (a job
    /// made on the fly) and a scheduled one are handled alike.
    /// </summary>
    [DataContract]
    public class IndexJobState
    {
        public IndexJobState()
        {
        }

        public IndexJobState(IndexJob job)
        {
            Job = job;
        }

        [DataMember] public IndexJob Job { get; set; }
    }

    /// <summary>One run of a job: when it ran, how it ended and the name of its log file.</summary>
    [DataContract]
    public class IndexJobExecution
    {
        [DataMember] public DateTime StartTime { get; set; }
        [DataMember] public DateTime? EndTime { get; set; }
        [DataMember] public IndexJobStatus Status { get; set; }
        [DataMember] public int IndexesAnalyzed { get; set; }
        [DataMember] public int IndexesDefragmented { get; set; }
        /// <summary>File name of the run's log, in the job's "logs" folder.</summary>
        [DataMember] public string FileName { get; set; }
    }

    public class FragmentIndexArgs : EventArgs
    {
        public FragmentIndex Index { get; set; }
    }

    public class IndexJobArgs : EventArgs
    {
        public IndexJob Job { get; set; }
    }

    public class TotalIndexesArgs : EventArgs
    {
        public int TotalIndexes { get; set; }
    }
}
