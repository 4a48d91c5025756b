/*
 * Downloads release lists for an official and a beta channel, lets the user pick a version, then
 * downloads that installer, starts it and shuts the application down. The constructor starts a
 * background worker that fetches both XML lists into shared XmlDocument fields. Its completion
 * handler runs on the UI thread and fills the release lists, binds the chosen channel's list to
 * the version combo and refreshes the texts through UpdateUi. Clicking update derives a local file
 * path from the download URL, downloads the file asynchronously with progress reports, and hands
 * the finished file to StartInstaller. A second worker sends a usage ping alongside the download,
 * and its failure is only logged.
 */
using quateRo;
using quateRo.Properties;
using quateRo.ViewModel;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Xml;
using System.Net;
using System.Reflection;
using System.Windows.Media;
using MahApps.Metro.Controls;
using System.ComponentModel;

namespace quateRo.View
{
    /// <summary>
    /// One Release element of a release list, parsed in PopulateVersionsCombo. Version and
    /// RequiredServerVersion come from parsed attributes, and the other strings are copied as they
    /// stand; Reasons is not filled from the XML.
    /// </summary>
    public struct SoftwareRelease
    {

        public Version Version { get; set; }
        public Version RequiredServerVersion { get; set; }
        public string RequiredServerUrl { get; set; }
        public string Date { get; set; }
        public string Reasons { get; set; }
        public string Url { get; set; }
    }


    public partial class AutoUpdateDialog : MetroWindow
    {
        /// <summary>
        /// Registered under the name "CheckForProgramUpdates" with a default of true, so a new
        /// dialog has checking turned on until ShowIfUpdateAvailable copies the saved setting in.
        /// </summary>
        public static readonly DependencyProperty CheckForUpdatesProperty = DependencyProperty.Register("CheckForProgramUpdates", typeof(Boolean), typeof(AutoUpdateDialog),
            new UIPropertyMetadata(true));

        /// <summary>
        /// Shared by every instance, since it is static.
        /// </summary>
        protected static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set in the finally block of UpdateMyVersionInfo, so it becomes true even when reading
        /// the version fails.
        /// </summary>
        bool _hasCheckedVersion = false;

        public bool IsUpdateAvailable { get; private set; }
        public bool IsUpdating { get; private set; }

        public string OfficialUpdateUrl { get; set; }
        public string BetaUpdateUrl { get; set; }

        /// <summary>
        /// Target of the installer download, built in Update_Click from the last URL segment;
        /// StartDownload and StartInstaller both rely on it having been set first.
        /// </summary>
        string _requiredLocalFilePath;

        public bool CheckForProgramUpdates
        {
            get { return (Boolean)GetValue(CheckForUpdatesProperty); }
            set { SetValue(CheckForUpdatesProperty, value); }
        }
        public string ProductName { get; set; }
        public string DownloadUrl { get; set; }
        public System.Reflection.Assembly CurrentAssembly { get; set; }

        public Version YourVersion { get; set; }
        public string YourVersionString { get; set; }
        public string YourReleaseDate { get; set; }

        public Version LatestVersion { get; set; }
        public string LatestVersionString { get; set; }
        public string LatestReleaseDate { get; set; }

        public Version SelectedVersion { get; set; }
        public Version SelectedRequiredServerVersion { get; set; }
        public string SelectedRequiredServerUrl { get; set; }
        public string SelectedVersionString { get; set; }
        public string SelectedReleaseDate { get; set; }
        public string ReasonsToUpdate { get; set; }

        /// <summary>
        /// Filled by appending in PopulateVersionsCombo and bound as ItemsSource by
        /// SetVersionsComboFromChannel; nothing in this class clears them.
        /// </summary>
        private List<SoftwareRelease> _officialReleaseList = new List<SoftwareRelease>();
        private List<SoftwareRelease> _betaReleaseList = new List<SoftwareRelease>();

        /// <summary>
        /// Written by DownloadLatestVersionInfo on the worker thread and read on the UI thread only
        /// after the worker completes; DocumentElement stays null if loading failed.
        /// </summary>
        private XmlDocument _officialXml = new XmlDocument();
        private XmlDocument _betaXml = new XmlDocument();

