/*
 * Implements ITriggerManager on top of TriggerDbFile. Reads go through Read and return list copies
 * in completed tasks. Each change is a delegate passed to Update, so each call rewrites the
 * trigger file once under the file's lock. Ids for recipients, recipient groups and server groups
 * are set one above the current maximum inside that lock. Group memberships store copies of
 * recipients, so UpdateRecipient and DeleteRecipient walk the groups too. Server-group instance
 * rows store the group's id and name, and UpsertServerGroup and DeleteServerGroup update those
 * rows with the group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon.DTO;

namespace priteZaCommon
{
    /// <summary>
    /// The local trigger manager, used when no service is connected: recipients, recipient groups,
    /// server groups and their instances and users, all kept in the local trigger file.
    /// </summary>
    public class TriggerManager : ITriggerManager
    {
        /// <summary>
        /// Guards the lazy creation so that concurrent first calls build only one manager.
        /// </summary>
        private static readonly object InstanceLock = new object();
        private static TriggerManager _instance;
        private readonly TriggerDbFile _db;

        /// <summary>
        /// Folder of the local trigger file; set it to the program's app-data folder before the
        /// first use of Instance.
        /// </summary>
        public static string DataFolder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "quateRo");

        /// <summary>
        /// Created on first access from DataFolder. Changing DataFolder afterwards doesn't move an
        /// instance that already exists.
        /// </summary>
        public static TriggerManager Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    return _instance ?? (_instance = new TriggerManager(DataFolder));
                }
            }
        }

        /// <summary>
        /// Managers built on the same folder share one TriggerDbFile through Open.
        /// </summary>
        public TriggerManager(string folder)
        {
            _db = TriggerDbFile.Open(folder);
        }

        /// <summary>
        /// force is ignored because the data is already in memory.
        /// </summary>
        public Task<List<Recipient>> GetRecipients(bool force = false)
        {
            return Task.FromResult(_db.Read(d => d.Recipients.ToList()));
        }

        public void AddRecipient(Recipient recipient)
        {
            _db.Update(d =>
            {
                // The new id is one above the largest: ids 1, 2 and 5 give 6. After the largest is
                // deleted, its id can be given out again. The id is written onto the caller's
                // object.
                recipient.Id = d.Recipients.Count == 0 ? 1 : d.Recipients.Max(x => x.Id) + 1;
                d.Recipients.Add(recipient);
                return true;
            });
        }

        public void UpdateRecipient(Recipient recipient)
        {
            _db.Update(d =>
            {
                // Memberships are separate copies (see AddRecipientGroupMember), so every entry
                // with this id is updated, both the top-level one and each group member.
                foreach (var r in d.Recipients.Concat(d.RecipientGroups.SelectMany(g => g.Members)).Where(x => x.Id == recipient.Id))
                {
                    r.Email = recipient.Email;
                    r.AvailabilityType = recipient.AvailabilityType;
                }
                return true;
            });
        }

        /// <summary>
        /// Removes the recipient and its group memberships.
        /// </summary>
        public void DeleteRecipient(string email)
        {
            _db.Update(d =>
            {
                // Addresses are matched exactly and case-sensitively, both in the recipient list
                // and in every group.
                d.Recipients.RemoveAll(x => x.Email == email);
                d.RecipientGroups.ForEach(g => g.Members.RemoveAll(x => x.Email == email));
                return true;
            });
        }

        public Task<List<RecipientGroup>> GetRecipientGroups(bool force = false)
        {
            return Task.FromResult(_db.Read(d => d.RecipientGroups.ToList()));
        }

        public Task<int> AddRecipientGroupAsync(RecipientGroup recipient)
        {
            // Same numbering as recipients. The task's result is the new id.
            return Task.FromResult(_db.Update(d =>
            {
                recipient.Id = d.RecipientGroups.Count == 0 ? 1 : d.RecipientGroups.Max(x => x.Id) + 1;
                d.RecipientGroups.Add(recipient);
                return recipient.Id;
            }));
        }

        public void UpdateRecipientGroup(RecipientGroup recipient)
        {
            _db.Update(d =>
            {
                // Only the name and availability type change, and the members stay. An unknown id
                // changes nothing, but the file is still rewritten.
                var group = d.RecipientGroups.FirstOrDefault(x => x.Id == recipient.Id);
                if (group != null)
                {
                    group.Name = recipient.Name;
                    group.AvailabilityType = recipient.AvailabilityType;
                }
                return true;
            });
        }

        /// <summary>
        /// Groups are deleted by name.
        /// </summary>
        public void DeleteRecipientGroup(string email)
        {
            _db.Update(d => d.RecipientGroups.RemoveAll(x => x.Name == email));
        }

        public void AddRecipientGroupMember(RecipientGroup group, Recipient recipient)
        {
            _db.Update(d =>
            {
                var stored = d.RecipientGroups.FirstOrDefault(x => x.Id == group.Id);
                // A recipient already in the group by id isn't added twice, and an unknown group
                // is ignored. A copy is stored, so the caller's object and the group member are
                // separate.
                if (stored != null && stored.Members.All(x => x.Id != recipient.Id))
                {
                    stored.Members.Add(new Recipient { Id = recipient.Id, Email = recipient.Email, AvailabilityType = recipient.AvailabilityType });
                }
                return true;
            });
        }

        public void DeleteRecipientGroupMember(int groupId, int recipientId)
        {
            // For an unknown group id the delegate returns null and nothing is removed.
            _db.Update(d => d.RecipientGroups.FirstOrDefault(x => x.Id == groupId)?.Members.RemoveAll(x => x.Id == recipientId));
        }

        /// <summary>
        /// The instances that have triggers in the local file.
        /// </summary>
        public Task<List<ServerInstance>> GetInstances()
        {
            // Ids are positions in the instance list plus one, so the third entry gets 3. They
            // aren't stored anywhere. type is the enum member's name.
            return Task.FromResult(_db.Read(d => d.Instances.Select((x, i) => new ServerInstance
            {
                id = i + 1,
                name = x.Instance,
                type = x.InstanceType.ToString()
            }).ToList()));
        }

        /// <summary>
        /// Locally every group is visible, whoever the principals are.
        /// </summary>
        public Task<List<ServerGroup>> GetServerGroups(List<string> WinPrincipals = null)
        {
            return Task.FromResult(_db.Read(d => d.ServerGroups.ToList()));
        }

        /// <summary>
        /// Adds a group without a known id, otherwise renames it; returns the group's id.
        /// </summary>
        public Task<int> UpsertServerGroup(ServerGroup group)
        {
            return Task.FromResult(_db.Update(d =>
            {
                // A null id, or an id that isn't found, is treated as a new group and given a
                // fresh id, which overwrites the caller's id.
                var stored = group.id == null ? null : d.ServerGroups.FirstOrDefault(x => x.id == group.id);
                if (stored == null)
                {
                    group.id = NextGroupId(d);
                    d.ServerGroups.Add(group);
                    return group.id.Value;
                }
                // Membership rows store the group name too, and GetServerGroupName reads it from
                // there, so a rename is copied into each of them.
                foreach (var gi in d.ServerGroupInstances.Where(x => x.groupid == stored.id))
                {
                    gi.groupname = group.name;
                }
                stored.name = group.name;
                stored.description = group.description;
                return stored.id.Value;
            }));
        }

        public Task DeleteServerGroup(ServerGroup group)
        {
            _db.Update(d =>
            {
                // The group is matched by id when it has one, else by name. Removing it also
                // removes its instance rows and user rows.
                var stored = d.ServerGroups.FirstOrDefault(x => group.id != null ? x.id == group.id : x.name == group.name);
                if (stored != null)
                {
                    d.ServerGroups.Remove(stored);
                    d.ServerGroupInstances.RemoveAll(x => x.groupid == stored.id);
                    d.ServerGroupUsers.RemoveAll(x => x.servergroupid == stored.id);
                }
                return true;
            });
            // The work is already done synchronously. The task only satisfies the interface.
            return Task.CompletedTask;
        }

        public Task<List<ServerGroupInstance>> GetServerGroupsInstances()
        {
            return Task.FromResult(_db.Read(d => d.ServerGroupInstances.ToList()));
        }

        public Task<string> GetServerGroupName(string serverName)
        {
            if (string.IsNullOrEmpty(serverName))
            {
                return Task.FromResult<string>(null);
            }
            // The instance name is compared case-insensitively. An instance with no group gives
            // null.
            return Task.FromResult(_db.Read(d => d.ServerGroupInstances.FirstOrDefault(x =>
                string.Equals(x.instancename, serverName, StringComparison.OrdinalIgnoreCase))?.groupname));
        }

        /// <summary>
        /// Puts the instance in the group given by id or name (a new name makes a new group); an
        /// instance is in one group at a time. Returns the number of rows written.
        /// </summary>
        public Task<int> AddServerGroupInstance(ServerGroupInstance groupInstance)
        {
            return Task.FromResult(_db.Update(d =>
            {
                // The group is looked up by id first, then by name, case-sensitively. For example,
                // groupid 0 with groupname Prod finds the group named Prod, or creates it with the
                // next id.
                var group = d.ServerGroups.FirstOrDefault(x => x.id == groupInstance.groupid) ??
                            d.ServerGroups.FirstOrDefault(x => x.name == groupInstance.groupname);
                if (group == null)
                {
                    if (string.IsNullOrEmpty(groupInstance.groupname))
                    {
                        return 0;
                    }
                    group = new ServerGroup { id = NextGroupId(d), name = groupInstance.groupname };
                    d.ServerGroups.Add(group);
                }
                // Removing the instance's existing rows first keeps it in at most one group.
                d.ServerGroupInstances.RemoveAll(x => string.Equals(x.instancename, groupInstance.instancename, StringComparison.OrdinalIgnoreCase));
                // The caller's object gets the group's id and name and is stored itself, not a
                // copy.
                groupInstance.groupid = group.id.Value;
                groupInstance.groupname = group.name;
                d.ServerGroupInstances.Add(groupInstance);
                return 1;
            }));
        }

        public Task DeleteServerGroupInstance(ServerGroupInstance groupInstance)
        {
            // Removes the instance's rows whose group matches by id or by name.
            _db.Update(d => d.ServerGroupInstances.RemoveAll(x =>
                string.Equals(x.instancename, groupInstance.instancename, StringComparison.OrdinalIgnoreCase) &&
                (x.groupid == groupInstance.groupid || x.groupname == groupInstance.groupname)));
            return Task.CompletedTask;
        }

        public Task<List<ServerGroupUser>> GetServerGroupUsers()
        {
            return Task.FromResult(_db.Read(d => d.ServerGroupUsers.ToList()));
        }

        public Task<ServerGroupUser> AddServerGroupUser(ServerGroup group, string userName)
        {
            return Task.FromResult(_db.Update(d =>
            {
                // A group with no id gives servergroupid 0. Each call adds a new row.
                var user = new ServerGroupUser { servergroupid = group.id ?? 0, username = userName };
                d.ServerGroupUsers.Add(user);
                return user;
            }));
        }

        public Task DeleteServerGroupUser(ServerGroupUser groupUser)
        {
            // Removes every row with this group id and this exact user name.
            _db.Update(d => d.ServerGroupUsers.RemoveAll(x => x.servergroupid == groupUser.servergroupid && x.username == groupUser.username));
            return Task.CompletedTask;
        }

        private static int NextGroupId(TriggerFileData d)
        {
            // Groups without an id count as 0. For example, ids 1 and 3 give 4, and an empty list
            // gives 1.
            return d.ServerGroups.Count == 0 ? 1 : d.ServerGroups.Max(x => x.id ?? 0) + 1;
        }
    }
}
