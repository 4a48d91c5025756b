/*
 * Handles the user interface events for the PostgreSQL active-session grid, along with one MySQL
 * blocking-grid key handler and several chart and tab handlers that are left empty. The radio
 * handler asks the view model's PgHistoryData to fill DisplayedQueriesList for the chosen filter,
 * rebinds the grid to that list and relabels the radios with session counts. Grid clicks, key
 * releases and the grid's first load refresh the statement text through UpdatePgActiveText. The
 * handlers reach shared state through _vm.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation; 
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using quateRo.ViewModel;
using Infragistics.Controls.Grids;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Threading;
using quateRo;
using Infragistics.Documents.Excel;
using Hardcodet.Wpf.TaskbarNotification;
using quateRo.View;
using quateRo.View.Sql;
using System.Windows.Media.TextFormatting;
using Point = System.Windows.Point;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for ServerHistory.xaml
    /// </summary>
    public partial class ServerHistory : UserControl
    {
        #region MySQL functions
        private void dataGridMySqlBlockingSessions_KeyDown(object sender, KeyEventArgs e)
        {
            // Each key press in the MySQL blocking grid refreshes the blocking text.
            UpdateBlockingMySqlText();
        }
        #endregion

        #region Floating cursor on perf chart
        private void ChartHourlyAlertCounts_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void SeriesHourlyAlertCounts_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion

        #region Postgres Active Session functions
        private void tabPgActive_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void tabPgActive_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void dataGridPgActives_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdatePgActiveText();
        }

        private void dataGridPgActives_KeyUp(object sender, KeyEventArgs e)
        {
            UpdatePgActiveText();
        }

        private void PgStatementText_Loaded(object sender, RoutedEventArgs e)
        {
        }


        private void dataGridPgActives_ActiveCellChanged(object sender, EventArgs e)
        {
        }

        private void dataGridPgActives_Loaded(object sender, RoutedEventArgs e)
        {
            // The data object or its list may still be unset when the grid loads, so the handler
            // returns without selecting anything.
            if (_vm.PgHistoryData == null || _vm.PgHistoryData.ActiveQueriesList == null)
            { return; }
            if (_vm.PgHistoryData.ActiveQueriesList.Count == 0)
            { return; }

            // Selecting the first session gives the statement text something to show at load time;
            // an empty list returned above, so index 0 exists here.
            dataGridPgActives.ActiveItem = _vm.PgHistoryData.ActiveQueriesList[0];
            UpdatePgActiveText();
        }

        private void PgSessionSelectionRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_vm.PgHistoryData == null)
            { return; }

            // These three checks are separate ifs, so a value that matches none of them leaves the
            // displayed list unchanged, yet the grid is still rebound and the labels refreshed.
            if (_vm.PgSessionSelectionEnum == SessionSelectionEnum.All)
            { _vm.PgHistoryData.DisplayAllSessions(); }
            if (_vm.PgSessionSelectionEnum == SessionSelectionEnum.Blocking)
            {_vm.PgHistoryData.DisplayBlockingSessions(); }
            if(_vm.PgSessionSelectionEnum == SessionSelectionEnum.Blocked)
            { _vm.PgHistoryData.DisplayBlockedSessions(); }

            // Clearing ItemsSource before setting it again forces a rebind even when
            // DisplayedQueriesList is the same list instance as before.
            dataGridPgActives.ItemsSource = null;
            dataGridPgActives.ItemsSource = _vm.PgHistoryData.DisplayedQueriesList;

            UpdatePgSessionLabels();
        }

        private void UpdatePgSessionLabels()
        {
            if (_vm.PgHistoryData == null)
            { return; }

            // Each label joins a fixed word with a count, so a BlockingSessionsCount of 3 reads
            // "Blocking 3".
            PgSessionsRadioAll.Content = string.Format("All {0}", _vm.PgHistoryData.AllSessionsCount);
            PgSessionsRadioBlocking.Content = string.Format("Blocking {0}", _vm.PgHistoryData.BlockingSessionsCount);
            PgSessionsRadioBlocked.Content = string.Format("Blocked {0}", _vm.PgHistoryData.BlockedSessionsCount);
        }
        #endregion
    }
}
