/*
 * Turns server nodes of the XML configuration into server view models and registers them with the
 * main window, with one method per database type. Each method skips a server already in the master
 * list, then builds its view model in one of two modes. In standalone mode, credentials are read
 * from the node, decrypted, and settings are applied locally. When connected to the service, the
 * license state comes from the service's list, the view model subscribes to the proxy's start and
 * stop events, and it is seeded from the last status the service reported. A finished view model
 * goes through AddNewServerVm and raises the connection counters; any exception while reading a
 * node is logged and queued, and that server is left out. A lookup helper returns one attribute of
 * a named SQL Server node.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using LogicNP.CryptoLicensing;
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.MySql;
using priteZaCommon.DTO.Pg;
using priteZaCommon.Vm;
using quateRo.Model.Sql;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.MariaDb;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using NLog;
using Application = System.Windows.Application;
using DataTable = System.Data.DataTable;
using MessageBox = System.Windows.MessageBox;

namespace quateRo.View
{
    public partial class MainWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Adds a SQL Server entry from its configuration node. Unlike the other database types,
        /// the maintenance windows, the alert switch and the stopped-by-user flag are read from the
        /// node in both modes, after the mode-specific setup.
        /// </summary>
        private void AddSqlServer(XElement server)
        {
            try
            {
                // Attribute returns null when the attribute is absent, so a node without Name
                // throws here and lands in the catch block, which skips this server.
                var serverName = server.Attribute("Name").Value;
                Debug.WriteLine("MW AddSqlServer() " + serverName);
                // Duplicate guard: each existing Name is compared with the upper-cased configured
                // name, and the SqlServer type is also required, so a server of another type with
                // the same name does not block this one. A match returns before anything is built
                // or counted.
                if (EnvVm.ServerVmsMasterList.OfType<IControllableServerObjectVm>().ToList().FirstOrDefault(x => x.Name == serverName.ToUpper() && x.InstanceType == InstanceType.SqlServer) != null) return;

                // int.Parse throws a FormatException on non-numeric text, which the catch block
                // turns into a logged, skipped node.
                var refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                if (refreshInterval < 2)
                {
                    refreshInterval = 2;
                }

                refreshInterval = 5;
                SqlServerVMDt vm;

                // Standalone mode: the desktop reaches the server itself, so it needs the stored
                // login and the local settings from the node.
                if (!App.IsConnectedToPriteZaService)
                {
                    var username = server.Attribute("Username").Value;
                    var pw = server.Attribute("Hash").Value;
                    // An empty Hash means no stored password; only a non-empty value is passed to
                    // UnprotectPw, so an empty string stays empty.
                    if (pw.Length > 0) pw = Helper.UnprotectPw(pw);
                    EnvVm.ConnectingIndicatorMessage = "Connecting To " + serverName;
                    vm = new SqlServerVMDt(serverName, server.Attribute("Guid").Value,
                        username,
                        pw,                        
                        refreshInterval, App.PriteZaServerProxy, server, IsLicenseValidForNewServer());
                    // WriteToLog is only taken from the node when the engine version has
                    // enterprise features; otherwise the view model keeps its own default.
                    if (Helper.HasEnterpriseFeatures(App.EngineVersion))
                    {
                        vm.WriteToLog = bool.Parse(server.Attribute("WriteToLog").Value);
                    }

                    // QueryTimeoutSeconds, RetryConnectionMinutes and
                    // BackgroundSamplingIntervalMinutes must be present and numeric, or the node
                    // is skipped through the catch block.
                    vm.QueryTimeoutSeconds = int.Parse(server.Attribute("QueryTimeoutSeconds").Value);
                    vm.RetryConnectionMinutes = int.Parse(server.Attribute("RetryConnectionMinutes").Value);
                    // TryReadServerAttribute supplies a default for nodes that lack the attribute,
                    // so nodes without it still load; a missing override becomes an empty string.
                    vm.PerfmonInstanceOveride = priteZaCommon.Helper.TryReadServerAttribute(server, "PerfmonInstanceOveride", "");

                    // A missing attribute defaults to true. The upper-cased comparison makes
                    // "true", "True" and "TRUE" all enable detection, and any other text disables
                    // it.
                    vm.DetectDeadlockDetails = priteZaCommon.Helper.TryReadServerAttribute(server, "DetectDeadlockDetails", "true").ToUpper()=="TRUE";

                    vm.BackgroundSamplingIntervalMinutes = int.Parse(server.Attribute("BackgroundSamplingIntervalMinutes").Value);
                    // Result blocks this thread until the trigger manager answers. A null answer
                    // falls back to the application's default group name.
                    var msg = App.TriggerManager.GetServerGroupName(serverName).Result;
                    if (msg != null)
                    {
                        vm.ServerGroupName = msg;
                    }
                    else
                    {
                        vm.ServerGroupName = App.DefaultServerGroupName;
                    }
                }
                else
                {
                    // Service mode: the license state comes from the service's per-server list.
                    // First throws when that list has no SqlServer entry with this exact name,
                    // which sends the node to the catch block without adding it.
                    var isLicensed = _serviceServerLicenseStates.First(x => x.ServerName == serverName && x.InstanceType == InstanceType.SqlServer).IsLicensed;
                    // No credentials are read from the node in this branch; the view model is
                    // built with an empty username and password.
                    vm = new SqlServerVMDt(serverName, "Guid1234Sample!", "", "", refreshInterval, App.PriteZaServerProxy, server, isLicensed);
                    vm.WriteToLog = false; //misleading here - service handles own data recording.
                    // These subscriptions let the view model react when the service stops or
                    // starts this server at the user's request.
                    App.PriteZaServerProxy.SqlServerStopped += vm.HandleServiceStoppedByUser;
                    App.PriteZaServerProxy.SqlServerStarted += vm.HandleServiceStartedByUser;

                    // When the status list is null, the view model keeps its initial UI state.
                    // Unlike the Azure, PostgreSQL, MariaDB and MySQL paths, there is no
                    // SetUiRunning fallback here.
                    if (currentServiceSqlServerStatuses != null)
                    {
                        // The status is matched by exact name, without the upper-casing used by
                        // the duplicate guard.
                        var status = currentServiceSqlServerStatuses.FirstOrDefault(x => x.Name == serverName && x != null);

                        if (status != null)
                        {
                            //need to get this from service - if user restarts desktop while service "retry connection" is active,
                            //the vm will be running, but the chartview will not be enabled in UI without this:
                            if (status.IsConnected)
                            {
                                vm.SetUiRunning();
                            }

                            // The cast requires ServerModel to be a SqlServerDt.
                            // RefreshServiceData copies the reported values into the model before
                            // the status is stored and the children are loaded from it.
                            var model = (SqlServerDt) vm.ServerModel;
                            model.RefreshServiceData(status);
                            vm.InitialStatusResponse = status;
                            // In service mode the group name comes from the service's status
                            // rather than from the trigger manager, which this branch never
                            // consults.
                            vm.ServerGroupName = status.ServerGroupName;
                            vm.CallLoadChildren();

                            if (vm.SqlDbSummaryVm != null)
                            {
                                // TryLoadChildren is only reached when the summary view model
                                // already exists.
                                vm.SqlDbSummaryVm.TryLoadChildren(false); //triggers lazy file and io load - does not refresh data
                            }
                        }
                        else if (vm.IsLicensed)
                        {
                            //service is not currently observing this server. enable ui.
                            vm.SetUiRunning();
                        }
                    }
                }

                // Maintenance window times and days are kept as strings, and durations as whole
                // hours. A missing attribute or a non-numeric duration throws, and the server is
                // not added.
                var maint = vm.MaintenanceWindows;
                maint.DailyStartTime = server.Attribute("MaintWindowDailyStartTime").Value;
                maint.DailyDurationHours = int.Parse(server.Attribute("MaintWindowDailyDurationHours").Value);
                maint.WeeklyDay = server.Attribute("MaintWindowWeeklyDay").Value;
                maint.WeeklyStartTime = server.Attribute("MaintWindowWeeklyStartTime").Value;
                maint.WeeklyDurationHours = int.Parse(server.Attribute("MaintWindowWeeklyDurationHours").Value);

                // bool.Parse accepts "true" or "false" in any letter case; other text throws into
                // the catch block.
                vm.MasterEnableAlerts = bool.Parse(server.Attribute("EnableAlerts").Value);

                // Here the flag is only stored; this method does not call SetUiStopped or
                // SetUiRunning based on it.
                vm.IsStoppedByUser = bool.Parse(server.Attribute("StoppedByUser").Value);

                // Registration comes after every attribute has been read, so a failure above never
                // puts a partly configured entry into the master list.
                AddNewServerVm(vm);

                // Both counters rise only for a server that reached AddNewServerVm; a duplicate or
                // failed node leaves them unchanged.
                App.CurrentConnections++;
                App.AddedConnections++;
            }
            catch (Exception ex)
            {
                // A missing attribute, a parse failure or a failed service lookup all end here.
                // The error is logged and queued for the application, and the method returns
                // normally, so the caller is not interrupted.
                logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" + ex);

                App.EnqueueException(ex, "mainwindow Window_Loaded, Reading conf.xml failed while reading a node");
            }

            Debug.WriteLine("Complete MW AddSqlServer()");
        }

        /// <summary>
        /// Adds an Azure SQL entry. In standalone mode it applies the shared settings inline rather
        /// than through ConfigServerFromXml, and it also resolves the server group from the trigger
        /// manager.
        /// </summary>
        private void AddAzureServer(XElement server, bool isFromService = false)
        {
            try
            {
                Debug.WriteLine("MW AddAzureServer() " + server.Attribute("Name").Value);

                var serverName = server.Attribute("Name").Value;
                // Unlike the other types, this guard ignores the instance type, so any existing
                // entry whose Name equals the upper-cased name blocks the Azure server.
                if (EnvVm.ServerVmsMasterList.OfType<IControllableServerObjectVm>().ToList().FirstOrDefault(x => x.Name == serverName.ToUpper()) != null) return;

                var refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                if (refreshInterval < 2)
                {
                    refreshInterval = 2;
                }

                refreshInterval = 5;
                DesktopAzureServerVM vm;

                if (!App.IsConnectedToPriteZaService)
                {
                    var username = server.Attribute("Username").Value;
                    var pw = server.Attribute("Hash").Value;
                    if (pw.Length > 0) pw = Helper.UnprotectPw(pw);
                    EnvVm.ConnectingIndicatorMessage = "Connecting To " + server.Attribute("Name").Value;
                    vm = new DesktopAzureServerVM(serverName, username, pw, refreshInterval, server,
                         IsLicenseValidForNewServer());
                    vm.QueryTimeoutSeconds = int.Parse(server.Attribute("QueryTimeoutSeconds").Value);
                    vm.RetryConnectionMinutes = int.Parse(server.Attribute("RetryConnectionMinutes").Value);
                    if (Helper.HasEnterpriseFeatures(App.EngineVersion))
                    {
                        vm.WriteToLog = bool.Parse(server.Attribute("WriteToLog").Value);
                    }

                    vm.BackgroundSamplingIntervalMinutes = int.Parse(server.Attribute("BackgroundSamplingIntervalMinutes").Value);

                    vm.IsStoppedByUser = bool.Parse(server.Attribute("StoppedByUser").Value);
                    Debug.WriteLine("MW AddAzureServer() 2");
                    // The stored stopped-by-user flag picks the initial UI state: a stopped server
                    // is shown halted, and any other server is shown running.
                    if (vm.IsStoppedByUser)
                    {
                        vm.SetUiStopped();
                    }
                    else
                    {
                        vm.SetUiRunning();
                    }
                    // Result blocks until the group name arrives; null falls back to the default
                    // group name.
                    var msg = App.TriggerManager.GetServerGroupName(serverName).Result;
                    if (msg != null)
                    {
                        vm.ServerGroupName = msg;
                    }
                    else
                    {
                        vm.ServerGroupName = App.DefaultServerGroupName;
                    }
                }
                else
                {
                    // First throws if the service list has no AzureSqlServer entry with this name,
                    // and the catch block then skips the node.
                    var isLicensed = _serviceServerLicenseStates.First(x => x.ServerName == serverName && x.InstanceType == InstanceType.AzureSqlServer).IsLicensed;
                    vm = new DesktopAzureServerVM(serverName, "", "", refreshInterval, server, isLicensed);                    
                    // The stop and start events used here are the Azure ones on the proxy.
                    App.PriteZaServerProxy.AzureServerStopped += vm.HandleServiceStoppedByUser;
                    App.PriteZaServerProxy.AzureServerStarted += vm.HandleServiceStartedByUser;
                    vm.WriteToLog = false; //misleading here - service handles own data recording.

                    // With a null status list the UI is set running. A non-null list that lacks
                    // this server leaves the UI state untouched.
                    if (currentServiceAzureServerStatuses != null)
                    {
                        var status = currentServiceAzureServerStatuses.FirstOrDefault(x => x.Name == serverName);
                        if (status != null)
                        {
                            //need to get this from service - if user restarts desktop while service "retry connection" is active,
                            //the vm will be running, but the chartview will not be enabled in UI without this:
                            if (status.IsConnected)
                            {
                                vm.SetUiRunning();
                            }

                            // The status is applied whether or not the server is connected; only
                            // the running UI state depends on IsConnected.
                            vm.UpdateFromServerStatusResponse(status);
                        }
                    }
                    else
                    {
                        vm.SetUiRunning();
                    }
                }

                Debug.WriteLine("MW AddAzureServer() 3");
                AddNewServerVm(vm);
                Debug.WriteLine("MW AddAzureServer() 4");
                App.CurrentConnections++;
                App.AddedConnections++;
            }
            catch (Exception ex)
            {
                logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" + ex);
                App.EnqueueException(ex, "mainwindow Window_Loaded, Reading conf.xml failed while reading a node");
            }

            Debug.WriteLine("Complete MW AddAzureServer()");
        }

        /// <summary>
        /// Applies the settings shared by the PostgreSQL, MariaDB and MySQL standalone paths.
        /// Callers run it after constructing the view model, so the stopped-by-user flag read here
        /// is what picks SetUiStopped or SetUiRunning. Attributes read through Attribute(...).Value
        /// throw when absent, and callers rely on their own catch blocks for that.
        /// </summary>
        private void ConfigServerFromXml(XElement server, AbstractServerVm vm)
        {
            // The connecting indicator shows this server's name while its settings are applied.
            EnvVm.ConnectingIndicatorMessage = "Connecting To " + server.Attribute("Name").Value;
            vm.QueryTimeoutSeconds = int.Parse(server.Attribute("QueryTimeoutSeconds").Value);
            vm.RetryConnectionMinutes = int.Parse(server.Attribute("RetryConnectionMinutes").Value);
            if (Helper.HasEnterpriseFeatures(App.EngineVersion))
            {
                vm.WriteToLog = bool.Parse(server.Attribute("WriteToLog").Value);
            }

            vm.BackgroundSamplingIntervalMinutes = int.Parse(server.Attribute("BackgroundSamplingIntervalMinutes").Value);

            vm.IsStoppedByUser = bool.Parse(server.Attribute("StoppedByUser").Value);
            Debug.WriteLine("MW AddAzureServer() 2");

            if (vm.IsStoppedByUser)
            {
                vm.SetUiStopped();
            }
            else
            {
                vm.SetUiRunning();
            }
        }        

        /// <summary>
        /// Adds a PostgreSQL entry. Here the clamped refresh interval is passed on unchanged: a
        /// configured 1 becomes 2, and a configured 10 stays 10.
        /// </summary>
        private void AddPgServer(XElement server, bool isFromService = false)
        {
            try
            {
                Debug.WriteLine("MW AddPgServer() " + server.Attribute("Name").Value);

                var serverName = server.Attribute("Name").Value;
                if (EnvVm.ServerVmsMasterList.OfType<IControllableServerObjectVm>().ToList().FirstOrDefault(x => x.Name == serverName.ToUpper() && x.InstanceType == InstanceType.Postgres) != null) return;

                var refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                if (refreshInterval < 2)
                {
                    refreshInterval = 2;
                }

               PgServerVmDt vm;

                if (!App.IsConnectedToPriteZaService)
                {
                    var username = server.Attribute("Username").Value;
                    var pw = server.Attribute("Hash").Value;
                    if (pw.Length > 0) pw = Helper.UnprotectPw(pw);
                    // PostgreSQL nodes also carry an operating-system login. Its password follows
                    // the same empty-means-none rule before decryption.
                    var osUsername = server.Attribute("OSUserName").Value;
                    var osPassword = server.Attribute("OSHash").Value;
                    if (osPassword.Length > 0) osPassword = Helper.UnprotectPw(osPassword);
                    // Apart from credentials and license, the boolean argument is the only value
                    // that differs between branches: true here, false in service mode.
                    vm = new PgServerVmDt(serverName, username,
                         pw, osUsername, osPassword
                        , refreshInterval, server,
                        true, IsLicenseValidForNewServer());
                    ConfigServerFromXml(server, vm);
                }
                else
                {
                    // First throws when the service list has no Postgres entry with this name, and
                    // the node is then skipped by the catch block.
                    var isLicensed = _serviceServerLicenseStates.First(x => x.ServerName == serverName && x.InstanceType == InstanceType.Postgres).IsLicensed;
                    vm = new PgServerVmDt(serverName, "", "", "", "", refreshInterval, server, false, isLicensed);
                    // The view model follows the proxy's PostgreSQL stop and start events.
                    App.PriteZaServerProxy.PgServerStopped += vm.HandleServiceStoppedByUser;
                    App.PriteZaServerProxy.PgServerStarted += vm.HandleServiceStartedByUser;
                    vm.WriteToLog = false; //misleading here - service handles own data recording.

                    // A null status list sets the UI running; a list without this server leaves
                    // the UI as constructed.
                    if (currentServicePgServerStatuses != null)
                    {
                        var status = currentServicePgServerStatuses.FirstOrDefault(x => x.Name == serverName);
                        if (status != null)
                        {
                            //need to get this from service - if user restarts desktop while service "retry connection" is active,
                            //the vm will be running, but the chartview will not be enabled in UI without this:
                            if (status.IsConnected)
                            {
                                vm.SetUiRunning();
                            }

                            // The last reported status is applied even when IsConnected is false.
                            vm.UpdateFromServerStatusResponse(status);
                        }
                    }
                    else
                    {
                        vm.SetUiRunning();
                    }
                }

                // Only reached when every read above succeeded, so the counters below stay in step
                // with the master list.
                AddNewServerVm(vm);


                App.CurrentConnections++;
                App.AddedConnections++;
            }
            catch (Exception ex)
            {
                logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" + ex);

                App.EnqueueException(ex, "mainwindow Window_Loaded, Reading conf.xml failed while reading a node");
            }

            Debug.WriteLine("Complete MW AddPgServer()");
        }

        /// <summary>
        /// Adds a MariaDB entry, built like the PostgreSQL one, with the same interval clamp and
        /// shared standalone settings.
        /// </summary>
        private void AddMariaDbServer(XElement server, bool isFromService = false)
        {
            try
            {
                Debug.WriteLine("MW AddMariaDbServer() " + server.Attribute("Name").Value);

                var serverName = server.Attribute("Name").Value;
                if (EnvVm.ServerVmsMasterList.OfType<IControllableServerObjectVm>().ToList().FirstOrDefault(x => x.Name == serverName.ToUpper() && x.InstanceType == InstanceType.MariaDb) != null) return;

                var refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                if (refreshInterval < 2)
                {
                    refreshInterval = 2;
                }

                MariaDbServerVmDt vm;

                if (!App.IsConnectedToPriteZaService)
                {
                    var username = server.Attribute("Username").Value;
                    var pw = server.Attribute("Hash").Value;
                    if (pw.Length > 0) pw = Helper.UnprotectPw(pw);
                    var osUsername = server.Attribute("OSUserName").Value;
                    var osPassword = server.Attribute("OSHash").Value;
                    // The operating-system password is only decrypted when the stored hash is
                    // non-empty.
                    if (osPassword.Length > 0) osPassword = Helper.UnprotectPw(osPassword);
                    vm = new MariaDbServerVmDt(serverName, username,
                         pw, osUsername, osPassword, refreshInterval, server,
                         true, IsLicenseValidForNewServer());
                    ConfigServerFromXml(server, vm);
                }
                else
                {
                    var isLicensed = _serviceServerLicenseStates.First(x => x.ServerName == serverName && x.InstanceType == InstanceType.MariaDb).IsLicensed;
                    vm =  new MariaDbServerVmDt(serverName, "", "", "", "", refreshInterval, server,false, isLicensed);
                    // In service mode a MariaDB view model listens to the proxy's MySQL stop and
                    // start events and takes its status from the MySQL status list, matched by
                    // name.
                    App.PriteZaServerProxy.MySqlServerStopped += vm.HandleServiceStoppedByUser;
                    App.PriteZaServerProxy.MySqlServerStarted += vm.HandleServiceStartedByUser;
                    vm.WriteToLog = false; //misleading here - service handles own data recording.

                    // A null status list sets the UI running; a list without this server leaves it
                    // untouched.
                    if (currentServiceMySqlServerStatuses != null)
                    {
                        var status = currentServiceMySqlServerStatuses.FirstOrDefault(x => x.Name == serverName);
                        if (status != null)
                        {
                            //need to get this from service - if user restarts desktop while service "retry connection" is active,
                            //the vm will be running, but the chartview will not be enabled in UI without this:
                            if (status.IsConnected)
                            {
                                vm.SetUiRunning();
                            }

                            vm.UpdateFromServerStatusResponse(status);
                        }
                    }
                    else
                    {
                        vm.SetUiRunning();
                    }
                }

                AddNewServerVm(vm);

                App.CurrentConnections++;
                App.AddedConnections++;
               
            }
            catch (Exception ex)
            {
                logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" + ex);

                App.EnqueueException(ex, "mainwindow Window_Loaded, Reading conf.xml failed while reading a node");
            }

            Debug.WriteLine("Complete MW AddMariaDbServer()");
        }

        /// <summary>
        /// Adds a MySQL entry. Unlike PostgreSQL and MariaDB, it tolerates nodes lacking the
        /// operating-system login attributes.
        /// </summary>
        private void AddMySqlServer(XElement server, bool isFromService = false)
        {
            try
            {
                Debug.WriteLine("MW AddMySqlServer() " + server.Attribute("Name").Value);

                var serverName = server.Attribute("Name").Value;
                if (EnvVm.ServerVmsMasterList.OfType<IControllableServerObjectVm>().ToList().FirstOrDefault(x => x.Name == serverName.ToUpper() && x.InstanceType == InstanceType.MySql) != null) return;

                var refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                if (refreshInterval < 2)
                {
                    refreshInterval = 2;
                }

                MySqlServerVmDt vm;

                if (!App.IsConnectedToPriteZaService)
                {
                    var username = server.Attribute("Username").Value;
                    var pw = server.Attribute("Hash").Value;
                    if (pw.Length > 0) pw = Helper.UnprotectPw(pw);

                    // When either attribute is missing, both are added to the node itself as empty
                    // strings, so the reads below succeed and the in-memory configuration now
                    // carries them.
                    if (server.Attribute("OSUserName") == null || server.Attribute("OSHash") == null)
                    {
                        //bug in versions below 4.2.xx where OSusername was not created at init - unlikley to happen now but should not hurt.
                        server.Add(new XAttribute("OSUserName", string.Empty));
                        server.Add(new XAttribute("OSHash", string.Empty));
                    }

                    var osUsername = server.Attribute("OSUserName").Value;
                    var osPassword = server.Attribute("OSHash").Value;
                    // The added empty hash skips decryption, so the view model receives an empty
                    // operating-system password.
                    if (osPassword.Length > 0) osPassword = Helper.UnprotectPw(osPassword);
                    vm = new MySqlServerVmDt(serverName, username,
                         pw, osUsername, osPassword, refreshInterval, server,
                        true, IsLicenseValidForNewServer());
                    ConfigServerFromXml(server, vm);
                }
                else
                {
                    // Unlike the other service paths, the MySQL one keeps the stored username and
                    // passes it to the view model; the passwords stay empty.
                    var username = server.Attribute("Username").Value;
                    var isLicensed = _serviceServerLicenseStates.First(x => x.ServerName == serverName && x.InstanceType == InstanceType.MySql).IsLicensed;
                    vm = new MySqlServerVmDt(serverName, username, "", "", "", refreshInterval, server, false, isLicensed);
                    App.PriteZaServerProxy.MySqlServerStopped += vm.HandleServiceStoppedByUser;
                    App.PriteZaServerProxy.MySqlServerStarted += vm.HandleServiceStartedByUser;
                    vm.WriteToLog = false; //misleading here - service handles own data recording.

                    // A null status list sets the UI running; otherwise the status is applied only
                    // when an entry with this exact name exists.
                    if (currentServiceMySqlServerStatuses != null)
                    {
                        var status = currentServiceMySqlServerStatuses.FirstOrDefault(x => x.Name == serverName);
                        if (status != null)
                        {
                            //need to get this from service - if user restarts desktop while service "retry connection" is active,
                            //the vm will be running, but the chartview will not be enabled in UI without this:
                            if (status.IsConnected)
                            {
                                vm.SetUiRunning();
                            }

                            vm.UpdateFromServerStatusResponse(status);
                        }
                    }
                    else
                    {
                        vm.SetUiRunning();
                    }
                }

                AddNewServerVm(vm);

                App.CurrentConnections++;
                App.AddedConnections++;
            }
            catch (Exception ex)
            {
                logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" + ex);

                App.EnqueueException(ex, "mainwindow Window_Loaded, Reading conf.xml failed while reading a node");
            }

            Debug.WriteLine("Complete MW AddMySqlServer()");
        }


        /// <summary>
        /// For an Oracle node, this performs only the duplicate check and the refresh-interval
        /// parsing. No view model is created or registered, and the counters are not changed.
        /// </summary>
        private void AddOracleServer(XElement server, bool isFromService = false)
        {
            try
            {
                Debug.WriteLine("MW AddOracleServer() " + server.Attribute("Name").Value);

                var serverName = server.Attribute("Name").Value;
                if (EnvVm.ServerVmsMasterList.OfType<IControllableServerObjectVm>().ToList().FirstOrDefault(x => x.Name == serverName.ToUpper() && x.InstanceType == InstanceType.Oracle) != null) return;

                var refreshInterval = int.Parse(server.Attribute("RefreshInterval").Value);
                if (refreshInterval < 2)
                {
                    refreshInterval = 2;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Reading conf.xml failed while reading a node - check the format of the xml. Message: \n" + ex);

                App.EnqueueException(ex, "mainwindow Window_Loaded, Reading conf.xml failed while reading a node");
            }

            Debug.WriteLine("Complete MW AddPgServer()");
        }


        /// <summary>
        /// Returns one attribute of the SQL Server node whose Name matches servername
        /// case-insensitively. A node counts as SQL Server when its Type equals the SqlServer enum
        /// name or the short form "sql".
        /// </summary>
        public string GetSqlConfServerAttribute(string servername, string attributename)
        {
            var item = "";
            var orderedServers = App.ServersXMLFile.Descendants("Server").Where(server => server.Attribute("Type").Value == InstanceType.SqlServer.ToString() || server.Attribute("Type").Value == "sql").OrderBy(server => server.Attribute("Name").Value);
            foreach (var server in orderedServers)
            {
                if (server.Attribute("Name").Value.ToUpper() == servername.ToUpper())
                {
                    // A matching node without the requested attribute returns an empty string at
                    // once, ending the search.
                    if (server.Attribute(attributename) == null)
                        return "";

                    // When several nodes match, the loop keeps going and the last in name order
                    // wins; with no match, the initial empty string is returned. Example: nodes
                    // named "db1" and "DB1" both match "Db1", and the one sorted later supplies
                    // the value.
                    item = server.Attribute(attributename).Value.ToString();
                }
            }

            return item;
        }
    }
}
