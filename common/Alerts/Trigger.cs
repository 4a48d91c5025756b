using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// One alert rule of one instance: when it is evaluated (Enabled), its Major and Minor
    /// thresholds ("over" or "under" them, see LessThanMoreThan), how often an alert may be raised
    /// again (Frequency, minutes) and whom each priority notifies.
    /// </summary>
    [DataContract]
    public class Trigger
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public TriggerCategory Category { get; set; }
        [DataMember] public bool Enabled { get; set; }

        /// <summary>
        /// Re-occurring alert interval in minutes: a trigger that fires again within this time of
        /// its last alert at the same priority raises no new alert.
        /// </summary>
        [DataMember] public int Frequency { get; set; }

        [DataMember] public bool ThresholdUsed { get; set; }
        [DataMember] public bool DurationUsed { get; set; }
        [DataMember] public double? MajorThreshold { get; set; }
        [DataMember] public double? MinorThreshold { get; set; }

        /// <summary>
        /// "under" fires below the threshold; anything else fires above it.
        /// </summary>
        [DataMember] public string LessThanMoreThan { get; set; } = "over";

        /// <summary>
        /// Comma-separated database names that database-level triggers skip.
        /// </summary>
        [DataMember] public string IgnoreDbList { get; set; }

        [DataMember] public string EmailAddressMajor { get; set; }
        [DataMember] public string EmailAddressMinor { get; set; }
        [DataMember] public bool SendEmail { get; set; }
        [DataMember] public bool SendEmailMinor { get; set; }
        [DataMember] public bool SendSlack { get; set; }
        [DataMember] public bool SendSlackMinor { get; set; }
        [DataMember] public bool SendPagerDutyMajor { get; set; }
        [DataMember] public bool SendPagerDutyMinor { get; set; }
        [DataMember] public bool WriteToEventLog { get; set; }
        [DataMember] public bool WriteToEventLogMinor { get; set; }

        [DataMember] public List<Recipient> MajorRecipients { get; set; } = new List<Recipient>();
        [DataMember] public List<Recipient> MinorRecipients { get; set; } = new List<Recipient>();
        [DataMember] public List<TriggerRecipientGroup> MajorRecipientGroups { get; set; } = new List<TriggerRecipientGroup>();
        [DataMember] public List<TriggerRecipientGroup> MinorRecipientGroups { get; set; } = new List<TriggerRecipientGroup>();

        [DataMember] public string SqlQuery { get; set; }
        [DataMember] public CustomAlertQueryType CustomQueryType { get; set; }
        [DataMember] public bool IsSqlQueryBoolType { get; set; }
        [DataMember] public int? QueryTimeoutSecs { get; set; } = 5;

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            LessThanMoreThan = "over";
            QueryTimeoutSecs = 5;
            MajorRecipients = new List<Recipient>();
            MinorRecipients = new List<Recipient>();
            MajorRecipientGroups = new List<TriggerRecipientGroup>();
            MinorRecipientGroups = new List<TriggerRecipientGroup>();
        }
    }

    [DataContract]
    public class Recipient
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public string AvailabilityType { get; set; }
    }

    [DataContract]
    public class RecipientGroup
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string AvailabilityType { get; set; }
        [DataMember] public List<Recipient> Members { get; set; } = new List<Recipient>();
    }

    /// <summary>
    /// A recipient group as a trigger refers to it.
    /// </summary>
    [DataContract]
    public class TriggerRecipientGroup
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
    }

    /// <summary>
    /// A recipient or a recipient group with a tick box; Email is the recipient's address or the
    /// group's name.
    /// </summary>
    public class SelectedRecipient : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public Recipient Recipient { get; set; }
        public RecipientGroup RecipientGroup { get; set; }

        public string Email => Recipient?.Email ?? RecipientGroup?.Name;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
