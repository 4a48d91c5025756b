/*
 * Renames a server group from a dialog opened either on a tree node's view model or on a
 * settings-page entry; each constructor sets only one of the two fields. OK trims the name and
 * rejects an empty name or a rename of the default group. It then either lets the node's view
 * model do the rename, or upserts the group through the trigger manager and updates the settings
 * entry once that succeeds.
 */
using System;
using System.Windows;
using NLog;
using priteZaCommon.DTO;
using quateRo.ViewModel;

namespace quateRo.View
{
    /// <summary>
    /// Renames a server group, either the tree's group node or a group of the server groups settings
    /// page.
    /// </summary>
    public partial class RenameServerGroup
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only by the node constructor; when it is non-null, OK takes the node path and the
        /// settings field stays null.
        /// </summary>
        private readonly ServerGroupVM _serverGroupVm;
        private readonly ServerGroupSetting _serverGroupSetting;

        public RenameServerGroup(ServerGroupVM serverGroupVm)
        {
            InitializeComponent();
            Owner = App.Mw;
            _serverGroupVm = serverGroupVm;
            GroupNameText.Text = serverGroupVm.GroupName;
        }

        public RenameServerGroup(ServerGroupSetting serverGroupSetting)
        {
            InitializeComponent();
            Owner = App.Mw;
            _serverGroupSetting = serverGroupSetting;
            GroupNameText.Text = serverGroupSetting.Name;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GroupNameText.Focus();
            GroupNameText.SelectAll();
        }

        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimming makes a name of only spaces count as empty.
            var name = GroupNameText.Text.Trim();
            if (name.Length == 0)
            {
                ErrorText.Text = "Enter a name.";
                return;
            }

            // The default group keeps its name: servers without a stored group belong to it by name.
            var oldName = _serverGroupVm != null ? _serverGroupVm.GroupName : _serverGroupSetting.Name;
            if (oldName == App.DefaultServerGroupName)
            {
                ErrorText.Text = "The default group cannot be renamed.";
                return;
            }

            App.AddFeatureUse("RenameServerGroup");
            if (_serverGroupVm != null)
            {
                // The node renames the stored group and its servers' group.
                _serverGroupVm.RenameGroup(name);
                DialogResult = true;
                return;
            }

            // Disabled while the upsert is awaited so a second click cannot send it again; the
            // finally enables it whether or not the save worked.
            OkButton.IsEnabled = false;
            try
            {
                await App.TriggerManager.UpsertServerGroup(new ServerGroup
                {
                    id = _serverGroupSetting.id,
                    name = name,
                    description = _serverGroupSetting.Description
                });
                // The entry takes the new name only after the upsert returns; on failure it keeps
                // the old name, and the dialog stays open showing the error.
                _serverGroupSetting.Name = name;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to rename server group {0}", oldName);
                ErrorText.Text = ex.Message;
            }
            finally
            {
                OkButton.IsEnabled = true;
            }
        }
    }
}
