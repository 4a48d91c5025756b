using System.Windows;

namespace quateRo.View
{
    /// <summary>
    /// Shown instead of the new server wizard when this edition already monitors as many servers as it may.
    /// </summary>
    public partial class LicenseLimit
    {
        public LicenseLimit()
        {
            InitializeComponent();
            LimitText.Text = "No server can be added: this edition monitors at most " + App.ConcurrentConnectionsLimit + " servers at a time.";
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
