/*
 * Builds and tracks the performance-tuning tree. PopulateSchemaTreeData rebuilds ServersVmsList
 * from the application's master server list. It creates one node for each licensed SqlServerVMDt,
 * MariaDbServerVmDt, MySqlServerVmDt, PgServerVmDt or DesktopAzureServerVM, and adds database
 * child nodes under the SQL and Azure servers. Assigning CurrentSelectedPerfTreeNode records which
 * typed node is selected and derives CurrentServerName, CurrentDatabaseName and
 * SelectedObjectSummary from it. The constructor assigns an empty placeholder node, so the
 * selection is non-null from the start.
 */
using priteZaCommon;
using priteZaCommon.Vm;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.MariaDb;
using quateRo.ViewModel.MySql;
using quateRo.ViewModel.PerfTuning;
using quateRo.ViewModel.Pg;
using quateRo.ViewModel.Sql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace quateRo.ViewModel
{
    public class PerfTuningManagerVM : TreeViewItemVM
    {
        /// <summary>
        /// Backing field for the selected node; the setter stores any value without an equality
        /// check.
        /// </summary>
        private PerfTuningNodeVM _currentSelectedPerfTreeNode;
        /// <summary>
        /// Typed views of the selected node: the setter nulls all four and then sets at most one
        /// matching the node's type, so a reference from an earlier selection never survives.
        /// </summary>
        public PerfTuningSqlServerNodeVM SelectedPerfSqlServerVM;
        public PerfTuningMySqlServerNodeVM SelectedPerfMyServerVM;
        public PerfTuningSqlDBNodeVM SelectedPerfDatabaseVM;
        public PerfTuningAzureDBNodeVM SelectedPerfAzureDatabaseVM;
        private string _currentServerName;
        private string _currentDatabaseName;
        private string _selectedObjectSummary;

        public PerfTuningNodeVM CurrentSelectedPerfTreeNode
        {
            get
            {
                return _currentSelectedPerfTreeNode;
            }
            set
            {                
                // This setter runs on every assignment, even of the same node, and raises no
                // notification for this property itself; only the three derived properties notify,
                // and only when their values change.
                _currentSelectedPerfTreeNode = value;

                // Clear out the current referenced VMs
                this.SelectedPerfSqlServerVM = null;
                this.SelectedPerfAzureDatabaseVM = null;
                this.SelectedPerfDatabaseVM = null;
                this.SelectedPerfMyServerVM = null;

                // The first matching type test wins; a node that matches none, such as the plain
                // PerfTuningNodeVM from the constructor, leaves the name and summary properties as
                // they were.
                if (value is PerfTuningSqlServerNodeVM)
                {
                    this.SelectedPerfSqlServerVM = (PerfTuningSqlServerNodeVM)value;

                    CurrentServerName = this.SelectedPerfSqlServerVM?.Name;
                    CurrentDatabaseName = string.Empty;
                    // The count covers every child of the server node; a server named SQL01 with
                    // three database nodes gives "SQL01 (3 Databases)".
                    SelectedObjectSummary = string.Format("{0} ({1} Databases)", CurrentServerName, value.Children.Count);
                }
                else if (value is PerfTuningMySqlServerNodeVM)
                {
                    this.SelectedPerfMyServerVM = (PerfTuningMySqlServerNodeVM)value;
                    CurrentServerName = this.SelectedPerfMyServerVM?.Name;
                    CurrentDatabaseName = string.Empty;
                    SelectedObjectSummary = $"{CurrentServerName} ";
                }
                else if (value is PerfTuningSqlDBNodeVM)
                {
                    this.SelectedPerfDatabaseVM = (PerfTuningSqlDBNodeVM)value;
                    // The server name comes through the database's SqlDb.ParentSqlServer chain; a
                    // null link gives a null name, which interpolation renders as empty, so
                    // database Sales then yields ".Sales".
                    CurrentServerName = this.SelectedPerfDatabaseVM?.SqlDb?.ParentSqlServer?.Name;
                    CurrentDatabaseName = this.SelectedPerfDatabaseVM?.Name;
                    SelectedObjectSummary = $"{CurrentServerName}.{CurrentDatabaseName}";
                }
                else if (value is PerfTuningAzureDBNodeVM)
                {
                    this.SelectedPerfAzureDatabaseVM = (PerfTuningAzureDBNodeVM)value;
                    // Azure database nodes carry their server name directly in Server instead of
                    // through a parent chain.
                    CurrentServerName = this.SelectedPerfAzureDatabaseVM?.Server;
                    CurrentDatabaseName = this.SelectedPerfAzureDatabaseVM?.Name;
                    SelectedObjectSummary = $"{CurrentServerName}.{CurrentDatabaseName}";
                }
                else if (value is PerfTuningAzureServerNodeVM)
                {
                    // This branch sets no typed reference and clears CurrentDatabaseName.
                    PerfTuningAzureServerNodeVM svm = (PerfTuningAzureServerNodeVM)value;

                    CurrentServerName = svm.Name;
                    CurrentDatabaseName = string.Empty;
                    // Appending an empty string turns a null name into an empty summary instead of
                    // null.
                    SelectedObjectSummary = CurrentServerName + "";
                }
                else if (value is PerfTuningPgServerNodeVM)
                {
                    // The Pg branch also sets no typed reference, so all four stay null after a Pg
                    // server is selected.
                    CurrentServerName = ((PerfTuningPgServerNodeVM)value).Name;
                    CurrentDatabaseName = string.Empty;
                    SelectedObjectSummary = CurrentServerName + "";
                }                
            }
        }

        public string CurrentServerName
        {
            get
            {
                return _currentServerName;
            }
            set
            {
                // Same-value assignments return early, so selecting another node under the same
                // server raises no CurrentServerName notification.
                if (_currentServerName == value)
                    return;

                _currentServerName = value;
                OnPropertyChanged("CurrentServerName");
            }
        }

        public string CurrentDatabaseName
        {
            get
            {
                return _currentDatabaseName;
            }
            set
            {
                if (_currentDatabaseName == value)
                    return;

                _currentDatabaseName = value;
                OnPropertyChanged("CurrentDatabaseName");
            }
        }

        public string SelectedObjectSummary
        {
            get { return _selectedObjectSummary; }
            set
            {
                if (_selectedObjectSummary == value)
                    return;

                _selectedObjectSummary = value;
                OnPropertyChanged("SelectedObjectSummary");
            }
        }

        /// <summary>
        /// Root nodes built by PopulateSchemaTreeData; it is a plain List, so adding or clearing
        /// raises no collection-change events.
        /// </summary>
        public List<PerfTuningNodeVM> ServersVmsList { get; set; } = new List<PerfTuningNodeVM>();

        public PerfTuningManagerVM() : base()
        {
            // This goes through the setter; the plain node matches no branch, so the three name
            // properties stay null until a typed node is selected.
            CurrentSelectedPerfTreeNode = new PerfTuningNodeVM();
        }

        /// <summary>
        /// Populate a simple Server -> DB tree
        /// </summary>
        public void PopulateSchemaTreeData()
        {
            // Any exception is logged and swallowed; servers added before it stay in
            // ServersVmsList, so a failure can leave a partial tree.
            try
            {
                // Cleared first so each call rebuilds the tree instead of appending duplicate
                // server nodes.
                ServersVmsList.Clear();

                // Create Perf Server VMs
                foreach(var lvm in App.Mw.EnvVm.ServerVmsMasterList)
                {
                    switch (lvm)
                    {
                        case SqlServerVMDt sqlServer:

                            if(sqlServer.IsLicensed)
                            {
                                // Asks SqlDbSummaryVm to load its children before the loop below
                                // reads them.
                                sqlServer.SqlDbSummaryVm.TryLoadChildren(true);
                                var psvm = new PerfTuningSqlServerNodeVM(sqlServer);
                                ServersVmsList.Add(psvm);

                                // Add Databases as children of this Server VM
                                foreach (var dblvm in sqlServer.SqlDbSummaryVm.Children)
                                {
                                    // Only SqlDbVM children become database nodes; other child
                                    // types are ignored.
                                    switch (dblvm)
                                    {
                                        case SqlDbVM sqlDb:
                                            var pvmdb = new PerfTuningSqlDBNodeVM(sqlDb, psvm);
                                            psvm.Children.Add(pvmdb);
                                            break;
                                    }
                                }
                            }
                            break;
                        case MariaDbServerVmDt mariadbServer:

                            if (mariadbServer.IsLicensed)
                            {
                                // MariaDb, MySql and Pg servers become nodes with no database
                                // children.
                                var mdbavm = new PerfTuningMariaDbServerNodeVM(mariadbServer);
                                ServersVmsList.Add(mdbavm);
                            }
                            break;
                        case MySql.MySqlServerVmDt mysqlServer:
                            
                            if (mysqlServer.IsLicensed)
                            {
                                var mvm = new PerfTuningMySqlServerNodeVM(mysqlServer);
                                ServersVmsList.Add(mvm);
                            }
                            break;
                        case PgServerVmDt pgsqlServer:

                            if (pgsqlServer.IsLicensed)
                            {
                                var pgvm = new PerfTuningPgServerNodeVM(pgsqlServer);
                                ServersVmsList.Add(pgvm);
                            }
                            break;
                        case DesktopAzureServerVM azureServer:
                             if(azureServer.IsLicensed)
                            { 
                                // Child loading is requested only when the server has fewer than
                                // two children; with two or more, the existing children are used
                                // as they are.
                                if(azureServer.Children.Count < 2)
                                    azureServer.CallLoadChildren();
                            
                                var aptpsvm = new PerfTuningAzureServerNodeVM(azureServer);
                                ServersVmsList.Add(aptpsvm);

                                // Add DBs
                                foreach (var dblvm in azureServer.Children)
                                {
                                    // Only licensed DesktopAzureDbVM children are added, each
                                    // paired with the new server node.
                                    if (dblvm is DesktopAzureDbVM)
                                    {
                                        var azuredb = (DesktopAzureDbVM)dblvm;

                                        if (azuredb.IsLicensed)
                                        {
                                            var apvmdb = new PerfTuningAzureDBNodeVM(azuredb, aptpsvm);
                                            aptpsvm.Children.Add(apvmdb);
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }                
            }
            catch (Exception ex)
            {
                // The error is not rethrown, so callers see a normal return.
                _logger.Error(ex);
            }
        }
    }
}
