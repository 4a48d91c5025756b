/*
 * Keeps a database summary grid current by polling. A System.Threading.Timer fires first after 1
 * second and then every 2 seconds on a pool thread. If the control is visible and updates are not
 * paused, ReBindControls queues work on the UI dispatcher. That work rebinds the grid to the view
 * model's DbMetaDataList and refreshes its items.
 */
using System;
using System.Windows.Controls;
using quateRo.ViewModel.Azure;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Data;

namespace quateRo.View.Azure
{
    /// <summary>
    /// Interaction logic for AzureDbSummary.xaml
    /// </summary>
    public partial class AzureDbSummary : UserControl, IExcelExportable
    {
        private System.Threading.Timer _stateTimer;
        private bool _updatePaused;

        public AzureDbSummary()
        {
            this.InitializeComponent();
            _updatePaused = false;
            dataGridDbSummary.Columns[0].SortDirection = System.ComponentModel.ListSortDirection.Ascending;

            // Create a delegate that invokes methods for the timer.
            TimerCallback tcb = ProcessTimerEvent;

            // Create an object containing information to be
            // displayed by the timer's notification method.
            ClsTime ct = new ClsTime();

            // The timer is kept in a field so the control holds a reference to it. The arguments
            // are the callback, the state object, a 1000 ms first delay and a 2000 ms period.
            _stateTimer = new System.Threading.Timer(tcb, ct, 1000, 2000);
        }

        public void ExportExcel()
        {
            var vm = DataContext as AzureDbSummaryVM;

            UIHelper.ExportCsv(dataGridDbSummary, vm.Name + "_DatabaseSummary");
        }
        
        private void ProcessTimerEvent(Object obj)
        {
            // Marks the pool thread that runs the callback as a background thread and lowers its
            // priority.
            Thread.CurrentThread.IsBackground = true;
            Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;

            if (IsVisible && !_updatePaused)
                ReBindControls();
        }

        /// <summary>
        /// Passed to the timer as its state object; ProcessTimerEvent ignores its argument.
        /// </summary>
        private class ClsTime
        {
            public string GetTimeString()
            {
                string fullDate = DateTime.Now.ToString();
                // Takes everything after the first space of the culture-formatted date and time.
                // With no space, IndexOf returns -1 and Substring(0) gives the whole string.
                int idxOfspace = fullDate.IndexOf(" ");
                string fullTime = fullDate.Substring(idxOfspace + 1);
                return fullTime;
            }

            public ClsTime() { }

        }

        private void ReBindControls()
        {
            // BeginInvoke queues the rebind on the UI thread without waiting, because the grid can
            // only be touched there.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (DataContext != null)
                    {
                        AzureDbSummaryVM vm = DataContext as AzureDbSummaryVM;
                        if (vm != null)
                        {
                            dataGridDbSummary.DataContext = vm.DbMetaDataList;
                            // Refresh re-reads the items, so changes inside the same list object
                            // show up too.
                            dataGridDbSummary.Items.Refresh();
                        }
                    }
                }));
        }

        private void dataGridDbSummary_SourceUpdated(object sender, DataTransferEventArgs e)
        {
        }

        private void dataGridDbSummary_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
