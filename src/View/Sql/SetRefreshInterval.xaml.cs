/*
 * Edits one server's refresh interval, in seconds, as a dialog. SqlServerVm must be set before the
 * window loads, because Window_Loaded reads its interval into the numeric field. OK stores the
 * value on the server model, then in the matching Server element of the XML file named by the
 * ServersFile application property. Cancel only sets DialogResult to false.
 */
using quateRo.ViewModel.Sql;
using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;

namespace quateRo.View.Sql
{
    /// <summary>
    /// Interaction logic for SetRefreshInterval.xaml
    /// </summary>
    public partial class SetRefreshInterval : Window
    {
        #region Properties
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public SqlServerVMDt SqlServerVm { get; set; }
        #endregion

        #region Constructor
        public SetRefreshInterval()
        {
            InitializeComponent();
        }
        #endregion

        #region Private methods
        private void SetInterval()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }));

            // The value is turned into text once, so the same string is parsed for the model and
            // written as the XML attribute; for 30, both get "30".
            string newInterval = refreshIntervalSeconds.Value.ToString();
            SqlServerVm.ServerModel.RefreshIntervalSecs = int.Parse(newInterval);

            try
            {
                XDocument xdoc = XDocument.Load((string)(System.Windows.Application.Current.Properties["ServersFile"]));
                // Picks the first Server element whose Name equals the model's name; if none
                // matches, the next line throws and the catch reports it.
                XElement xml2 = xdoc.Descendants("Server").Where(xml =>
                (xml.Attribute("Name").Value) == SqlServerVm.ServerModel.Name).FirstOrDefault();
                xml2.Attribute("RefreshInterval").Value = newInterval;
                xdoc.Save((string)(System.Windows.Application.Current.Properties["ServersFile"]));
            }
            catch (Exception regException)
            {
                Debug.WriteLine("Error setting interval in Servers.xml: " + regException.Message);
                logger.Error(regException, "Error setting interval in Servers.xml");
                App.EnqueueException(regException, "Error setting interval in Servers.xml");
                this.Cursor = Cursors.Arrow;
            }
            // Set even when saving failed, because the model already holds the new interval.
            DialogResult = true;      
            Dispatcher.Invoke(new Action(() =>
            {
                Mouse.OverrideCursor = null;
            }));
        }
        #endregion

        #region Event handlers
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            SetInterval();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            refreshIntervalSeconds.Focus();
            refreshIntervalSeconds.Value = SqlServerVm.ServerModel.RefreshIntervalSecs;
        }
        #endregion
    }
}
