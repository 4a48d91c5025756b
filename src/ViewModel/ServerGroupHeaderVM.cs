using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Atlassian.Jira;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.Vm;

namespace quateRo.ViewModel
{
   public class ServerGroupHeaderVM : TreeViewItemVM
    {
        public EnterpriseVm EnterpriseVm;
        public ServerGroupVM DefaultServerGroupVm { get; set; }


        public ServerGroupHeaderVM(EnterpriseVm entVm)
            : base(entVm, false, "Images\\multi-server-yellow.png", "Images\\multi-server-yellow.png", false)
        {
            EnterpriseVm = entVm;
            DefaultServerGroupVm = new ServerGroupVM(EnterpriseVm, App.DefaultServerGroupName);
            IsExpanded = true;
        }

        /// <summary>
        /// Syncs the tree with App.ServerGroupInstances in order: add groups, drop stale groups,
        /// reassign servers, then prune servers. Each step relies on the group names the step
        /// before it set.
        /// </summary>
        public void PopulateGroups()
        {
            try
            {
                // Without the master server list nothing changes, not even the default group.
                if (App.Mw.EnvVm?.ServerVmsMasterList == null)
                {
                    return;
                }

                // always ensure at least the default group is present
                if (!this.Children.Contains(DefaultServerGroupVm))
                {
                    // Added by reference; the stale-group pass below skips it, so it stays even
                    // when no assignment names it.
                    Children.Add(DefaultServerGroupVm);
                }

                // get the distinct groups from the server group instances
                var groupnames = App.ServerGroupInstances.GroupBy(x => x.groupname).Select(g => g.Key).ToList();

                // An empty stored group name maps to the default group, so no group with an empty
                // name is created.
                foreach (var group in groupnames)
                {
                    var newGroupName = group;

                    // If the group name is empty, set it to default group
                    if (string.IsNullOrEmpty(group))
                    {
                        newGroupName = App.DefaultServerGroupName;
                    }
                    
                    // don't add duplicates
                    var x = Children.OfType<ServerGroupVM>().FirstOrDefault(t => t.GroupName == newGroupName);
                    if (x == null)
                    {
                        // create a groupvm for each group
                        var groupVm = new ServerGroupVM(EnterpriseVm, newGroupName);
                        Children.Add(groupVm);

                    }
                }

                // remove any group in the tree that has no server group instances, moving its servers to the default group
                var childrenNotInInstanceGroups = Children.OfType<ServerGroupVM>().Where(x => !App.ServerGroupInstances.Any(y => y.groupname == x.GroupName)).ToList();
                // The list is a copy because stale groups are removed from Children inside this
                // loop.
                foreach (var child in childrenNotInInstanceGroups)
                {
                    // don't move anything out of the default group
                    if (child.GroupName != DefaultServerGroupVm.GroupName)
                    {
                        foreach (var svr in child.Children.OfType<IControllableServerObjectVm>())
                        {
                            // update the group
                            svr.ServerGroupName = App.DefaultServerGroupName;
                            // move to the default group
                            DefaultServerGroupVm.Children.Add((TreeViewItemVM)svr);
                            
                        }
                        // Its servers are already in the default group; the removed group object
                        // still lists them.
                        Children.Remove(child);
                    }
                    
                }

                // Sorted by name, so servers new to a group are appended in name order.
                foreach (var server in App.Mw.EnvVm.ServerVmsMasterList.OfType<IControllableServerObjectVm>().OrderBy(x => x.Name))
                {
                    // find the server group from the server group instances
                    var serverGroupInstance = App.ServerGroupInstances.FirstOrDefault(x => x.instancename == server.Name);

                    // A server with no stored assignment goes to the default group; if it sat
                    // elsewhere, the prune pass below removes that entry.
                    if (serverGroupInstance != null)
                    {
                        // an empty stored group name means the default group
                        var targetGroupName = string.IsNullOrEmpty(serverGroupInstance.groupname) ? App.DefaultServerGroupName : serverGroupInstance.groupname;

                        // if the server group is not the same as the server vm group
                        if (server.ServerGroupName != targetGroupName)
                        {
                            // remove the server from the old group
                            var oldGroup = Children.OfType<ServerGroupVM>().FirstOrDefault(x => x.GroupName == server.ServerGroupName);
                            // Must run before ServerGroupName changes, because the old group is
                            // found by the current name.
                            oldGroup?.Children.Remove((TreeViewItemVM)server);

                            // update the group
                            server.ServerGroupName = targetGroupName;
                        }
                    }
                    else
                    {
                        // add the server to the default group
                        server.ServerGroupName = App.DefaultServerGroupName;
                    }

                    // add the server to the group
                    var group = Children.OfType<ServerGroupVM>().FirstOrDefault(x => x.GroupName == server.ServerGroupName);

                    if (group != null)
                    {
                        var child = group.Children.OfType<IControllableServerObjectVm>().FirstOrDefault(x => x.Name == server.Name && x.InstanceType == server.InstanceType);

                        // only add if it's not already in the group
                        if (child == null)
                        {
                            Debug.WriteLine("Adding server " + server.Name + " to group " + server.ServerGroupName);
                            group.Children.Add((TreeViewItemVM)server);
                        }

                    }
                    else
                    {
                        // A missing group is only logged; the server is left out of the tree.
                        Debug.WriteLine("Server " + server.Name + " group " + server.ServerGroupName + " not found in list of groups");
                    }
                }

                // Remove servers that are in the wrong group or no longer exist from the view
                var serverGroupsInView = Children.OfType<ServerGroupVM>().ToList();
                // Any server whose ServerGroupName differs from its group's name is dropped from
                // that group.
                foreach (var groupVm in serverGroupsInView)
                {

                    // Get a list of all servers the wrong group
                    var svrChildrenNotInCorrectGroup = groupVm.Children.OfType<IControllableServerObjectVm>().Where(x => x.ServerGroupName != groupVm.GroupName).ToList();
                    
                    foreach (var svr in svrChildrenNotInCorrectGroup)
                    {
                        groupVm.Children.Remove((TreeViewItemVM)svr);
                    }

                    // for each server in the server group, if it doesn't exist, remove it from the tree
                    var serversInView = new List<TreeViewItemVM>();

                    // move through a copy of the server list as we will be removing some in loop
                    foreach (var child in groupVm.Children.OfType<IControllableServerObjectVm>().ToList())
                    {
                        // Servers no longer in the master list, matched by Name and InstanceType,
                        // are removed from the view.
                        var realServerItem = App.Mw.EnvVm.ServerVmsMasterList.OfType<IControllableServerObjectVm>().FirstOrDefault(x => x.Name == child.Name && x.InstanceType==child.InstanceType);
                        if (realServerItem == null)
                        {
                            serversInView.Add((TreeViewItemVM)child);
                            groupVm.Children.Remove((TreeViewItemVM)child);
                        }
                    }

                    // remove any that no longer exist
                    foreach (var item in serversInView)
                    {
                        // if the child is still in the control, remove it
                        if (groupVm.Children.Contains(item))
                        {
                            groupVm.Children.Remove(item);
                        }
                    }
                }
                

            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, leaving the tree as far as it got.
                _logger.Error(ex);
            }
            
        }

