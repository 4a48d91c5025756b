using priteZaCommon.Vm.Azure;
using System.Diagnostics;
using priteZaCommon.Model.Azure;
using System;
using System.Windows;
using System.Windows.Threading;
using priteZaCommon.DTO.Sql;
using priteZaCommon;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.Azure
{
    /// <summary>
    /// Tree branch with one node per distinct elastic pool among the server's databases.
    /// RefreshPools builds these nodes.
    /// </summary>
    public class AzureElasticPoolSummaryVM : TreeViewItemVM
    {
        // this class need to both show logical server children and azureserver children
        // but only desktop azureservervm has connectio strings, so we keep the reference:
        public DesktopAzureServerVM ParentAzureServerVM { get; set;}

        private string _treeNodeDisplayText;
        public string TreeNodeDisplayText
        {
            get { return _treeNodeDisplayText; }
            set
            {
                if (_treeNodeDisplayText == value)
                    return;

                _treeNodeDisplayText = value;
                OnPropertyChanged("TreeNodeDisplayText");
            }
        }


        /// <summary>
        /// This is only for avoiding duplicate refreshes of the elastic pools due to rapid fire:
        /// </summary>
        protected DateTime _lastPoolsUpdateTime = DateTime.MinValue;

        // we use this constructor in the azure server vm xaml to create this branch without children loaded lazily because lazily calls the child vm constructor:
        protected AzureElasticPoolSummaryVM(TreeViewItemVM parent, bool lazyLoadChildren) : base(parent, lazyLoadChildren)
        {

        }

        public AzureElasticPoolSummaryVM(DesktopAzureServerVM parentAzureServerVM) : base(null, true)
        {
            this.ParentAzureServerVM = parentAzureServerVM;
            // The count stays at 0 until RefreshPools runs.
            TreeNodeDisplayText = "Elastic Pools (0)";

            IconPath = "Images\\folder.png";

            // delete the pool vm children created in the azureservervm xaml:
            Children.Clear();


        }

        private void ParentAzureServerVM_DataRefreshed(object sender, EventArgs e)
        {
       

        }
        public void RefreshPools()
        {
            // Calls within 10 seconds of the last accepted one are ignored. Example: calls at
            // 12:00:00 and 12:00:07 run only the first, and a call at 12:00:11 runs again.
            if ((DateTime.Now - _lastPoolsUpdateTime).TotalSeconds < 10)
            {
                return;
            }

            // Stamped before the dispatched work runs, so a call whose work fails still blocks
            // others for 10 seconds.
            _lastPoolsUpdateTime = DateTime.Now;

            Debug.WriteLine("AzureElasticPoolSummaryVM: RefreshPools called at " + DateTime.Now.ToString("HH:mm:ss.fff"));

            // the ddata we're creating the branch off is a collection that also gets refrehsed in a background thread:
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {

                    if (this.ParentAzureServerVM.AzureServer == null || this.ParentAzureServerVM.AzureServer.ChildAzureDbs == null)
                    {
                        return;
                    }

                    // Locks are taken in this order: databases, then children. Other code that
                    // takes both should use the same order to avoid deadlock.
                    lock (this.ParentAzureServerVM.AzureServer.ChildAzureDbs)
                    {
                        lock (this.Children)
                        {

                            foreach (AzureDb azDb in this.ParentAzureServerVM.AzureServer.ChildAzureDbs)
                            {
                                // Databases with no pool name, or with "N/A", get no node.
                                if (!string.IsNullOrEmpty(azDb.ElasticPoolName))
                                {
                                    if (azDb.ElasticPoolName == "N/A")
                                    {
                                        continue;
                                    }

                                    // Nodes are only added here, never removed, so a pool no
                                    // database belongs to any more keeps its node.
                                    bool found = false;
                                    foreach (var item in Children)
                                    {
                                        if (item is AzureElasticPoolVMDt)
                                        {
                                            var poolVM = (AzureElasticPoolVMDt)item;
                                            if (poolVM.PoolName == azDb.ElasticPoolName)
                                            {
                                                found = true;
                                            }
                                        }
                                    }

                                    if (!found)
                                    {
                                        var elasticPoolVM = new AzureElasticPoolVMDt(ParentAzureServerVM, azDb.ElasticPoolName);

                                        Children.Add(elasticPoolVM);
                                    }
                                }
                            }
                        }
                    }

                    // Counts all children, not only the pool nodes added above.
                    TreeNodeDisplayText = "Elastic Pools (" + Children.Count + ")";
                }

                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            } ));
           
        }
    }
}
