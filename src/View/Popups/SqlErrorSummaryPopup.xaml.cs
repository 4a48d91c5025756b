/*
 * Shows a list of logged SQL errors in a grid. The OK button only closes the window; the log
 * button closes it and then opens the connectivity log through the main window.
 */
using MahApps.Metro.Controls;
using priteZaCommon.Model;
using System.Collections.Generic;
using System.Windows;

namespace quateRo.View.Popups
{
    /// <summary>
    /// Interaction logic for SqlErrorSummaryPopup.xaml
    /// </summary>
    public partial class SqlErrorSummaryPopup : MetroWindow
    {
        public SqlErrorSummaryPopup(List<LoggedSqlError> loggedSqlErrorsList)
        {
            InitializeComponent();
            // The grid shows the objects in the caller's list directly.
            this.dataGridErrors.ItemsSource = loggedSqlErrorsList;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void logButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            await App.Mw.ViewConnectivityLog();
        }
    }
}
