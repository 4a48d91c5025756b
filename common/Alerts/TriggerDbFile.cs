/*
 * Holds the whole local trigger configuration as one TriggerFileData object deserialized from XML
 * and guarded by one lock per object. TriggerDbFileLite loads the file once in its constructor and
 * offers read-only queries that copy lists out under the lock. TriggerDbFile adds one shared
 * object per path and the Update and Read gateways. Every change made in TriggerDbFile goes
 * through Update, which runs a delegate on the data and rewrites the entire file before it
 * releases the lock. After each change whose write succeeds, the file matches the data in memory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon
{
    /// <summary>
    /// Everything the local trigger file holds.
    /// </summary>
    [DataContract(Namespace = "")]
    public class TriggerFileData
    {
        /// <summary>
        /// These initializers cover a new, empty store. DataContractSerializer doesn't run them
        /// when it reads a file, so a member missing from the XML comes back null.
        /// </summary>
        [DataMember] public List<InstanceTriggers> Instances { get; set; } = new List<InstanceTriggers>();
        [DataMember] public List<HealthCheck> CustomHealthChecks { get; set; } = new List<HealthCheck>();
        [DataMember] public List<HealthCheck> CustomDbHealthChecks { get; set; } = new List<HealthCheck>();
        [DataMember] public List<Recipient> Recipients { get; set; } = new List<Recipient>();
        [DataMember] public List<RecipientGroup> RecipientGroups { get; set; } = new List<RecipientGroup>();
        [DataMember] public List<ServerGroup> ServerGroups { get; set; } = new List<ServerGroup>();
        [DataMember] public List<ServerGroupInstance> ServerGroupInstances { get; set; } = new List<ServerGroupInstance>();
        [DataMember] public List<ServerGroupUser> ServerGroupUsers { get; set; } = new List<ServerGroupUser>();
    }

    /// <summary>
    /// The triggers and database filters of one instance.
    /// </summary>
    [DataContract(Namespace = "")]
    public class InstanceTriggers
    {
        [DataMember] public string Instance { get; set; }
        [DataMember] public InstanceType InstanceType { get; set; }
        /// <summary>
        /// WriteTrigger keeps Name unique within this list, but WriteTriggers stores whatever list
        /// it is given.
        /// </summary>
        [DataMember] public List<Trigger> Triggers { get; set; } = new List<Trigger>();
        /// <summary>
        /// Database names added by WriteDbFilter, without duplicates when compared
        /// case-sensitively.
        /// </summary>
        [DataMember] public List<string> DbFilters { get; set; } = new List<string>();

        /// <summary>End of the instance's alert snooze, "yyyyMMddHHmmss".</summary>
        [DataMember] public string SnoozeEndTime { get; set; }
    }

    /// <summary>
    /// Read-only view of a trigger file, e.g. one copied from another machine, to copy its alert
    /// configuration from.
    /// </summary>
    public class TriggerDbFileLite
    {
        protected readonly string FilePath;
        protected readonly object FileLock = new object();
        /// <summary>
        /// Set only in the constructor. Every member reads or changes it while holding FileLock.
        /// </summary>
        protected TriggerFileData Data;

        public TriggerDbFileLite(string filePath)
        {
            FilePath = filePath;
            // A missing file gives empty data, so a viewer on a path with no file shows nothing.
            Data = Load(filePath);
        }

        public Task<List<string>> GetInstances(InstanceType instanceType)
        {
            lock (FileLock)
            {
                // Distinct compares names case-sensitively, so entries that differ only in case
                // both appear. OrderBy then sorts them with the current culture.
                return Task.FromResult(Data.Instances.Where(x => x.InstanceType == instanceType)
                    .Select(x => x.Instance).Distinct().OrderBy(x => x).ToList());
            }
        }

        public Task<List<Trigger>> GetTriggers(string instance, InstanceType instanceType)
        {
            lock (FileLock)
            {
                var entry = Find(instance, instanceType);
                // The caller gets a new list and can add or remove items without touching the
                // store, but the Trigger objects in it are the stored ones.
                return Task.FromResult(entry == null ? new List<Trigger>() : entry.Triggers.ToList());
            }
        }

        public Task<List<Recipient>> GetRecipients()
        {
            lock (FileLock)
            {
                return Task.FromResult(Data.Recipients.ToList());
            }
        }

        public Task<List<RecipientGroup>> GetRecipientGroups()
        {
            lock (FileLock)
            {
                return Task.FromResult(Data.RecipientGroups.ToList());
            }
        }

        /// <summary>
        /// Returns the first entry matching the type and the case-insensitive name. Callers must
        /// hold FileLock. It searches this object's Data.
        /// </summary>
        protected InstanceTriggers Find(string instance, InstanceType instanceType)
        {
            return Data.Instances.FirstOrDefault(x => x.InstanceType == instanceType &&
                                                      string.Equals(x.Instance, instance, StringComparison.OrdinalIgnoreCase));
        }

        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(TriggerFileData));

        /// <summary>
        /// Static, so the constructor can call it to fill Data.
        /// </summary>
        protected static TriggerFileData Load(string filePath)
        {
            if (!System.IO.File.Exists(filePath))
            {
                return new TriggerFileData();
            }
            using (var stream = System.IO.File.OpenRead(filePath))
            {
                return (TriggerFileData)Serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Writes to a temporary file first, so a failed write leaves the old file whole.
        /// </summary>
        protected void Save()
        {
            var tmp = FilePath + ".tmp";
            using (var stream = System.IO.File.Create(tmp))
            {
                Serializer.WriteObject(stream, Data);
            }
            // The old file is deleted before the move because File.Move fails when the target
            // exists. Between the two calls no file exists at FilePath.
            if (System.IO.File.Exists(FilePath))
            {
                System.IO.File.Delete(FilePath);
            }
            System.IO.File.Move(tmp, FilePath);
        }
    }

    /// <summary>
    /// The local trigger store ("trig.db" in the app-data folder, a DataContract XML file): each
    /// instance's triggers and database filters, the custom health checks, and the recipients and
    /// server groups of the local trigger manager. One object per file, shared by all alerters.
    /// </summary>
    public class TriggerDbFile : TriggerDbFileLite
    {
        public const string FileName = "trig.db";
        /// <summary>
        /// Every TriggerManager and alerter that opens the same folder works on the same data
        /// through this map.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TriggerDbFile> Opened = new ConcurrentDictionary<string, TriggerDbFile>(StringComparer.OrdinalIgnoreCase);

        private TriggerDbFile(string filePath) : base(filePath)
        {
        }

        /// <summary>
        /// A file that fails to deserialize throws from here, because the constructor loads it.
        /// </summary>
        public static TriggerDbFile Open(string folder)
        {
            Directory.CreateDirectory(folder);
            var path = Path.GetFullPath(Path.Combine(folder, FileName));
            return Opened.GetOrAdd(path, p => new TriggerDbFile(p));
        }

        /// <summary>
        /// Runs a change on the file's data under the lock and writes the file.
        /// </summary>
        public T Update<T>(Func<TriggerFileData, T> change)
        {
            lock (FileLock)
            {
                // The change runs on the live data. If it throws, Save is skipped but any edits
                // already made stay in memory and are written by the next Update. If Save throws,
                // the exception reaches the caller and the change also stays in memory.
                var result = change(Data);
                Save();
                return result;
            }
        }

        public T Read<T>(Func<TriggerFileData, T> read)
        {
            lock (FileLock)
            {
                // The value returned leaves the lock. The callers in these files copy lists with
                // ToList so that no live list escapes.
                return read(Data);
            }
        }

        /// <summary>
        /// Find searches Data while the new entry is added to the data argument. Every call here
        /// passes the d from Update, which is Data, so both refer to the same object.
        /// </summary>
        private InstanceTriggers GetOrAdd(TriggerFileData data, string instance, InstanceType instanceType)
        {
            var entry = Find(instance, instanceType);
            if (entry == null)
            {
                entry = new InstanceTriggers { Instance = instance, InstanceType = instanceType };
                data.Instances.Add(entry);
            }
            return entry;
        }

        /// <summary>
        /// Adds the trigger, or replaces the instance's trigger of the same name.
        /// </summary>
        public void WriteTrigger(string instance, InstanceType instanceType, Trigger trigger)
        {
            Update(d =>
            {
                var list = GetOrAdd(d, instance, instanceType).Triggers;
                // Trigger names compare case-sensitively here, unlike instance names.
                var i = list.FindIndex(x => x.Name == trigger.Name);
                if (i >= 0)
                {
                    list[i] = trigger;
                }
                else
                {
                    list.Add(trigger);
                }
                // The bool only gives Update a result type.
                return true;
            });
        }

        /// <summary>
        /// Replaces all of the instance's triggers with copies, so instances given the same
        /// triggers don't share them.
        /// </summary>
        public void WriteTriggers(string instance, InstanceType instanceType, IEnumerable<Trigger> triggers)
        {
            // The round trip makes deep copies outside the lock. Only the assignment of the copied
            // list runs inside Update.
            var copier = new DataContractSerializer(typeof(List<Trigger>));
            using (var stream = new MemoryStream())
            {
                copier.WriteObject(stream, triggers.ToList());
                stream.Position = 0;
                var copies = (List<Trigger>)copier.ReadObject(stream);
                // The instance's old list is dropped whole, and the assignment's value serves as
                // Update's result.
                Update(d => GetOrAdd(d, instance, instanceType).Triggers = copies);
            }
        }

        public string GetSnoozeEndTime(string instance, InstanceType instanceType)
        {
            return Read(d => Find(instance, instanceType)?.SnoozeEndTime);
        }

        public void WriteSnoozeEndTime(string instance, InstanceType instanceType, string snoozeTime)
        {
            Update(d => GetOrAdd(d, instance, instanceType).SnoozeEndTime = snoozeTime);
        }

        public void DeleteTrigger(string instance, InstanceType instanceType, string name)
        {
            // An unknown instance isn't added. Find returns null, the delegate returns null, and
            // the file is still rewritten.
            Update(d => Find(instance, instanceType)?.Triggers.RemoveAll(x => x.Name == name));
        }

        public Task<List<string>> GetDbFilters(string instance, InstanceType instanceType)
        {
            // An unknown instance gives an empty list.
            return Task.FromResult(Read(d => Find(instance, instanceType)?.DbFilters.ToList() ?? new List<string>()));
        }

        public void WriteDbFilter(string instance, InstanceType instanceType, string dbName)
        {
            Update(d =>
            {
                var filters = GetOrAdd(d, instance, instanceType).DbFilters;
                if (!filters.Contains(dbName))
                {
                    filters.Add(dbName);
                }
                return true;
            });
        }

        public void RemoveDbFilters(string instance, InstanceType instanceType)
        {
            Update(d =>
            {
                // Clears every filter of the instance but keeps its entry and triggers.
                Find(instance, instanceType)?.DbFilters.Clear();
                return true;
            });
        }

        /// <summary>
        /// A new list each time, holding the stored HealthCheck objects.
        /// </summary>
        public Task<List<HealthCheck>> GetCustomHealthChecks()
        {
            return Task.FromResult(Read(d => d.CustomHealthChecks.ToList()));
        }

        public Task<List<HealthCheck>> GetCustomDbHealthChecks()
        {
            return Task.FromResult(Read(d => d.CustomDbHealthChecks.ToList()));
        }

        public void WriteCustomHealthCheck(HealthCheck healthCheck)
        {
            Update(d => Upsert(d.CustomHealthChecks, healthCheck));
        }

        public void WriteCustomDbHealthCheck(HealthCheck healthCheck)
        {
            Update(d => Upsert(d.CustomDbHealthChecks, healthCheck));
        }

        public void DeleteCustomHealthCheck(string name)
        {
            Update(d => d.CustomHealthChecks.RemoveAll(x => x.Name == name));
        }

        public void DeleteCustomDbHealthCheck(string name)
        {
            Update(d => d.CustomDbHealthChecks.RemoveAll(x => x.Name == name));
        }

        /// <summary>
        /// Removes every check with that name, case-sensitively, then appends the new one, so a
        /// replaced check moves to the end of the list.
        /// </summary>
        private static bool Upsert(List<HealthCheck> list, HealthCheck healthCheck)
        {
            list.RemoveAll(x => x.Name == healthCheck.Name);
            list.Add(healthCheck);
            return true;
        }
    }
}
