/*
 * Shows a status line for a MySQL server view model. When a view model of the expected type
 * becomes the data context, the control moves its refresh subscription from the previous model to
 * the new one. It then paints the status at once, asks the model to rebuild its collections, and
 * repaints after each later refresh event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using quateRo.ViewModel.Sql;
using System.Windows.Markup;
using System.Windows.Ink;
using priteZaCommon.Model;
using quateRo.ViewModel.MySql;
using priteZaCommon.Model.MySql;


namespace quateRo.View.MySql
{
    /// <summary>
    /// Interaction logic for MySqlDbSummary.xaml
    /// </summary>
    public partial class MySqlDbSummary : UserControl, IExcelExportable
    {
        private System.Threading.Timer _stateTimer;
        private bool _updatePaused;

        private MySqlDbSummaryVmDt _vm;


        public MySqlDbSummary()
        {
            InitializeComponent();
            _updatePaused = false;
        }
        public void ExportExcel()
        {
            MySqlDbSummaryVmDt dt = (MySqlDbSummaryVmDt)DataContext;
        }

        void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Other DataContext values, null included, are ignored and leave the previous
            // subscription and _vm in place.
            if (e.NewValue is MySqlDbSummaryVmDt)
            {
                // Detaching from the earlier model first keeps an old server's refreshes from
                // repainting this control.
                if (_vm != null)
                    _vm.ServerModel.DataRefreshed -= ServerModel_DataRefreshed;
                _vm = (MySqlDbSummaryVmDt)e.NewValue;
                _vm.ServerModel.DataRefreshed += ServerModel_DataRefreshed;
                ShowStatus();
                _vm.UpdateCollections();
            }

        }

        void ServerModel_DataRefreshed(object sender, System.EventArgs e)
        {
            // BeginInvoke queues ShowStatus on the control's dispatcher, so the text blocks are
            // touched only on the UI thread whichever thread raises the event.
            Dispatcher.BeginInvoke(new System.Action(ShowStatus));
        }

        /// <summary>
        /// The status bar tells whether the server answered its last sample, and how often it is sampled.
        /// </summary>
        void ShowStatus()
        {
            UpdateStatusLabel.Text = "Status:";
            // When disconnected, the model's connection error message follows the word after a
            // single space.
            ServerStatusText.Text = _vm.ServerModel.IsConnected ? "Connected" : "Disconnected " + _vm.ServerModel.SqlConnectionErrorMessage;
            UpdatePeriodLabel.Text = "Update Period (secs):";
            UpdatePeriodValue.Text = _vm.ServerModel.RefreshIntervalSecs.ToString();
        }

        Visibility IExcelExportable.Visibility { get => Visibility; set => Visibility = value; }
    }
}
