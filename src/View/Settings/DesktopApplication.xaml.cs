/*
 * Binds the application-level options to the stored user settings: five check boxes, an Excel
 * output folder text box and a popup-interval picker. LoadOptions fills the controls from
 * Properties.Settings.Default, and the change handlers call Save, which copies every control back
 * and persists the whole set at once. The static _loadingControls flag keeps Save from running
 * while the constructor's LoadOptions call is still filling the controls.
 */
using quateRo.Properties;
using priteZaCommon;
using System.Windows;
using System.Windows.Controls;

namespace quateRo.View.Settings
{
    public partial class DesktopApplication
    {
        static bool _loadingControls = true;

        public DesktopApplication()
        {
            InitializeComponent();

            LoadOptions();
        }

        public void LoadOptions()
        {
            tips.IsChecked = Properties.Settings.Default.ShowStartupTipsBox;
            checkForUpdates.IsChecked = Properties.Settings.Default.CheckForProgramUpdates;
            popups.IsChecked = Properties.Settings.Default.DisplayPopupNotifications;
            ExcelOutputFolder.Text = Properties.Settings.Default.ExcelOutputFolder;
            persistUi.IsChecked = Properties.Settings.Default.PersistGridUi;
            PopupSecondsPicker.Value = Properties.Settings.Default.BalloonPopupMinIntervalSeconds;
            ReportMetrics.IsChecked = Properties.Settings.Default.ReportAnonymizedMetrics;

            // Cleared after the last control is filled, so TextChanged, ValueChanged and check-box
            // events raised during loading are ignored by Save.
            _loadingControls = false;
        }

        private void Save()
        {
            if (_loadingControls)
            {
                return;
            }
            App.AddFeatureUse("AppSetngsSve");
            // IsChecked is a nullable bool and .Value reads it directly, so these lines expect
            // each check box to hold true or false.
            Properties.Settings.Default.DisplayPopupNotifications = popups.IsChecked.Value;
            Properties.Settings.Default.ShowStartupTipsBox = tips.IsChecked.Value;
            Properties.Settings.Default.CheckForProgramUpdates = checkForUpdates.IsChecked.Value;
            Properties.Settings.Default.PersistGridUi = persistUi.IsChecked.Value;
            // The folder text is saved as typed on each TextChanged event, so every keystroke
            // triggers a full save of all settings.
            Properties.Settings.Default.ExcelOutputFolder = ExcelOutputFolder.Text;
            // An empty picker keeps the stored interval.
            Properties.Settings.Default.BalloonPopupMinIntervalSeconds = PopupSecondsPicker.Value ?? Properties.Settings.Default.BalloonPopupMinIntervalSeconds;
            Properties.Settings.Default.ReportAnonymizedMetrics = ReportMetrics.IsChecked.Value;
            Properties.Settings.Default.Save();
            App.Mw.SettingsContainer1.ShowSaveUi();

        }

        /// <summary>
        /// Shared by the check boxes; which box changed does not matter because Save rewrites every
        /// setting.
        /// </summary>
        private void CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void ExcelOutputFolder_TextChanged(object sender, TextChangedEventArgs e)
        {
            Save();
        }

        private void PopupSecondsPicker_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Save();
        }
    }
}
