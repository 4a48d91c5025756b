using System.Windows;

namespace quateRo.View
{
    /// <summary>
    /// Tells the user that this edition has reached its limit of monitored servers.
    /// </summary>
    public partial class FreeEditionLimitWarning
    {
        public FreeEditionLimitWarning()
        {
            InitializeComponent();
            LimitText.Text = "This edition monitors at most " + App.ConcurrentConnectionsLimit + " servers at a time.";
            EditionText.Text = "This copy runs the " + App.EngineVersionName + " edition; " + App.CurrentConnections + " servers are connected.";
        }

        private void EnterLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            var eid = new Crypto.EvaluationInfoDialog(App.License) { StartPane = Crypto.EvaluationDialogPane.EnterLicense };
            // An accepted licence is loaded the same way as from the main window's licence menu.
            if (eid.ShowDialogInt() == true)
            {
                App.SetLMetaData();
            }
            Close();
        }
    }
}
