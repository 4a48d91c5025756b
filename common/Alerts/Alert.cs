/*
 * Holds one alert's data for data-contract serialization and for data binding. The identity,
 * trigger and threshold fields are plain auto-properties. Status, stop time, description, detected
 * value, comment and the two issue fields go through Set, so views bound to an alert see those
 * changes as they happen.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using priteZaCommon.DTO;
using priteZaCommon.Vm;

namespace priteZaCommon
{
    /// <summary>
    /// One raised alert: which trigger fired on which instance, at what priority ("Major" or
    /// "Minor"), when it started and stopped, and whether the user cleared it.
    /// </summary>
    [DataContract]
    public class Alert : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields of the notifying properties. Assign through the property, not the field,
        /// or no PropertyChanged is raised and bound views keep the old value.
        /// </summary>
        private AlertStatus _status;
        private DateTime? _stoppedTime;
        private string _description;
        private string _detectedValue;
        private string _comment;
        private string _jiraId;
        private string _jiraUrl;

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember] public int AlertId { get; set; }
        [DataMember] public string UniqueId { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Instance { get; set; }
        [DataMember] public InstanceType InstanceType { get; set; }
        [DataMember] public string Priority { get; set; }
        [DataMember] public string Threshold { get; set; }
        [DataMember] public DateTime StartedTime { get; set; }
        [DataMember] public Trigger Trigger { get; set; }

        /// <summary>
        /// The alerter that raised it; not stored.
        /// </summary>
        public AlerterVM Alerter { get; set; }

        [DataMember]
        public AlertStatus Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        [DataMember]
        public DateTime? StoppedTime
        {
            get => _stoppedTime;
            set => Set(ref _stoppedTime, value);
        }

        [DataMember]
        public string Description
        {
            get => _description;
            set => Set(ref _description, value);
        }

        [DataMember]
        public string DetectedValue
        {
            get => _detectedValue;
            set => Set(ref _detectedValue, value);
        }

        [DataMember]
        public string Comment
        {
            get => _comment;
            set => Set(ref _comment, value);
        }

        [DataMember]
        public string JiraId
        {
            get => _jiraId;
            set => Set(ref _jiraId, value);
        }

        [DataMember]
        public string JiraUrl
        {
            get => _jiraUrl;
            set => Set(ref _jiraUrl, value);
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter passes only the
        /// field and the value, and the event names the property that changed.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // The static object.Equals copes with null on either side, so setting the same value
            // again, including null over null, raises no event.
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
