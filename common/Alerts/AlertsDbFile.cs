/*
 * Keeps one in-memory list of alerts per file path, loaded from the XML file when the object is
 * first opened and written back in full after every change. Open normalizes the path and gives
 * every caller the same object from a static map, so all writers share one list and one lock.
 * SaveAlerts and the clear methods change the list and then rewrite the file under that lock. The
 * history queries filter the list under the same lock and return a new list inside an already
 * completed task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using priteZaCommon.DTO;

namespace priteZaCommon
{
    /// <summary>
    /// The local alert history ("alerts.db" in the app-data folder, a DataContract XML file) of
    /// every instance monitored in direct mode. One object per file, shared by all alerters.
    /// </summary>
    public class AlertsDbFile
    {
        public const string FileName = "alerts.db";
        /// <summary>
        /// Keyed by the normalized full path and compared case-insensitively, so two spellings of
        /// one folder that differ only in case share one object.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AlertsDbFile> Opened = new ConcurrentDictionary<string, AlertsDbFile>(StringComparer.OrdinalIgnoreCase);
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(List<Alert>));

        private readonly string _filePath;
        private readonly object _lock = new object();
        private readonly List<Alert> _alerts;

        /// <summary>
        /// The whole list is read at once. A file that can't be read as a list of alerts throws out
        /// of this constructor, and so out of Open.
        /// </summary>
        private AlertsDbFile(string filePath)
        {
            _filePath = filePath;
            if (System.IO.File.Exists(filePath))
            {
                using (var stream = System.IO.File.OpenRead(filePath))
                {
                    _alerts = (List<Alert>)Serializer.ReadObject(stream);
                }
            }
            else
            {
                _alerts = new List<Alert>();
            }
        }

        /// <summary>
        /// GetOrAdd may run the constructor more than once when two calls race, but only one object
        /// is kept, and that object is returned to every caller.
        /// </summary>
        public static AlertsDbFile Open(string folder)
        {
            Directory.CreateDirectory(folder);
            var path = Path.GetFullPath(Path.Combine(folder, FileName));
            return Opened.GetOrAdd(path, p => new AlertsDbFile(p));
        }

        /// <summary>
        /// Stores new alerts (AlertId 0 gets the next id) and replaces stored ones of the same id.
        /// </summary>
        public void SaveAlerts(IEnumerable<Alert> alerts)
        {
            lock (_lock)
            {
                foreach (var alert in alerts)
                {
                    // AlertId 0 means the alert is unsaved. The next id is one above the largest
                    // stored id: stored ids 1, 4 and 2 give 5, and an empty list starts at 1. The
                    // new id is written onto the caller's object.
                    if (alert.AlertId == 0)
                    {
                        alert.AlertId = _alerts.Count == 0 ? 1 : _alerts.Max(x => x.AlertId) + 1;
                    }
                    // An alert whose id is already stored replaces that entry at the same
                    // position. A newly numbered alert can't match any stored id, so it is
                    // appended.
                    var i = _alerts.FindIndex(x => x.AlertId == alert.AlertId);
                    if (i >= 0)
                    {
                        _alerts[i] = alert;
                    }
                    else
                    {
                        _alerts.Add(alert);
                    }
                }
                // The file is written once per batch, after all alerts are in, and still inside
                // the lock so that no other change runs during the write.
                Save();
            }
        }

        /// <summary>
        /// The instance's alerts that started between the two times (either may be open-ended),
        /// oldest first.
        /// </summary>
        public Task<List<Alert>> GetAlertsHistory(string instance, InstanceType instanceType, DateTime? startTime, DateTime? endTime)
        {
            lock (_lock)
            {
                // Both bounds are inclusive. For example, a start of 10:00 with no end returns
                // every alert of the instance that started at 10:00 or later.
                return Task.FromResult(_alerts.Where(x => x.InstanceType == instanceType &&
                                                          string.Equals(x.Instance, instance, StringComparison.OrdinalIgnoreCase) &&
                                                          (startTime == null || x.StartedTime >= startTime) &&
                                                          (endTime == null || x.StartedTime <= endTime))
                    .OrderBy(x => x.StartedTime).ToList());
            }
        }

        /// <summary>
        /// Alerts of all instances from the last seven days, newest first.
        /// </summary>
        public Task<List<Alert>> GetEnterpriseAlertsHistory()
        {
            // The cut-off is taken once from local time, before the lock, and StartedTime is
            // compared with it as stored.
            var since = DateTime.Now.AddDays(-7);
            lock (_lock)
            {
                return Task.FromResult(_alerts.Where(x => x.StartedTime >= since)
                    .OrderByDescending(x => x.StartedTime).ToList());
            }
        }

        /// <summary>
        /// Marks every alert of every instance cleared.
        /// </summary>
        public void ClearAllAlerts()
        {
            ClearWhere(x => true);
        }

        public void ClearAllAlerts(string instance, InstanceType instanceType)
        {
            ClearWhere(x => x.InstanceType == instanceType && string.Equals(x.Instance, instance, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Status is changed on the stored objects themselves, so lists returned earlier by the
        /// history queries, which hold the same objects, also show Cleared. The file is rewritten
        /// even when nothing matched.
        /// </summary>
        private void ClearWhere(Func<Alert, bool> match)
        {
            lock (_lock)
            {
                foreach (var alert in _alerts.Where(match))
                {
                    alert.Status = AlertStatus.Cleared;
                }
                Save();
            }
        }

        /// <summary>
        /// The whole list goes to a .tmp file beside the real one. If serializing throws, the old
        /// file stays as it was, with a partial .tmp file next to it.
        /// </summary>
        private void Save()
        {
            var tmp = _filePath + ".tmp";
            using (var stream = System.IO.File.Create(tmp))
            {
                Serializer.WriteObject(stream, _alerts);
            }
            if (System.IO.File.Exists(_filePath))
            {
                System.IO.File.Delete(_filePath);
            }
            System.IO.File.Move(tmp, _filePath);
        }
    }
}
