/*
 * Builds the editable list of server groups, with the servers and users each group holds, and
 * writes changes back through App.TriggerManager. LoadServerGroups merges group rows, instance
 * rows, group-instance links and group-user rows into ServerGroupSetting objects, whose
 * SelectableObject entries carry an IsSelected flag for membership. Most changes to groups or
 * server membership end with a full LoadServerGroups, which rebuilds ServerGroups. The user list
 * is shared through _allDistinctNames, which each load sets, and which SetSelectedServerGroup and
 * AddServerGroupUser read or extend.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Vm;

namespace quateRo.ViewModel
{
    public  class ServerGroupSettingsVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// True only while LoadServerGroups runs; SaveServiceOptions returns early while it is set,
        /// so a save attempted during a load writes nothing.
        /// </summary>
        private bool _isLoading;
        private ServerGroupSetting _selectedServerGroup;
        private bool _requireExplicitGroupMembership;
        /// <summary>
        /// Every distinct user name across all groups, sorted; null until the first load reaches
        /// the group-users query.
        /// </summary>
        protected List<string> _allDistinctNames { get; set; }
        public ObservableCollection<ServerGroupSetting> ServerGroups { get; set; } = new ObservableCollection<ServerGroupSetting>();

        public ServerGroupSetting SelectedServerGroup
        {
            get => _selectedServerGroup;
            set => SetProperty(ref _selectedServerGroup, value);
        }
        public ServerGroupSetting DefaultServerGroup { get; set; }

        /// <summary>
        /// The load starts on a thread-pool task, so ServerGroups is filled after the constructor
        /// returns.
        /// </summary>
        public ServerGroupSettingsVM()
        {
            DefaultServerGroup = new ServerGroupSetting
            {
                Name = App.DefaultServerGroupName
            };
            Task.Run(async () => await LoadServerGroups());
        }

      
        public bool RequireExplicitGroupMembership
        {
            get => _requireExplicitGroupMembership;
            set => SetProperty(ref _requireExplicitGroupMembership, value);
        }

        /// <summary>
        /// Rebuilds ServerGroups from the database, one group at a time, marking which servers and
        /// users belong to each.
        /// </summary>
        public async Task LoadServerGroups()
        {
            _isLoading = true;
            try
            {
                if (App.IsConnectedToPriteZaService)
                {              
                    await App.Mw.GetServerOptions();
                    // With no service options the method stops here, so ServerGroups keeps its
                    // previous contents.
                    if (App.ServiceOptionsData == null)
                    {
                        return;
                    }
                    RequireExplicitGroupMembership = App.ServiceOptionsData.RequireExplicitGroupMembership;
                }

                await App.GetServerGroups();
                var dbGroups = App.ServerGroups;
                var dbServers = await App.TriggerManager.GetInstances() ;
                // Azure SQL instances are excluded, then rows repeating the same name and type are
                // collapsed to the first one.
                dbServers = dbServers.Where(x=> x.type != InstanceType.AzureSql.ToString()).ToList();
                //remove any duplicate server entries.
                dbServers = dbServers.GroupBy(x => new { x.name, x.type }).Select(x => x.First()).ToList();

                // Only database servers whose name exactly matches an entry in the environment's
                // master server list are offered for membership; the Contains check keeps a server
                // from being added twice when several master entries share its name.
                var conntectedServersList = new List<ServerInstance>();
                foreach (var dbServer in dbServers)
                {
                    foreach (var item in App.Mw.EnvVm.ServerVmsMasterList)
                    {
                        var serverVm = (IControllableServerObjectVm)item;
                        if (serverVm.Name == dbServer.name)
                        {
                            if (conntectedServersList.Contains(dbServer) == false)
                            {
                                conntectedServersList.Add(dbServer);
                            }
                        }
                    }
                } ;

                var allServerGroupInstances = await App.TriggerManager.GetServerGroupsInstances();
                var allServerGroupUsers = await App.TriggerManager.GetServerGroupUsers();
                // Names come from every group's user rows, so each group later lists all users;
                // e.g. rows (group 1, "a") and (group 2, "b") give ["a", "b"] for both groups.
                _allDistinctNames = allServerGroupUsers.Select(y => y.username).Distinct().OrderBy(x => x).ToList();
                // A null group list returns only after _allDistinctNames has been set.
                if (dbGroups == null)
                {
                    return;
                }
                if (ServerGroups.Count > 0)
                {
                    ServerGroups.Clear();
                }
                foreach (var serverGroup in dbGroups)
                {
                    // Each group is built in its own try, so one failing group is logged and
                    // skipped while the rest still load; a group whose id is null fails at Value
                    // here.
                    try
                    {
                        var groupSetting = new ServerGroupSetting();
                        groupSetting.Name = serverGroup.name;
                        groupSetting.id = serverGroup.id.Value;
                       
                        // Every group starts with every connected server, unselected; the link
                        // rows below switch on the members.
                        foreach (var server in conntectedServersList)
                        {               
                            groupSetting.Servers.Add(new SelectableObject()
                            {
                                Name = server.name,
                                Id = server.id,
                                ServerType = server.type,
                            });                                            
                        }
                        var allServerGroupInstancesforEachGroup = allServerGroupInstances.Where(x => x.groupid == serverGroup.id);
                        foreach (var sgInstance in allServerGroupInstancesforEachGroup)
                        {
                          // Link rows are matched to servers by case-insensitive name; a link
                          // whose server is absent from the filtered list, or not connected,
                          // selects nothing.
                          var server = dbServers.Where(x =>
                                x.name.ToLower() == sgInstance.instancename.ToLower())
                            .FirstOrDefault();
                          if (server != null)
                          {
                              var matchedServerinGroup = groupSetting.Servers.FirstOrDefault(x => x.Name.ToLower() ==  server.name.ToLower());
                              if (matchedServerinGroup != null)
                              {
                                  matchedServerinGroup.IsSelected = true;
                              }
                          }                            
                        }
                        

                        
                        // A user is selected for this group only when a row has this group's id
                        // and the exact same user name.
                        foreach (var dis in _allDistinctNames)
                        {
                            SelectableObject user = new SelectableObject() {Name = dis};
                            var record = allServerGroupUsers.FirstOrDefault(x =>
                                x.servergroupid == serverGroup.id && x.username == dis);
                            if (record != null)
                            {
                                user.IsSelected = true;
                            }
                            groupSetting.Users.Add(user);
                            
                        }

                        groupSetting.UpdateDescription();
                        // The group is added and the tree refreshed on the UI dispatcher, so
                        // groups appear one by one as they are built.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            ServerGroups.Add(groupSetting);
                            App.RefreshTreeViewServerGroups();
                        });
                    }
                    catch (Exception e2)
                    {
                        _logger.Error(e2, "Failed to load server group {0}", serverGroup.name);
                    }
                }


            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to load server groups");
            }
            finally
            {
                _isLoading = false;
            }

        }

        /// <summary>
        /// The upsert carries only a name; the list is reloaded only when the call reports a
        /// positive row count.
        /// </summary>
        public async Task AddServerGroup(string name)
        {
            try
            {
                var row = await App.TriggerManager.UpsertServerGroup(new ServerGroup(){name = name});
                if (row > 0)
                {
                    await LoadServerGroups();
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to add server group {0}", name);
            }
        }

        /// <summary>
        /// With a null argument the selected group is saved instead; its Description is sent as
        /// currently held, which after a load is the summary from UpdateDescription.
        /// </summary>
        public async Task SaveServerGroup(ServerGroupSetting sg)
        {
            System.Diagnostics.Debug.WriteLine($"SaveServerGroup {sg?.Name} {sg?.Description} {sg?.id}");

           
            try
            {
                if (sg == null)
                {
                    sg = SelectedServerGroup;
                }

              var row =   await App.TriggerManager.UpsertServerGroup(new ServerGroup
                {
                    name = sg.Name,
                    description = sg.Description,
                    id = sg.id
                });
              if (row > 0)
              {
                  await LoadServerGroups();
              }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Adds an unselected entry for every known user name missing from the group (exact name
        /// match) before making it the selection; depends on _allDistinctNames from an earlier
        /// load.
        /// </summary>
        public void SetSelectedServerGroup(ServerGroupSetting serverGroup)
        {
            foreach (var dis in _allDistinctNames)
            {
                var match = serverGroup.Users.FirstOrDefault(x => x.Name == dis);
                if (match == null)
                {
                    serverGroup.Users.Add(new SelectableObject(){Name = dis});

                }
            }
            SelectedServerGroup = serverGroup;
        }

        /// <summary>
        /// The default group, recognised by name, cannot be deleted; others leave the local list
        /// before the database delete by id.
        /// </summary>
        public async Task DeleteServerGroup(ServerGroupSetting serverGroup)
        {
            if (serverGroup?.Name == App.DefaultServerGroupName)
            {
                return;
            }

            ServerGroups.Remove(serverGroup);
            await App.TriggerManager.DeleteServerGroup(new ServerGroup()
            {
                id= serverGroup?.id
            });
        }

        /// <summary>
        /// Adds or removes the link according to the checkbox state, then reloads all groups and
        /// resyncs the server tree, so every group's selections reflect the database again.
        /// </summary>
        public async Task UpdateServerGroupServer(SelectableObject server)
        {
            if (server.IsSelected == true)
            {
                await AddServerGroupServer(this.SelectedServerGroup.id, server.Id, server.Name);
                
            }
            else
            {
                await DeleteServerGroupServer(this.SelectedServerGroup.id, server.Id, server.Name);
            }
            await LoadServerGroups();

            await App.Mw.EnvVm.SyncServerMasterListToTreeVms();        
        }
        /// <summary>
        /// A server is kept in one group on screen: entries with the same exact name in every other
        /// group are unchecked before the new link row is written.
        /// </summary>
        public async Task AddServerGroupServer(int groupId, int serverId, string serverName)
        {
            var others = ServerGroups.Where(x => x.id != groupId);
            foreach (var otherServerGroups in others)
            {
             
                var other = otherServerGroups.Servers.FirstOrDefault(x => x.Name == serverName);
                if (other != null)
                {
                    other.IsSelected = false;
                }
            }
            var sgi = new ServerGroupInstance()
            {
                groupid = groupId,
                instancename = serverName,
            };
            App.TriggerManager.AddServerGroupInstance(sgi);            
        }
        public async Task DeleteServerGroupServer(int groupId, int serverId, string serverName)
        {
            var sgi = new ServerGroupInstance()
            {
                groupid = groupId,
                instancename = serverName
            };
            App.TriggerManager.DeleteServerGroupInstance(sgi);
        }
        /// <summary>
        /// The database add comes first; if a name matching case-insensitively is already in the
        /// group's Users, the local list is left as is.
        /// </summary>
        public async Task AddServerGroupUser(string userName)
        {
            var user= await App.TriggerManager.AddServerGroupUser(new ServerGroup()
            {
                id = SelectedServerGroup.id
            }, userName);

            foreach (var sgUser in SelectedServerGroup.Users)
            {
                //don't add users that are already added.
                if (sgUser.Name.ToUpper() == userName.ToUpper())
                {
                    return;
                }
            }
                // The new entry uses the user name returned by the database call and starts
                // selected.
                SelectedServerGroup.Users.Add(new SelectableObject()
                {IsSelected = true, Name = user.username});

            // Records the name so later SetSelectedServerGroup calls offer it to other groups.
            if (_allDistinctNames.Contains(userName) == false)
            {
                _allDistinctNames.Add(userName);
            }

        }

        /// <summary>
        /// The delete row is keyed on the selected group's id and the given user name.
        /// </summary>
        public async Task DeleteServerGroupUser(string userName)
        {
            var serverGroupUser = new ServerGroupUser
            {
                servergroupid = SelectedServerGroup.id, username = userName
            };
                App.TriggerManager.DeleteServerGroupUser(serverGroupUser);
        }

        public async Task UpdateServerGroupUser(SelectableObject server)
        {
            if (server.IsSelected == true)
            {
                await AddServerGroupUser(server.Name);
            }
            else
            {
                await DeleteServerGroupUser(server.Name);
            }
        }

        /// <summary>
        /// Returns without saving while loading or when not connected to the service; otherwise
        /// copies the flag into App.ServiceOptionsData and sends the whole options object.
        /// </summary>
        public async Task SaveServiceOptions()
        {
            if (_isLoading == true)
            {
                return;
            }

            if (App.IsConnectedToPriteZaService == false)
            {
                return;
            }

            try
            {
                App.ServiceOptionsData.RequireExplicitGroupMembership = RequireExplicitGroupMembership;
                App.PriteZaServerProxy.Service.SaveServiceOptions(App.ServiceOptionsData);

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to save settings");
            }
        }
    }

    /// <summary>
    /// One group as shown for editing: Servers and Users hold candidate entries, and IsSelected
    /// marks the members.
    /// </summary>
    public class ServerGroupSetting : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public ObservableCollection<SelectableObject> Servers { get; set; } = new ObservableCollection<SelectableObject>();
        public ObservableCollection<SelectableObject> Users { get; set; } = new ObservableCollection<SelectableObject>();


        public int id { get; set; }

        private string _name;
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }


        private string _description;
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        /// <summary>
        /// A new group starts with the summary "Servers: 0 Users: 0".
        /// </summary>
        public ServerGroupSetting()
        {
            UpdateDescription();
        }

        /// <summary>
        /// The summary counts selected entries only, e.g. two checked servers and one checked user
        /// give "Servers: 2 Users: 1"; it does not follow later checkbox changes unless called
        /// again.
        /// </summary>
        public void UpdateDescription()
        {
            Description =  $"Servers: {Servers.Count(x => x.IsSelected == true)} Users: {Users.Count(x => x.IsSelected == true)}";
        }



    }



    /// <summary>
    /// Used for both servers and users; Id and ServerType are set only for server entries.
    /// </summary>
    public class SelectableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject

    {
        private int _id;
        public int Id
        {
            get => _id;
            set => SetProperty(ref _id, value);          
        }
        private string _name;
        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
        private string _serverType;
        public string ServerType
        {
            get => _serverType;
            set => SetProperty(ref _serverType, value);
        }
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }

    public class SelectableServerGroupInstance : SelectableObject
    {
        public ServerGroupInstance ServerGroupInstance { get; set; }
    }
}
