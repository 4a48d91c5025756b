/*
 * Callers hold one ITriggerManager and make the same calls against either store. Reads and
 * server-group calls return tasks, and most recipient edits are void calls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// Alert recipients, recipient groups and server groups: kept by the service (the program's
    /// proxy) or locally (TriggerManager.Instance).
    /// </summary>
    public interface ITriggerManager
    {
        Task<List<Recipient>> GetRecipients(bool force = false);
        void AddRecipient(Recipient recipient);
        void UpdateRecipient(Recipient recipient);
        /// <summary>
        /// Recipients are removed by address, not by id.
        /// </summary>
        void DeleteRecipient(string email);
        Task<List<RecipientGroup>> GetRecipientGroups(bool force = false);
        /// <summary>
        /// The task's result is the id given to the new group.
        /// </summary>
        Task<int> AddRecipientGroupAsync(RecipientGroup recipient);
        void UpdateRecipientGroup(RecipientGroup recipient);
        /// <summary>
        /// TriggerManager compares this value with the group's Name.
        /// </summary>
        void DeleteRecipientGroup(string email);
        void AddRecipientGroupMember(RecipientGroup group, Recipient recipient);
        void DeleteRecipientGroupMember(int groupId, int recipientId);
        Task<List<ServerInstance>> GetInstances();
        /// <summary>
        /// TriggerManager ignores the principals.
        /// </summary>
        Task<List<ServerGroup>> GetServerGroups(List<string> WinPrincipals = null);
        Task<int> UpsertServerGroup(ServerGroup group);
        Task DeleteServerGroup(ServerGroup group);
        Task<List<ServerGroupInstance>> GetServerGroupsInstances();
        Task<string> GetServerGroupName(string serverName);
        Task<int> AddServerGroupInstance(ServerGroupInstance groupInstance);
        Task DeleteServerGroupInstance(ServerGroupInstance groupInstance);
        Task<List<ServerGroupUser>> GetServerGroupUsers();
        Task<ServerGroupUser> AddServerGroupUser(ServerGroup group, string userName);
        Task DeleteServerGroupUser(ServerGroupUser groupUser);
    }
}
