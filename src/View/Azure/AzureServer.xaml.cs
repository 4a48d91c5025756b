/*
 * Shows one Azure server from a DesktopAzureServerVM data context: a change of data context or a
 * refresh event calls UpdateUi. UpdateUi queues its work on the control's dispatcher. That work
 * clears the item sources of the charts in the visual tree, rebinds the database summary grid to
 * the view model's metadata list, and highlights a status text when the server lacks the
 * performance-view state. The remaining handlers switch the cursor over expanders, open hyperlinks
 * in an external process, and stop some chart mouse events from bubbling.
 */
using quateRo.Model;
using quateRo.ViewModel.Azure;
using System.Collections.Generic;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Windows.Media;
using priteZaCommon.Model;
using priteZaCommon.Model.Azure;
using System.Windows.Markup;
using Infragistics.Controls.Charts;

namespace quateRo.View.Azure
{
    /// <summary>
    /// Interaction logic for AzureServer.xaml
    /// </summary>
    public partial class AzureServer : UserControl
    {
        public bool DataBinding { get; set; } = false;

        public AzureServer()
        {
            InitializeComponent();
        }

 


        /// <summary>
        /// Reads the view model by an explicit cast, so a data context of another type throws
        /// InvalidCastException. A null data context, or a view model without a server, returns
        /// without touching the grid.
        /// </summary>
        public void BindControls()
        {
            DesktopAzureServerVM vm = (DesktopAzureServerVM)DataContext;
            if (vm == null || vm.AzureServer == null) return;

            priteZaCommon.Model.Azure.AzureServer s = vm.AzureServer;

            // Clearing ItemsSource first makes the grid rebuild its rows even when DbMetaDataList
            // is the same list instance as before, because assigning an equal value to a
            // dependency property raises no change.
            DataGridDbSummary.ItemsSource = null;
            DataGridDbSummary.ItemsSource = vm.DbMetaDataList;
        }

    


 


        /// <summary>
        /// Passes every visual that UIHelper.GetChildren returns for this control to
        /// UIHelper.UnbindGraphItemSource, so charts drop their old data before a rebind.
        /// </summary>
        public void UnbindGraphs()
        {
            foreach (Visual visual in UIHelper.GetChildren(this, true))
            {
                UIHelper.UnbindGraphItemSource(visual);
            }
        }








        /// <summary>
        /// Queues the refresh with BeginInvoke, so any thread may call it, including the thread
        /// that raises a refresh event. The call returns before the work runs. Inside the queued
        /// work, graphs are unbound before the grid is bound again.
        /// </summary>
        public void UpdateUi()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The catch writes any failure, including a failed cast of the data context, to
                // the debug output. Without it the exception would escape on the dispatcher
                // thread.
                try
                {
                    DesktopAzureServerVM vm = (DesktopAzureServerVM)DataContext;
                    if (vm != null && vm.AzureServer != null)
                    {
                        UnbindGraphs();
                        BindControls();
                        priteZaCommon.Model.Azure.AzureServer azureServer = vm.AzureServer;


                        if (azureServer != null)
                        {
                            // Scales the view model's interval by eight; for example, an Interval
                            // of 15 gives 120.
                            int range = vm.Interval * 8;

                            List<double> values = new List<double>();
                         

                            // Without the performance-view state the text is shown on orange.
                            // Otherwise the background is reset to null, so a highlight from an
                            // earlier refresh does not stay.
                            if (!azureServer.HasViewServerPerformanceState)
                            {
                                HasViewServerPerformanceStateValueText.Background = Brushes.Orange;
                            }
                            else
                            {
                                HasViewServerPerformanceStateValueText.Background = null;
                            }

                          
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                }

            }), null);
        }


      
      


        /// <summary>
        /// Its signature matches EventHandler, so it can subscribe directly to a refresh event and
        /// repeat the whole UpdateUi pass.
        /// </summary>
        public void HandleAzureServerRefresh(object sender, EventArgs e)
        {
            UpdateUi();
        }
 
     



       



        /// <summary>
        /// Starts a process for the absolute link address. Setting Handled stops the Hyperlink from
        /// also carrying out its own navigation.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Leaves a Wait cursor in place, so a busy indication is not replaced by the hand.
        /// </summary>
        private void Expander_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.Cursor != Cursors.Wait)
            {
                this.Cursor = Cursors.Hand;
            }
        }

      


        /// <summary>
        /// Setting the cursor to null restores the cursor inherited from the parent, unless a Wait
        /// cursor is showing.
        /// </summary>
        private void Expander_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.Cursor != Cursors.Wait)
            {
                this.Cursor = null;
            }
        }

    

 





  

        private void ChartConnections_MouseDown(object sender, MouseButtonEventArgs e)
        {
 
        }

      

        /// <summary>
        /// Every new data context, including null, triggers a full refresh; UpdateUi skips the work
        /// when no server is present.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateUi();
        }

        /// <summary>
        /// Marking the right-button press as handled keeps it from reaching parent elements.
        /// </summary>
        private void ChartConnections_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Marking the left-button release as handled likewise stops it from bubbling past the
        /// chart.
        /// </summary>
        private void ChartConnections_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void MenuItemSessions_Click(object sender, EventArgs e)
        {
        
        }

        private void MenuItemSessionsHour_Click(object sender, EventArgs e)
        {
        }

        private void MenuItemSessions12_Click(object sender, EventArgs e)
        {
        }

        private void MenuItemSessionsDay_Click(object sender, EventArgs e)
        {
        }

        private void MenuItemSessionsWeek_Click(object sender, EventArgs e)
        {
        }

        private void MenuItemMaxSessionConfig_Click(object sender, EventArgs e)
        {
        }

        private void MenuItemMaxSessionHistory_Click(object sender, EventArgs e)
        {
        }

        private void MenuItemLongRunningConfig_Click(object sender, EventArgs e)
        {
        }

        private void MenuItemLongRunningHistory_Click(object sender, EventArgs e)
        {
        }

        private void MenuItemBlockingConfig_Click(object sender, EventArgs e)
        {
        }

        private void MenuItemBlockingHistory_Click(object sender, EventArgs e)
        {
        }


        private void DataGridDbSummary_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
  
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
         
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
         
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
      
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
        
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
           
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
       
        }
    }
}