        /// <summary>
        /// Used for fetching the release lists; DownloadReleaseFiles checks IsBusy so a second
        /// fetch cannot overlap the first.
        /// </summary>
        private BackgroundWorker bgw = new BackgroundWorker();
        /// <summary>
        /// Runs PingUpgrade off the UI thread with the installer file name as its argument.
        /// </summary>
        private BackgroundWorker bgwPing = new BackgroundWorker();

        public AutoUpdateDialog()
        {
            InitializeComponent();

            // The owner is set before anything is shown, so the dialog opens over the main window.
            this.Owner = App.Mw;
            IsUpdating = false;
            IsUpdateAvailable = false;

            Loaded += AutoUpdateDialog_Loaded;

            ProgressBar.ProgressValue = 0;
            ProgressBar.BusyContent = "";
            ProgressBar.Visibility = Visibility.Hidden;

            bgw.DoWork += Bgw_DownloadFilesDoWork;
            bgw.RunWorkerCompleted += Bgw_DownloadFilesRunWorkerCompleted;
            bgwPing.DoWork += BgwPing_DoWork;
            // The fetch starts at construction, so the combos stay disabled and the busy indicator
            // shows until the completion handler runs.
            DownloadReleaseFiles();
            if (Properties.Settings.Default.UpdateStream == "BETA") ReleaseChannelCombo.SelectedIndex = 1;
        }

        private void BgwPing_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument is the installer file name passed in Update_Click.
            PingUpgrade(e.Argument.ToString() ?? "");
        }

        public void DownloadReleaseFiles()
        {
            // Returning early here keeps a running fetch from being started twice, which
            // RunWorkerAsync would refuse with an exception.
            if (bgw.IsBusy) return;
            ReleaseVersionCombo.IsEnabled = false;
            ReleaseChannelCombo.IsEnabled = false;
            DlFilesBusyIndicator.IsBusy = true;
            Debug.WriteLine("downloading release files...");
            bgw.RunWorkerAsync();
        }

        private void Bgw_DownloadFilesDoWork(object sender, DoWorkEventArgs e)
        {
            DownloadLatestVersionInfo();
        }

