/*
 * Keeps four numeric pickers in step with the application's stored settings. LoadOptions copies
 * each setting into its picker, and each picker's ValueChanged handler calls Save, which writes
 * all four values back and persists them. The static _loadingControls flag starts true so that
 * value changes raised while the constructor fills the pickers are ignored. LoadOptions clears the
 * flag at its end and nothing sets it back, so later reloads from IsVisibleChanged can reach Save.
 */
using quateRo.Properties;
using priteZaCommon;
using System.Windows.Controls;
using System.Windows;

namespace quateRo.View.Settings
{
    public partial class DefaultSqlOptions
    {
        /// <summary>
        /// Static, so it is shared by every instance of this control; once any instance finishes
        /// LoadOptions, saves are enabled for all of them.
        /// </summary>
        static bool _loadingControls = true;

        public DefaultSqlOptions()
        {
            InitializeComponent();
            LoadOptions();
        }

        public void LoadOptions()
        {
            refreshIntervalSeconds.Value = Properties.Settings.Default.DefaultRefreshInterval;
            queryTimeoutSecondsPicker.Value = Properties.Settings.Default.QueryTimeoutSeconds;
            retryConnectionMinutes.Value = Properties.Settings.Default.RetryConnectionMinutes;
            ExEventSlowThresholdMs.Value = Properties.Settings.Default.DefaultExEventSlowThresholdMs;

            // Cleared only after all four pickers are filled, so their ValueChanged events during
            // the fill return early from Save instead of saving a half-loaded set.
            _loadingControls = false;
        }


        private void Save()
        {
            if (_loadingControls)
            {
                return;
            }
            App.AddFeatureUse("DefltSqlSetngsSve");
            // An empty picker has a null Value, so the stored setting is kept for it.
            Properties.Settings.Default.DefaultRefreshInterval = refreshIntervalSeconds.Value ?? Properties.Settings.Default.DefaultRefreshInterval;
            Properties.Settings.Default.QueryTimeoutSeconds = queryTimeoutSecondsPicker.Value ?? Properties.Settings.Default.QueryTimeoutSeconds;
            Properties.Settings.Default.RetryConnectionMinutes = retryConnectionMinutes.Value ?? Properties.Settings.Default.RetryConnectionMinutes;
            Properties.Settings.Default.DefaultExEventSlowThresholdMs = ExEventSlowThresholdMs.Value ?? Properties.Settings.Default.DefaultExEventSlowThresholdMs;
            // Persists all four values together, so a change to one picker also rewrites the other
            // three from their current picker values.
            Properties.Settings.Default.Save();
            App.Mw.SettingsContainer1.ShowSaveUi();

        }

        private void queryTimeoutSecondsPicker_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Save();
        }

        private void refreshIntervalSeconds_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Save();
        }

        private void retryConnectionMinutes_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Save();
        }

        /// <summary>
        /// Runs on both showing and hiding because it does not check IsVisible; each run refills
        /// the pickers from the stored settings.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            LoadOptions();
        }


        private void ExEventSlowThresholdMs_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            Save();
        }
    }
}
