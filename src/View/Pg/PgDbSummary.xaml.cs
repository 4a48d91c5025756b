/*
 * User control for a Postgres database summary that can be exported to Excel through
 * IExcelExportable. It keeps a System.Threading.Timer field and a pause flag. The constructor
 * loads the XAML and starts with updates not paused. The export method reads its view model from
 * DataContext.
 */
using System.Data.SqlClient;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Infragistics.Controls.Charts;
using Infragistics.Controls.Grids;
using Infragistics.Controls.Menus;
using Infragistics.Documents.Excel;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Editors;
using Infragistics.Windows.Editors.Events;
using Infragistics.Windows.Helpers;
using quateRo.ViewModel.Pg;
using priteZaCommon.Model.Pg.PgServer;
using NLog;
using static quateRo.App;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using FontFamily = System.Windows.Media.FontFamily;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace quateRo.View.Pg
{
    public partial class PgDbSummary : UserControl, IExcelExportable
    {
        /// <summary>
        /// System.Threading.Timer field; this class does not create or dispose it itself.
        /// </summary>
        private Timer _stateTimer;


        private bool _updatePaused;

        public PgDbSummary()
        {
            InitializeComponent();

            // Updates start unpaused each time a new control is built.
            _updatePaused = false;

        }


        #region Excel



        /// <summary>
        /// Does Not Work Very Well 
        /// </summary>
        public void ExportExcel()
        {
            // The cast throws InvalidCastException when DataContext holds an object of some other
            // type.
            var vm = (PgDbSummaryVmDt)DataContext;
        }

        #endregion

    }
}
