/*
 * Implements ITriggerManager on the client by forwarding each recipient, recipient-group and
 * server-group operation to App.PriteZaServerProxy.Service. The only state is the two list
 * properties. GetRecipients and GetRecipientGroups store a successful result there before
 * returning it. The force parameters are accepted but never read, so every call goes to the
 * service. Error handling differs by method: some calls log and return a fallback value, while
 * others let service exceptions reach the caller. GetServerGroupName adds null guards and timing
 * of failed calls.
 */
using priteZaCommon;
using priteZaCommon.DTO;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace quateRo
{
    /// <summary>
    /// Pass-through to App.PriteZaServerProxy.Service. Only the recipient calls catch and log
    /// errors; the group and server-group calls let exceptions reach the caller.
    /// </summary>
    public class TriggerManagerProxy : ITriggerManager
    {
        /// <summary>
        /// One static logger shared by every instance of this class.
        /// </summary>
        protected static Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only by a successful GetRecipientGroups, so it is null until then and keeps its last
        /// value after a failed fetch.
        /// </summary>
        public List<RecipientGroup> RecipientGroups { get; set; }
        /// <summary>
        /// Set only by a successful GetRecipients. It is null before the first success and is not
        /// cleared when a later call fails.
        /// </summary>
        public List<Recipient> Recipients { get; set; }


        /// <summary>
        /// Does no work, and force is ignored, so nothing is fetched until a Get method is called.
        /// </summary>
        public TriggerManagerProxy(bool force = false)
        {
        }
        /// <summary>
        /// On success the service list is stored in Recipients and returned. On any exception the
        /// error is logged and a new empty list is returned, so callers cannot tell a failed call
        /// from a server with no recipients.
        /// </summary>
        public async Task<List<Recipient>> GetRecipients(bool force = false)
        {
            try
            {
                Recipients = await App.PriteZaServerProxy.Service.GetRecipients();
                return Recipients;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return new List<Recipient>();
        }

        /// <summary>
        /// Synchronous and fire-and-forget for the caller. Service exceptions are logged and not
        /// rethrown, so the caller gets no sign of failure; UpdateRecipient and DeleteRecipient
        /// behave the same way.
        /// </summary>
        public void AddRecipient(Recipient recipient)
        {
            try
            {
                App.PriteZaServerProxy.Service.AddRecipient(recipient);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public void UpdateRecipient(Recipient recipient)
        {
            try
            {
                App.PriteZaServerProxy.Service.UpdateRecipient(recipient);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// The recipient is identified only by the email string, which is passed unchanged to the
        /// service.
        /// </summary>
        public void DeleteRecipient(string email)
        {
            try
            {
                App.PriteZaServerProxy.Service.DeleteRecipient(email);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Same pattern as GetRecipients: the result is cached in RecipientGroups on success, and
        /// an empty list is returned after a logged failure.
        /// </summary>
        public async Task<List<RecipientGroup>> GetRecipientGroups(bool force = false)
        {
            try
            {
                RecipientGroups = await App.PriteZaServerProxy.Service.GetRecipientGroups();
                return RecipientGroups;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return new List<RecipientGroup>();
        }

        /// <summary>
        /// Returns the id from the service. 0 also comes back when the call throws, so 0 can mean
        /// failure.
        /// </summary>
        public async Task<int> AddRecipientGroupAsync(RecipientGroup recipient)
        {
            try
            {
                var id = await App.PriteZaServerProxy.Service.AddRecipientGroupAsync(recipient);
                return id;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return 0;
        }

        /// <summary>
        /// Unlike the recipient methods, this and the next three have no try/catch, so service
        /// exceptions reach the caller.
        /// </summary>
        public void UpdateRecipientGroup(RecipientGroup recipient)
        {
            App.PriteZaServerProxy.Service.UpdateRecipientGroup(recipient);
        }

        /// <summary>
        /// The string argument is passed unchanged as the group key to the service's
        /// DeleteRecipientGroup.
        /// </summary>
        public void DeleteRecipientGroup(string email)
        {
            App.PriteZaServerProxy.Service.DeleteRecipientGroup(email);
        }

        public void AddRecipientGroupMember(RecipientGroup group, Recipient recipient)
        {
            App.PriteZaServerProxy.Service.AddRecipientGroupMember(group, recipient);
        }

        /// <summary>
        /// Membership is removed by the two ids, not by the group and recipient objects.
        /// </summary>
        public void DeleteRecipientGroupMember(int groupId, int recipientId)
        {
            App.PriteZaServerProxy.Service.DeleteRecipientGroupMember(groupId, recipientId);
        }

        /// <summary>
        /// Each server-group call assumes App.PriteZaServerProxy is set. A null proxy throws
        /// NullReferenceException to the caller.
        /// </summary>
        public async Task<List<ServerInstance>> GetInstances()
        {
            var instances = await App.PriteZaServerProxy.Service.GetServerInstances();
            return instances;
        }

        /// <summary>
        /// WinPrincipals defaults to null and is forwarded as given.
        /// </summary>
        public async Task<List<ServerGroup>> GetServerGroups(List<string> WinPrincipals = null)
        {
            var groups = await App.PriteZaServerProxy.Service.GetServerGroups(WinPrincipals);
            return groups;
        }

        public async Task<int> UpsertServerGroup(ServerGroup group)
        {
            var ret = await App.PriteZaServerProxy.Service.UpsertServerGroup(group);
            return ret;
        }

        public async Task DeleteServerGroup(ServerGroup group)
        {
            await App.PriteZaServerProxy.Service.DeleteServerGroup(group);
        }

        public async Task<List<ServerGroupInstance>> GetServerGroupsInstances()
        {
            var groupsInstances = await App.PriteZaServerProxy.Service.GetServerGroupsInstances();
            return groupsInstances;
        }

        /// <summary>
        /// Guards the call: it returns null for a null or empty name, for a null proxy (without
        /// logging) or for a null Service (logged at Info level). A failed call is logged and also
        /// yields null.
        /// </summary>
        public async Task<string> GetServerGroupName(string serverName)
        {
            if (string.IsNullOrEmpty(serverName))
            {
                _logger.Info("GetServerGroupName: serverName is null or empty");
                return null;
            }

            if (App.PriteZaServerProxy == null)
            {
                return null;
            }

            if (App.PriteZaServerProxy.Service == null)
            {
                _logger.Info("GetServerGroupName: App.PriteZaServerProxy.Service == null");
                return null;
            }
            // Started before the call so the error log records how long the failure took, for
            // example "fail after 3000 ms" when the channel times out.
            var sw = Stopwatch.StartNew();
            try
            {
                var x = $"Calling GetServerGroupName from proxy for {serverName}";
                // Debug.WriteLine is conditional on DEBUG, so this trace appears only in debug
                // builds.
                Debug.WriteLine(x);
                return await App.PriteZaServerProxy.Service.GetServerGroupName(serverName);
            }
            catch (Exception ex)
            {
                {
                    var msg = $"GetServerGroupName: fail after {sw.ElapsedMilliseconds} ms";
                    _logger.Error(ex, msg);
                }
            }
            // Reached only when the awaited service call threw.
            return null;

        }

        public async Task<int> AddServerGroupInstance(ServerGroupInstance groupInstance)
        {
            var ret = await App.PriteZaServerProxy.Service.AddServerGroupInstance(groupInstance);
            return ret;
        }

        public async Task DeleteServerGroupInstance(ServerGroupInstance groupInstance)
        {
            await App.PriteZaServerProxy.Service.DeleteServerGroupInstance(groupInstance);
        }

        public async Task<List<ServerGroupUser>> GetServerGroupUsers()
        {
            var groupUsers = await App.PriteZaServerProxy.Service.GetServerGroupUsers();
            return groupUsers;
        }

        public async Task<ServerGroupUser> AddServerGroupUser(ServerGroup group, string userName)
        {
            var serverGroupUser = await App.PriteZaServerProxy.Service.AddServerGroupUser(group, userName);
            return serverGroupUser;
        }

        public async Task DeleteServerGroupUser(ServerGroupUser groupUser)
        {
            await App.PriteZaServerProxy.Service.DeleteServerGroupUser(groupUser);
        }
    }
}
