/*
 * Lets the user edit AWS and Azure credentials and regions. They are loaded when the control
 * becomes visible and saved either to the connected service's options or to local application
 * settings. LoadOptions fills the controls from whichever source applies and only then clears
 * _loadingControls; Save checks that flag, so nothing is written before a load has finished
 * without error. Secrets are stored through Helper.ProtectPw and shown after Helper.UnprotectPw.
 * The test button checks each provider whose three fields are filled, through the service when
 * connected and through CloudAccessHelper otherwise, and boolean flags keep overlapping loads and
 * tests from running at once.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows.Controls;
using priteZaCommon;
using priteZaCommon.Helpers;
using NLog;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;


namespace quateRo.View.Settings
{
	/// <summary>
	/// Interaction logic for CloudProviders.xaml
	/// </summary>
	public partial class CloudProviders : UserControl
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Starts true so Save does nothing until LoadOptions has populated the fields. It is
        /// cleared only by a load that finishes without an exception, so after a failed load saving
        /// stays disabled.
        /// </summary>
        private bool _loadingControls = true;
        private bool _isLoadingOptions;
        /// <summary>
        /// Set while a connection test runs; a second click during that time returns at once.
        /// </summary>
        private bool _isTestingLogin;

        public CloudProviders()
        {
            InitializeComponent();
        }
        
        private void AWSSecret_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Save();
        }

        /// <summary>
        /// The connected branch edits App.ServiceOptionsData in place and sends that same object to
        /// SaveServiceOptions. The offline branch writes Properties.Settings.Default and persists
        /// it with Save(). Either way ShowSaveUi follows, and exceptions are only logged.
        /// </summary>
        private void Save()
        {
            if (_loadingControls)
            {
                return;
            }

            App.AddFeatureUse("CloudSetngsSve");
            try
            {
                if (App.IsConnectedToPriteZaService)
                {
                    var data = App.ServiceOptionsData;
                    data.AWSKey = AWSKey.Text;
                    // An empty AWS secret box leaves the stored hash as it was, so other fields
                    // can be saved without retyping the secret.
                    if (AWSSecret.Password.Length > 0)
                    {
                        data.AWSSecretHash = Helper.ProtectPw(AWSSecret.Password);
                    }
                    data.AWSRegion = AWSRegion.Text;
                    data.AzureRegion = AzureRegion.Text;
                    data.AzureClientId = AzureClientId.Text;
                    // An empty Azure secret box sets the stored hash in the service options to
                    // null. The offline branch below keeps the old hash instead.
                    data.AzureClientSecretHash = AzureSecret.Password.Length > 0 ? Helper.ProtectPw(AzureSecret.Password) : null;
                    data.AzureTenantId = AzureTenantId.Text;

                    var svc = App.PriteZaServerProxy.Service;
                    svc.SaveServiceOptions(App.ServiceOptionsData);
                }
                else
                {
                    Properties.Settings.Default.AWSKey = AWSKey.Text;
                    if (AWSSecret.Password.Length > 0)
                    {
                        Properties.Settings.Default.AWSSecretHash = Helper.ProtectPw(AWSSecret.Password);
                    }
                    Properties.Settings.Default.AWSRegion = AWSRegion.Text;
                    Properties.Settings.Default.AzureTenantId = AzureTenantId.Text;
                    Properties.Settings.Default.AzureClientId = AzureClientId.Text;
                    if (AzureSecret.Password.Length > 0)
                    {
                        Properties.Settings.Default.AzureClientSecretHash = Helper.ProtectPw(AzureSecret.Password);
                    }
                    Properties.Settings.Default.AzureRegion = AzureRegion.Text;

                    Properties.Settings.Default.Save();                    
                }
                App.Mw.SettingsContainer1.ShowSaveUi();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        public async Task LoadOptions()
        {
            // Re-entry guard: IsVisibleChanged can fire again while a load is awaiting
            // GetServerOptions, and the second call then returns without touching the fields.
            if (_isLoadingOptions)
            {
                return;
            }

            _isLoadingOptions = true;

            try
            {

                if (App.IsConnectedToPriteZaService)
                {
                    // Refreshes App.ServiceOptionsData from the server before reading it. If it is
                    // still null, the fields keep their current values and _loadingControls is
                    // still cleared.
                    await App.Mw.GetServerOptions();

                    if (App.ServiceOptionsData != null)
                    {
                        AWSKey.Text = App.ServiceOptionsData.AWSKey;
                        // AWSSecretHash is read without a null check, so a null hash throws here,
                        // the exception is logged, and _loadingControls stays true. The Azure hash
                        // uses ?. and is skipped when null.
                        if (App.ServiceOptionsData.AWSSecretHash.Length > 0)
                        {
                            AWSSecret.Password = Helper.UnprotectPw(App.ServiceOptionsData.AWSSecretHash);
                        }
                        AWSRegion.Text = App.ServiceOptionsData.AWSRegion;
                        AzureTenantId.Text = App.ServiceOptionsData.AzureTenantId;
                        AzureClientId.Text = App.ServiceOptionsData.AzureClientId;
                        if (App.ServiceOptionsData.AzureClientSecretHash?.Length > 0)
                        {
                            AzureSecret.Password = Helper.UnprotectPw(App.ServiceOptionsData.AzureClientSecretHash);
                        }
                        AzureRegion.Text = App.ServiceOptionsData.AzureRegion;
                    }
                    else
                    {
                        Debug.WriteLine("ServiceOptionsData is null");
                    }
                }
                else
                {
                    AWSKey.Text = Properties.Settings.Default.AWSKey;
                    if (Properties.Settings.Default.AWSSecretHash.Length > 0)
                    {
                        AWSSecret.Password = Helper.UnprotectPw(Properties.Settings.Default.AWSSecretHash);
                    }
                    AWSRegion.Text = Properties.Settings.Default.AWSRegion;
                    AzureTenantId.Text = Properties.Settings.Default.AzureTenantId;
                    AzureClientId.Text = Properties.Settings.Default.AzureClientId;
                    if (Properties.Settings.Default.AzureClientSecretHash.Length > 0)
                    {
                        AzureSecret.Password = Helper.UnprotectPw(Properties.Settings.Default.AzureClientSecretHash);
                    }
                    AzureRegion.Text = Properties.Settings.Default.AzureRegion;

                }
                _loadingControls = false;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            // Cleared outside the try so an exception does not block later loads.
            _isLoadingOptions = false;
        }

        [SuppressMessage("ReSharper", "async-void-catch-all")]
        private async void UserControl_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Checks the control's own Visibility, not the event's new IsVisible value. A load can
            // therefore also run when the control is hidden through a parent while its own
            // Visibility stays Visible.
            if (Visibility == System.Windows.Visibility.Visible)
            {
                await LoadOptions();
            }
        }

        private void AzureSecret_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private async void TestConnectionButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if(_isTestingLogin) { 
                return;
            }
            _isTestingLogin = true;

            TestConnectionResultTextBlock.Text = "Testing...";

            try
            {
                //test azure connection
                var resultText = "";
                // A provider is tested only when all three of its fields are non-empty. If neither
                // provider qualifies, the result box ends up empty, replacing "Testing...". The
                // plain secrets from the boxes are passed, not the protected hashes.
                if (AzureClientId.Text.Length > 0 && AzureSecret.Password.Length > 0 && AzureTenantId.Text.Length > 0)
                {
                    var success = false;
                    if (App.IsConnectedToPriteZaService)
                    {
                        success = await App.PriteZaServerProxy.Service.TestAzureConnectionAsync(AzureClientId.Text, AzureSecret.Password, AzureTenantId.Text);
                    }
                    else
                    {
                        Debug.WriteLine("Start testing Azure connection locally");
                        //execute task as a local call
                        success = await CloudAccessHelper.TestAzureConnectionAsync(AzureClientId.Text, AzureSecret.Password, AzureTenantId.Text);
                        Debug.WriteLine("Complete testing Azure connection locally");
                    }
                    
                    // The results of both tests are joined, for example "Azure connection
                    // successful. AWS connection failed."
                    resultText += success ? "Azure connection successful. " : "Azure connection failed.";
                }

                if (AWSKey.Text.Length > 0 && AWSSecret.Password.Length > 0 && AWSRegion.Text.Length > 0)
                {

                    if (App.IsConnectedToPriteZaService)
                    {
                        var success = await App.PriteZaServerProxy.Service.TestAWSConnectionAsync(AWSKey.Text, AWSSecret.Password, AWSRegion.Text);
                        resultText += success ? "AWS connection successful." : "AWS connection failed.";
                    }
                    else
                    {
                        var success = await CloudAccessHelper.TestAWSConnectionAsync(AWSKey.Text, AWSSecret.Password, AWSRegion.Text);
                        resultText += success ? "AWS connection successful." : "AWS connection failed.";
                    }
                }

                TestConnectionResultTextBlock.Text = resultText;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // An exception from either test replaces any partial result with this single
                // message, even if the other provider had succeeded.
                TestConnectionResultTextBlock.Text = "Connection failed";                
            }

            // Reset after the catch so the button works again after a failed test.
            _isTestingLogin = false;
        }
    }
}
