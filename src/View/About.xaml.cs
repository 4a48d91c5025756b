/*
 * Fills the About dialog from App's static settings and the running assembly's version, hands
 * clicks on its link to Process.Start, and closes with a true dialog result when OK is pressed.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace quateRo.View
{
    /// <summary>
    /// The program's name, version, edition and licensee.
    /// </summary>
    public partial class About
    {
        public About()
        {
            InitializeComponent();
            Title = "About " + App.AppTitleShort;
            TitleText.Text = App.AppTitleLong;
            // The version is the executing assembly's, printed by Version.ToString, e.g. Version
            // 1.2.0.0.
            VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
            EditionText.Text = App.EngineVersionName + " Edition";
            // A null licensee and an empty one both read as not licensed.
            LicenseeText.Text = string.IsNullOrEmpty(App.Licensee) ? "Not licensed" : "Licensed to " + App.Licensee;
            // CompanyUrl must be an absolute URI, or the Uri constructor throws while the window
            // is being built.
            CompanyLink.NavigateUri = new Uri(App.CompanyUrl);
            CompanyLinkText.Text = App.CompanyUrl;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops it from routing on to other handlers.
            e.Handled = true;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and hands true back to
            // its caller.
            DialogResult = true;
        }
    }
}
