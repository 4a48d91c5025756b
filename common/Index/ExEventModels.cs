using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;

namespace priteZaCommon.Interfaces
{
    /// <summary>A server or database whose extended event sessions can be watched.</summary>
    public interface IExEventsProducer
    {
        string Name { get; }
        string ConnectionString { get; }
        ExEvents ExEvents { get; }
    }
}

namespace priteZaCommon.Model
{
    /// <summary>One extended event read from a session's ring buffer.</summary>
    [DataContract]
    public class ExEvent
    {
        /// <summary>Name of the producer (server or database) the event came from.</summary>
        [DataMember] public string ServerName { get; set; }
        [DataMember] public string SessionName { get; set; }
        [DataMember] public string EventName { get; set; }
        [DataMember] public DateTime Timestamp { get; set; }
        /// <summary>Microseconds, when the event has a duration.</summary>
        [DataMember] public long? Duration { get; set; }
        [DataMember] public string BatchText { get; set; }
        [DataMember] public string DatabaseName { get; set; }
        [DataMember] public string NtUserName { get; set; }
        [DataMember] public string PlanHandle { get; set; }
        [DataMember] public string PlanXml { get; set; }
        /// <summary>Every field and action of the event, one "name: value" a line.</summary>
        [DataMember] public string PropertiesString { get; set; }

        public bool HasAttemptedPlanLookup { get; set; }

        public bool HasPlanHandle => !string.IsNullOrEmpty(PlanHandle);
    }

    /// <summary>The definition of an event session on the server.</summary>
    public class ExEventsServerSession
    {
        public string Name { get; set; }
        public bool IsRunning { get; set; }
    }

    /// <summary>
    /// An extended event session as the profiler shows it. Events arrive on EventQueue from any
    /// thread; UpdateEventCollection, run on the UI thread, moves them to the bound EventCollection.
    /// </summary>
    public class ExEventsSession : INotifyPropertyChanged
    {
        /// <summary>Most events kept in EventCollection; older ones are dropped.</summary>
        public const int MaxEventsShown = 10000;

        private static long _exEventsReceivedCount;
        private string _status;
        private bool _isConnected;
        private long _shortcutDurationMilliseconds;

        public event PropertyChangedEventHandler PropertyChanged;

        public ExEventsSession(string producerName, string sessionName)
        {
            ProducerName = producerName;
            Name = sessionName;
            Status = "Disconnected";
        }

        /// <summary>Events received by every session since the program started.</summary>
        public static long ExEventsReceivedCount => Interlocked.Read(ref _exEventsReceivedCount);

        public string ProducerName { get; }
        public string Name { get; }
        public ExEventsServerSession SmoSession { get; set; }
        public List<string> PublishedActionNamesList { get; set; } = new List<string>();
        public ConcurrentQueue<ExEvent> EventQueue { get; } = new ConcurrentQueue<ExEvent>();
        public ObservableCollection<ExEvent> EventCollection { get; } = new ObservableCollection<ExEvent>();
        public bool UserRequestDisconnect { get; private set; }
        public long ShortcutDurationMicroseconds { get; set; }

        public long ShortcutDurationMilliseconds
        {
            get => _shortcutDurationMilliseconds;
            set
            {
                if (_shortcutDurationMilliseconds == value) return;
                _shortcutDurationMilliseconds = value;
                OnPropertyChanged(nameof(ShortcutDurationMilliseconds));
            }
        }

        public string Status
        {
            get => _status;
            set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected == value) return;
                _isConnected = value;
                if (value) UserRequestDisconnect = false;
                OnPropertyChanged(nameof(IsConnected));
            }
        }

        /// <summary>Queues an event for display; ignored while the session is not connected.</summary>
        public void Receive(ExEvent exEvent)
        {
            if (!IsConnected) return;
            Interlocked.Increment(ref _exEventsReceivedCount);
            EventQueue.Enqueue(exEvent);
        }

        /// <summary>Moves the queued events to EventCollection, keeping at most MaxEventsShown.</summary>
        public void UpdateEventCollection()
        {
            while (EventQueue.TryDequeue(out var exEvent))
                EventCollection.Add(exEvent);
            while (EventCollection.Count > MaxEventsShown)
                EventCollection.RemoveAt(0);
        }

        /// <summary>Stops showing events. <paramref name="userRequest"/> marks a disconnect the user asked for, which is not undone by switching views.</summary>
        public void Disconnect(bool userRequest)
        {
            UserRequestDisconnect = userRequest;
            IsConnected = false;
            Status = "Disconnected";
        }

        public void DisconnectIfNecessary(bool userRequest)
        {
            if (IsConnected) Disconnect(userRequest);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace priteZaCommon.Model.Sql
{
    /// <summary>An event of a session's definition, with its filter.</summary>
    [DataContract]
    public class ExEventsSessionEvent
    {
        /// <summary>"package.event", e.g. "sqlserver.sp_statement_completed".</summary>
        [DataMember] public string EventName { get; set; }
        [DataMember] public string PredicateExpression { get; set; }
        [DataMember] public string SessionName { get; set; }
    }

    /// <summary>The event sessions of one producer, and where their received events go.</summary>
    public class ExEvents
    {
        public ExEvents()
        {
        }

        public ExEvents(Interfaces.IExEventsProducer producer)
        {
            ExEventsProducer = producer;
        }

        public Interfaces.IExEventsProducer ExEventsProducer { get; set; }

        public AsyncObservableCollection<ExEventsSession> ExSessionsCollection { get; } = new AsyncObservableCollection<ExEventsSession>();

        /// <summary>Hands an event to the session it belongs to (by session name).</summary>
        public void OnExEventReceived(ExEvent exEvent)
        {
            if (exEvent == null) return;
            if (exEvent.ServerName != null && ExEventsProducer?.Name != null && exEvent.ServerName != ExEventsProducer.Name) return;
            var session = ExSessionsCollection.ToList().FirstOrDefault(s => s.Name == exEvent.SessionName);
            session?.Receive(exEvent);
        }
    }
}