        /// <summary>
        /// Sorting before Distinct keeps the names in ascending order, since Distinct keeps first
        /// occurrences.
        /// </summary>
        internal List<string> GetDistinctGroupNames()
        {
            // get the servergroup names
            var names =
                App.Mw.EnvVm.ServerVmsMasterList.OfType<IControllableServerObjectVm>().OrderBy(g => g.ServerGroupName).Select(x => x.ServerGroupName).Distinct().ToList();
            return names;
        }

        /// <summary>
        /// No-op when a group with this name exists; the comparison is ordinal and case-sensitive.
        /// </summary>
        internal void TryAddGroup(string groupName)
        {
            var exists = Children.OfType<ServerGroupVM>().ToList().FirstOrDefault(t => t.GroupName == groupName);
            
            if (exists == null)
            {
                Children.Add(new ServerGroupVM(EnterpriseVm, groupName));
                
            }
        }

        /// <summary>
        /// Moves the group's servers to the default group, creating it if absent, and deletes each
        /// stored assignment before removing the group.
        /// </summary>
        internal void DeleteGroup(ServerGroupVM groupVm)
        {
            // if there are servers found, move them to the default group
            if (groupVm.Children.Count > 0)
            {
                // get the default group
                var group = Children.OfType<ServerGroupVM>().ToList().FirstOrDefault(x => x.GroupName == App.DefaultServerGroupName);

                if (group == null)
                {
                    group = new ServerGroupVM(EnterpriseVm, App.DefaultServerGroupName);
                    Children.Add(group);
                }

                // add the children to the default group
                foreach (var svr in groupVm.Children.OfType<IControllableServerObjectVm>())
                {
                    svr.ServerGroupName = group.GroupName;
                    group.Children.Add((TreeViewItemVM)svr);

                    // remove the server group instance
                    var sgi = new ServerGroupInstance();
                    sgi.instancename = svr.Name;
                    // The stored assignment is identified by instance name and the group being
                    // deleted.
                    sgi.groupname= groupVm.GroupName;
                    App.TriggerManager.DeleteServerGroupInstance(sgi);
                    
                }
                
            }

            Children.Remove(groupVm);
        }
    }
}
