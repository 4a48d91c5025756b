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
        /// <summary>
        /// Timer handle and pause flag for periodic updates. Only the constructor touches them
        /// here.
        /// </summary>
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

        /// <summary>
        /// Only a MySqlDbSummaryVmDt context is taken up. Null or any other type leaves _vm as it
        /// was and skips the collection refresh.
        /// </summary>
        void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is MySqlDbSummaryVmDt)
            {
                _vm = (MySqlDbSummaryVmDt)e.NewValue;
                _vm.UpdateCollections();
            }

        }

        /// <summary>
        /// Explicit interface member that forwards to the control's own WPF Visibility.
        /// </summary>
        Visibility IExcelExportable.Visibility { get => Visibility; set => Visibility = value; }
    }
}