        /// <summary>
        /// Runs on the UI thread, so it may touch controls; the version text is read before the
        /// combo is filled so that UpdateUi has YourVersion to compare against.
        /// </summary>
        private void Bgw_DownloadFilesRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DlFilesBusyIndicator.IsBusy = false;
            ReleaseVersionCombo.IsEnabled = true;
            ReleaseChannelCombo.IsEnabled = true;
            UpdateMyVersionInfo();
            PopulateVersionsCombo();
            Debug.WriteLine("Finished downloading release files");
            UpdateUi();
        }

        private void AutoUpdateDialog_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateButton.Visibility = Visibility.Collapsed;
            UpdateUi();
        }


        /// <summary>
        /// Sends a GET whose query carries the engine version, the entry assembly version, the
        /// escaped licensee, the installation id and the installer name. An empty installation id
        /// is sent as "?". Any failure is logged together with the URL and never surfaces to the
        /// user.
        /// </summary>
        private void PingUpgrade(string msiName)
        {
            string url = "";
            try
            {
                string instId = Properties.Settings.Default.InstallationId;
                if (string.IsNullOrEmpty(instId)) instId = "?";
                url = "https://updates.example/meta/pingupgrade"
                      + "?engineversion=" + App.EngineVersion 
                      + "&version=" + Assembly.GetEntryAssembly().GetName().Version
                      + "&licensee=" + Uri.EscapeDataString(App.Licensee)
                      + "&installationid=" + instId
                      + "&msiname=" + msiName
                      ;
                System.Diagnostics.Debug.WriteLine(url);
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                var response = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "PingUpgrade error for url(" + url + ")");
            }
        }


        /// <summary>
        /// Looks up a release date in the official list, matching on Major and Minor only. For
        /// example, 2.5.3 takes the date of the first Release whose Version is 2.5.x. Returns ""
        /// when the list is missing, when nothing matches, or when an attribute is missing or
        /// cannot be parsed.
        /// </summary>
        private string GetVersionReleaseDate(Version requestedVersion)
        {
            try
            {
                XmlElement root = _officialXml.DocumentElement;
                if (root == null)
                {
                    _logger.Error(new Exception(), "AutoUpdate _officialXml null");
                    Debug.WriteLine("AutoUpdate _officialXml null");
                    return "";
                }

                XmlNodeList Rnodes = root.SelectNodes("Release");

                foreach (XmlNode xvr in Rnodes)
                {
                    Version vsn = new Version(xvr.Attributes["Version"].Value);
                    string rdt = xvr.Attributes["ReleaseDate"].Value;
                    if (vsn.Major == requestedVersion.Major && vsn.Minor == requestedVersion.Minor) return rdt;

                }
            }
            catch (Exception exxx)
            {
                _logger.Error(exxx);
                App.EnqueueException(exxx);
            }

            return "";
        }


        /// <summary>
        /// Reads the version of the running assembly, or of CurrentAssembly if that was set, and
        /// shows it with its release date.
        /// </summary>
        public void UpdateMyVersionInfo()
        {
            try
            {
                if (CurrentAssembly == null)
                {
                    CurrentAssembly = System.Reflection.Assembly.GetEntryAssembly();
                }
                FileVersionInfo FVersionInfo = FileVersionInfo.GetVersionInfo(CurrentAssembly.Location);
                if (ProductName == null)
                {
                    ProductName = FVersionInfo.ProductName;
                }
                FileInfo fi = new FileInfo(CurrentAssembly.Location);
                YourVersion = CurrentAssembly.GetName().Version;
                // Drops the revision, so 2.5.3.1234 becomes 2.5.3 before it is compared with
                // release versions.
                YourVersion = new Version(YourVersion.Major, YourVersion.Minor, YourVersion.Build);
                YourVersionString = YourVersion.ToString();

                string yrd = GetVersionReleaseDate(YourVersion);
                CurrentVersion.Text = "Current Version: " + YourVersionString;
                // The date suffix is left off when GetVersionReleaseDate finds no match.
                if (!string.IsNullOrEmpty(yrd)) CurrentVersion.Text += "   (Released " + yrd + ")";
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                App.EnqueueException(ex);
            }
            finally
            {
                _hasCheckedVersion = true;
            }
        }

        /// <summary>
        /// Turns each Release element into a SoftwareRelease. A missing official list stops the
        /// whole method, but a missing beta list is skipped. A Release that lacks an attribute or
        /// has an unparsable version throws out of this method.
        /// </summary>
        private void PopulateVersionsCombo()
        {
            XmlElement root = _officialXml.DocumentElement;
            if (root == null)
            {
                _logger.Error(new Exception(), "AutoUpdate _officialXml null");
                Debug.WriteLine("AutoUpdate _officialXml null");
                return;
            }

            XmlNodeList Rnodes = root.SelectNodes("Release");

            foreach (XmlNode xvr in Rnodes)
            {
                _officialReleaseList.Add(new SoftwareRelease()
                {
                    Version = new Version(xvr.Attributes["Version"].Value),
                    RequiredServerVersion = new Version(xvr.Attributes["RequiredServerVersion"].Value),
                    RequiredServerUrl = xvr.Attributes["RequiredServerUrl"].Value,
                    Date = xvr.Attributes["ReleaseDate"].Value,
                    Url = xvr.Attributes["Download"].Value
                });

            }
            root = _betaXml.DocumentElement;
            if (root != null)
            {
                Rnodes = root.SelectNodes("Release");

                foreach (XmlNode xvr in Rnodes)
                {
                    _betaReleaseList.Add(new SoftwareRelease()
                    {
                        Version = new Version(xvr.Attributes["Version"].Value),
                        RequiredServerVersion = new Version(xvr.Attributes["RequiredServerVersion"].Value),
                        RequiredServerUrl = xvr.Attributes["RequiredServerUrl"].Value,
                        Date = xvr.Attributes["ReleaseDate"].Value,
                        Url = xvr.Attributes["Download"].Value
                    });

                }
            }
            // Binds the list for the current channel and refreshes the texts before the first item
            // is selected explicitly below.
            SetVersionsComboFromChannel();

            ReleaseVersionCombo.SelectedIndex = 0;
            UpdateUi();
        }


        /// <summary>
        /// Runs on the worker thread. Each list is fetched in its own try block, so a failed
        /// official fetch does not stop the beta fetch. Failures reach the UI only through
        /// ShowError, which marshals to the dispatcher.
        /// </summary>
        private void DownloadLatestVersionInfo()
        {
            OfficialUpdateUrl = Properties.Settings.Default.UpdateUrlRelease;
            string txt;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    txt = wc.DownloadString(OfficialUpdateUrl);
                }
                // On a failed download txt is never assigned, so the parse is kept inside the same
                // try block.
                _officialXml.LoadXml(txt);
            }
            catch (Exception ex)
            {
                string m = "Error getting " + OfficialUpdateUrl;
                _logger.Error(m, ex);
                App.EnqueueException(ex, m);
                ShowError("Error getting official releases file");
            }

            BetaUpdateUrl = Properties.Settings.Default.UpdateUrlBeta;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    txt = wc.DownloadString(BetaUpdateUrl);
                    _betaXml.LoadXml(txt);
                }
            }
            catch (Exception ex)
            {
                string m = "Error getting " + BetaUpdateUrl;
                _logger.Error(m, ex);
                App.EnqueueException(ex, m);
                ShowError("Error getting beta releases file");
            }
        }

        /// <summary>
        /// Walks the InnerException chain from the outermost exception inward and writes each
        /// message to the trace output.
        /// </summary>
        private static void TraceException(Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Returns null when the XPath selects no node; otherwise returns the node's InnerText.
        /// </summary>
        private static string GetNodeText(XmlNode x, string xpath)
        {
            XmlNode node = x.SelectSingleNode(xpath);
            return node == null ? null : node.InnerText;
        }

        /// <summary>
        /// Kills every other process with the same name as this one, then shuts down through the
        /// dispatcher or, when there is no WPF application, exits at once with code 0.
        /// </summary>
        private static void ExitApp()
        {
            Process current = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id != current.Id) process.Kill();
            }

            if (Application.Current != null) Application.Current.Dispatcher.BeginInvoke(
                new Action(() => Application.Current.Shutdown()));
            else Environment.Exit(0);
        }

        /// <summary>
        /// Starts the downloaded installer and closes this application.
        /// </summary>
        private bool StartInstaller(string filePath)
        {
            try
            {
                // Only a file over 30,000,000 bytes is launched; a smaller file is logged and left
                // alone. Every path ends by returning false, including the one that starts the
                // installer.
                if (File.Exists(_requiredLocalFilePath))
                {
                    FileInfo ff = new FileInfo(_requiredLocalFilePath);
                    if (ff.Length > 30000000)
                    {
                        Process.Start(filePath);
                        ExitApp();
                    }
                    else
                    {
                        _logger.Error(new Exception(), "0 size msi!");
                        App.EnqueueException(new Exception("0 size msi"));
                    }
                }
                else
                {
                    _logger.Error(new Exception(), "No downloaded msi to start");
                    App.EnqueueException(new Exception("No downloaded msi"));
                }
            }

            catch (Exception exx)
            {
                _logger.Error(exx);
                App.EnqueueException(exx);
                ShowError(exx.Message);
            }

            return false;
        }

        /// <summary>
        /// Shows the progress bar at 0% and starts an asynchronous download into
        /// _requiredLocalFilePath. Only errors raised while starting are caught here; errors during
        /// the transfer arrive in client_DownloadFileCompleted.
        /// </summary>
        private void StartDownload(string DownloadUrl)
        {
            _logger.Info("Starting upgrade Download: " + DownloadUrl);
            Debug.WriteLine("Starting upgrade Download: " + DownloadUrl);
            ProgressBar.Visibility = Visibility.Visible;
            ProgressBar.ProgressValue = 0.0;
            ProgressBar.BusyContent = "0% downloaded";

            try
            {
                WebClient wclient = new WebClient();
                wclient.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0)");
                wclient.DownloadProgressChanged += client_DownloadProgressChanged;
                wclient.DownloadFileCompleted += client_DownloadFileCompleted;
                // A null proxy makes the client connect directly instead of using the system proxy
                // settings.
                wclient.Proxy = null;
                wclient.DownloadFileAsync(new Uri(DownloadUrl), _requiredLocalFilePath);
            }
            catch (Exception exx)
            {
                _logger.Error(exx, "Error Downloading: " + DownloadUrl);
                App.EnqueueException(exx);
                ShowError(exx.Message);
            }
        }

        /// <summary>
        /// Shows a fraction from 0 to 1 on the bar and a rounded percentage in the text. For
        /// example, 15,000,000 of 60,000,000 bytes gives 0.25 and "25% downloaded".
        /// </summary>
        void client_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            double bytesIn = double.Parse(e.BytesReceived.ToString());
            double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            double fractionDownloaded = bytesIn / totalBytes;
            double percentage = Math.Round(fractionDownloaded * 100, 0);
            ProgressBar.ProgressValue = fractionDownloaded;
            ProgressBar.BusyContent = percentage + "% downloaded";
            Debug.WriteLine("0 to 1 % downloaded: " + percentage);
        }

        /// <summary>
        /// An error or failed download shows the message, plus any inner message, and goes no
        /// further; otherwise it hands the saved file to StartInstaller.
        /// </summary>
        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                string errText = "Download error: " + e.Error.Message;
                if (e.Error.InnerException != null) errText += "\n" + e.Error.InnerException.Message;
                Debug.WriteLine(errText);
                ShowError(errText);
                return;
            }

            StartInstaller(_requiredLocalFilePath);
        } 

        /// <summary>
        /// Goes through Dispatcher.BeginInvoke because callers include the background worker
        /// thread. It swaps the progress grid for the error text.
        /// </summary>
        private void ShowError(string err)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    ErrorText.Visibility = Visibility.Visible;
                    ProgressGrid.Visibility = Visibility.Collapsed;
                    ErrorText.Text = err;
                }));
        }

        /// <summary>
        /// Takes the file name after the last '/' of DownloadUrl. For example,
        /// ".../dl/Setup-2.6.msi" gives "Setup-2.6.msi" in the local app data folder. A URL with no
        /// '/' gives -1 from LastIndexOf, so the whole URL is used as the file name.
        /// </summary>
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            if (DownloadUrl == null) return;
            int x = DownloadUrl.LastIndexOf('/');
            string file = DownloadUrl.Substring(x + 1, DownloadUrl.Length - x - 1);
            _requiredLocalFilePath = App.LocalAppDataFolder + "\\" + file;
            StartDownload(DownloadUrl);
            IsUpdating = true;
            // The button and both combos are locked so the selection cannot change while the
            // download runs.
            UpdateButton.IsEnabled = false;
            ReleaseVersionCombo.IsEnabled = false;
            ReleaseChannelCombo.IsEnabled = false;
            //don't hang around for this, doesn't matter
            if (!bgwPing.IsBusy) bgwPing.RunWorkerAsync(file);
        }

        private void DontUpdate_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Matches the stream name case-insensitively against "RELEASE"; any other value takes the
        /// beta branch.
        /// </summary>
        private static void SetUpdateUrls(AutoUpdateDialog d)
        {
            if (Properties.Settings.Default.UpdateStream.ToUpper() == "RELEASE")
            {
                d.ReleaseVersionCombo.SelectedIndex = 0;
                d.OfficialUpdateUrl = Properties.Settings.Default.UpdateUrlRelease;
            }
            else
            {
                d.ReleaseVersionCombo.SelectedIndex = 1;
                d.BetaUpdateUrl = Properties.Settings.Default.UpdateUrlBeta;
            }
        }
        /// <summary>
        /// Builds a dialog, which also starts the background fetch, then checks the version
        /// synchronously and shows the dialog modally only when IsUpdateAvailable is true. The
        /// checkbox value is saved back to settings whether or not the dialog was shown.
        /// </summary>
        public static void ShowIfUpdateAvailable()
        {
            AutoUpdateDialog d = new AutoUpdateDialog
            {
                CheckForProgramUpdates = Properties.Settings.Default.CheckForProgramUpdates
            };
            SetUpdateUrls(d);
            d.UpdateMyVersionInfo();
            d.UpdateUi();
            if (d.IsUpdateAvailable) d.ShowDialog();
            Properties.Settings.Default.CheckForProgramUpdates = d.CheckForProgramUpdates;
            Properties.Settings.Default.Save();
            // A download still running must not come back to show the closed dialog.
            d.bgw.RunWorkerCompleted -= d.Bgw_DownloadFilesRunWorkerCompleted;
            d.Close();
        }

        /// <summary>
        /// Copies the selected release into the Selected properties, resets all texts and buttons,
        /// then chooses between upgrade, latest and downgrade messages. It does nothing while no
        /// item is selected, for example before the lists are bound.
        /// </summary>
        private void UpdateUi()
        {
            if (ReleaseVersionCombo.SelectedItem == null) return;
            var rel = (SoftwareRelease)ReleaseVersionCombo.SelectedItem;
            SelectedVersion = rel.Version;
            SelectedReleaseDate = rel.Date;
            DownloadUrl = rel.Url;
            SelectedRequiredServerVersion = rel.RequiredServerVersion;
            SelectedRequiredServerUrl = rel.RequiredServerUrl;


            UpdateQuestion1.Text = "";
            UpdateQuestion2.Text = "";
            UpdateQuestion3.Text = "";
            ProgressBar.Visibility = Visibility.Hidden;
            UpdateButton.Visibility = Visibility.Hidden;
            ServerWarningPanel.Visibility = Visibility.Collapsed;

            if (SelectedVersion == null)
            {
                UpdateQuestion1.Text = "Could not download information about the latest version.";
                UpdateMyVersionInfo();
                return;
            }

            // Compares the full three-part versions; for example, 2.5.3 against 2.6.0 offers the
            // upgrade.
            if (YourVersion < SelectedVersion)
            {
                //there is an upgrade available
                UpdateQuestion1.Text = "Do you want to upgrade to " + SelectedVersion + "?   (Released " + SelectedReleaseDate + ")";
                UpdateQuestion2.Background = null;

                UpdateButton.Visibility = Visibility.Visible;
                UpdateButton.IsEnabled = true;

                // The server warning appears only when a connected service version is saved and
                // the release needs a newer one. For example, a required 3.1 against a connected
                // 3.0 shows the warning with a link to the server installer.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.ConnectedServiceVersion))
                {
                    var curSrvVer = new Version(Properties.Settings.Default.ConnectedServiceVersion);
                    if (SelectedRequiredServerVersion > curSrvVer)
                    {
                        WarningText.Text = " " + App.AppTitleShort + " Server must ALSO be upgraded";
                        ServerWarningPanel.Visibility = Visibility.Visible;
                        ServerInstallHyperlink.NavigateUri = new Uri(SelectedRequiredServerUrl);
                    }
                }

                // Shows the window without blocking, so an available upgrade makes the dialog
                // visible whenever this runs.
                Show();

            }

            // The checks below compare only Major and Minor of the local version. Because this
            // branch does not return, they run after the upgrade case too and may replace its
            // text.
            Version shortYour = new Version(YourVersion.Major, YourVersion.Minor);

            if (shortYour == SelectedVersion)
            {
                UpdateQuestion1.Text = "You are using the latest version.";
            }
            // For example, a local 2.5 against a selected 2.4.1 is a downgrade and is highlighted
            // in orange.
            if (shortYour > SelectedVersion)
            {
                //user is downgrading
                UpdateQuestion1.Text = "Do you want to";
                UpdateQuestion2.Text = " downgrade ";
                UpdateQuestion2.Background = new SolidColorBrush(Colors.Orange);
                UpdateQuestion3.Text = "to " + SelectedVersion + "?   (Released " + SelectedReleaseDate + ")";
                UpdateButton.Visibility = Visibility.Visible;
                UpdateButton.IsEnabled = true;
            }
            UpdateMyVersionInfo();
        }

        /// <summary>
        /// Compares the selected channel case-insensitively after trimming. "OFFICIAL" binds the
        /// official list and any other value binds the beta list. The choice is saved to settings
        /// each time.
        /// </summary>
        private void SetVersionsComboFromChannel()
        {

            if (ReleaseChannelCombo.SelectedValue == null) return;
            string strReleaseChannel =ReleaseChannelCombo.SelectedValue.ToString();
            if (strReleaseChannel.ToUpper().Trim() == "OFFICIAL")
            {
                ReleaseVersionCombo.ItemsSource = _officialReleaseList;
                Properties.Settings.Default.UpdateStream = "OFFICIAL";
            }
            else
            {
                ReleaseVersionCombo.ItemsSource = _betaReleaseList;
                Properties.Settings.Default.UpdateStream = "BETA";
            }

            ReleaseVersionCombo.SelectedIndex = 0;
            Properties.Settings.Default.Save();
            UpdateUi();
        }


        private void ReleaseChannelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetVersionsComboFromChannel();
        }

        private void ReleaseVersionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateUi();
        }

        /// <summary>
        /// Opens the link through the shell; marking it handled stops the hyperlink's own
        /// navigation.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

    }
}
