using System.Windows;

namespace quateRo.View
{
    /// <summary>
    /// Tells the user that a feature needs the Enterprise edition and which edition runs now.
    /// </summary>
    public partial class EnterpriseLicenseWarning
    {
        public EnterpriseLicenseWarning()
        {
            InitializeComponent();
            EditionText.Text = "This copy runs the " + App.EngineVersionName + " edition.";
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
