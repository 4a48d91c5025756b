/*
 * Dialog that takes a group name, refuses an empty or already used one, then stores a new server
 * group and adds it to the main window's server tree. The OK handler sets DialogResult to true,
 * which closes the dialog, only after the store and both tree updates finish without an exception.
 */
using System;
using System.Linq;
using System.Windows;
using NLog;
using priteZaCommon.DTO;

namespace quateRo.View
{
    /// <summary>
    /// Asks for a name and stores a new, empty server group.
    /// </summary>
    public partial class NewServerGroup
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public NewServerGroup()
        {
            InitializeComponent();
            Owner = App.Mw;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GroupNameText.Focus();
        }

        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed, so "  Prod " is checked and stored as "Prod", and input of only spaces
            // counts as empty and keeps the dialog open.
            var name = GroupNameText.Text.Trim();
            if (name.Length == 0)
            {
                ErrorText.Text = "Enter a name.";
                return;
            }

            // Disabled during the awaits so a second click cannot start a second save; the finally
            // block turns it back on for every path, including the duplicate-name return.
            OkButton.IsEnabled = false;
            try
            {
                var groups = await App.TriggerManager.GetServerGroups(null);
                // The default group name must match exactly, while stored names match ignoring
                // case, so "prod" is refused when "Prod" exists.
                if (name == App.DefaultServerGroupName || groups.Any(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    ErrorText.Text = "A group with this name exists already.";
                    return;
                }

                App.AddFeatureUse("NewServerGroup");
                await App.TriggerManager.UpsertServerGroup(new ServerGroup { name = name });
                // The tree builds its groups from their servers, so the new empty one is added to it.
                await App.RefreshTreeViewServerGroups();
                App.Mw.EnvVm.EntVm.ServerGroupHeaderVM.TryAddGroup(name);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Any failure in the lookup, store or tree updates leaves the dialog open with the
                // exception message shown.
                logger.Error(ex, "Failed to add server group {0}", name);
                ErrorText.Text = ex.Message;
            }
            finally
            {
                OkButton.IsEnabled = true;
            }
        }
    }
}
