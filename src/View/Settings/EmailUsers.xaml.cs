/*
 * A settings panel for email alert recipients and recipient groups. PopulateData fills _recipients
 * and _groups from App.TriggerManager and binds them to the list boxes. _availableRecipients is
 * derived from _recipients minus the selected group's members and is rebuilt after every
 * membership change. Each edit calls TriggerManager right away and then calls ShowSaveUi on the
 * main window's settings container. isBusyPopulateData blocks overlapping loads and stops
 * SaveSettings from writing while the group-alert checkbox is set during a load.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Controls;
using priteZaCommon.DTO;
using priteZaCommon;
using System.Diagnostics;
using System.Net.Mail;
using System.Collections.Generic;
using Infragistics.Controls.Grids;
using Infragistics.Documents.Excel;
using System.Management;
using Infragistics.Collections;
using System.Threading.Tasks;
using PlantUml.Net;
using priteZaCommon.TeamsMessages;

namespace quateRo.View.Settings
{
    /// <summary>
    /// Interaction logic for EmailUsers.xaml
    /// </summary>
    public partial class EmailUsers : UserControl
    {
        /// <summary>
        /// Shared by all instances; the catch blocks in this class log here and do not rethrow, so
        /// failures appear only in the log.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every recipient loaded from the trigger manager; it is the source for UsersListBox and
        /// for rebuilding _availableRecipients, and it is locked while refilled.
        /// </summary>
        AsyncObservableCollection<Recipient> _recipients = new AsyncObservableCollection<Recipient>();
        /// <summary>
        /// Recipients not in the selected group. As a plain List it raises no change notifications,
        /// which is why callers set AvailableMembersListBox.ItemsSource to null and back after
        /// changing it.
        /// </summary>
        List<Recipient> _availableRecipients = new List<Recipient>();
        AsyncObservableCollection<RecipientGroup> _groups = new AsyncObservableCollection<RecipientGroup>();
        /// <summary>
        /// Either the recipient selected in UsersListBox or an unsaved Recipient made by
        /// CreateNewContactUi; the save and delete handlers act on it.
        /// </summary>
        Recipient SelectedRecipient = null;
        /// <summary>
        /// Either the selected group or an unsaved RecipientGroup; UpdateAvailableRecipients and
        /// every member handler read its Members.
        /// </summary>
        RecipientGroup SelectedGroup = null;
        /// <summary>
        /// True for the whole PopulateData run; a second PopulateData call returns at once, and
        /// SaveSettings skips writing while it is set.
        /// </summary>
        bool isBusyPopulateData = false;

        public EmailUsers()
        {
            InitializeComponent();
            // PopulateData is not awaited, so the constructor continues once the first await in
            // PopulateData yields.
            PopulateData();
            // Enables the member buttons from GroupListBox's selection at this moment;
            // GroupListBox_SelectionChanged runs it again whenever the selection changes.
            ValidateControls();

        }


        /// <summary>
        /// Reloads both lists, selects the first item in each or prepares a blank editor, then
        /// reads the group-alert flag from the server or from local settings.
        /// </summary>
        public async Task PopulateData()
        {
            if (this.isBusyPopulateData)
                return;

            this.isBusyPopulateData = true;
            // Clears the previous selections so no handler keeps using objects from before the
            // reload.
            this.SelectedRecipient = null;
            this.SelectedGroup = null;
            
            // Detaches the list boxes before the collections behind them are cleared and refilled.
            this.UsersListBox.ItemsSource = null;
            this.AvailableMembersListBox.ItemsSource = null;
            this.GroupListBox.ItemsSource = null;
            this.MembersListBox.ItemsSource = null;

            try
            {
                this.BusyIndicator.IsBusy = true;

                // SyncRecipients must finish first, because SyncGroups ends with
                // CopyAllRecipientsToAvailable, which copies _recipients.
                await SyncRecipients();
                await SyncGroups();
                
                this.UsersListBox.ItemsSource = _recipients;
                this.AvailableMembersListBox.ItemsSource = _availableRecipients;
                this.GroupListBox.ItemsSource = _groups;

                // Setting SelectedIndex raises UsersListBox_SelectionChanged, which loads the
                // first recipient into the details grid; with no recipients a blank one is
                // prepared instead.
                if (this._recipients.Count > 0)
                {
                    this.UsersListBox.SelectedIndex = 0;
                }
                else
                {
                    CreateNewContactUi();
                }

                // Selecting the first group raises GroupListBox_SelectionChanged, which fills the
                // member and available lists.
                if (this._groups.Count > 0)
                {
                    this.GroupListBox.SelectedIndex = 0;
                }
                else
                {
                    CreateNewGroupUi();
                }

                // When connected, the flag comes from server options refreshed by
                // GetServerOptions; otherwise it comes from local user settings. SaveSettings uses
                // the same split.
                if (App.IsConnectedToPriteZaService)
                {
                    await App.Mw.GetServerOptions();
                    if (App.ServiceOptionsData != null)
                    {
                        // Setting IsChecked raises the Checked or Unchecked handler, but
                        // SaveSettings returns early because isBusyPopulateData is still true.
                        this.GroupEmailAlertsCheck.IsChecked = App.ServiceOptionsData.GroupAlertsEmail;
                    }
                    else
                    {
                        Debug.WriteLine("ServiceOptionsData is null");
                    }
                }
                else
                {
                    this.GroupEmailAlertsCheck.IsChecked = Properties.Settings.Default.GroupAlertsEmail;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            // Placed after the try/catch, so the busy state is cleared after both a normal load
            // and a logged failure.
            this.BusyIndicator.IsBusy = false;
            this.isBusyPopulateData = false;
        }

        /// <summary>
        /// Shows the recipient grid and the email option panel and hides the groups grid. Clearing
        /// GridUserDetails.DataContext empties the details fields, but SelectedRecipient keeps its
        /// value.
        /// </summary>
        public void SetUserMode()
        {
            this.HeaderDescriptionText.Text = "Manage Email receipients. Choose which recipients get each alert in a server's Alerts config screen";
            this.GridUserDetails.DataContext = null;
            this.GridGroups.Visibility = Visibility.Collapsed;
            this.GridUsers.Visibility = Visibility.Visible;
            this.EmailOptionPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the groups grid and hides the recipient grid and email options; the group details
        /// binding is left as it is.
        /// </summary>
        public void SetGroupMode()
        {
            this.HeaderDescriptionText.Text = "Manage Email groups. Choose which recipients belong to each group. Alerts can send to both individual recipients and recipient groups.";
            this.GridGroups.Visibility = Visibility.Visible;
            this.GridUsers.Visibility = Visibility.Collapsed;
            this.EmailOptionPanel.Visibility = Visibility.Collapsed;
        }


        /// <summary>
        /// Makes _availableRecipients hold the same Recipient objects as _recipients, in the same
        /// order.
        /// </summary>
        private void CopyAllRecipientsToAvailable()
        {
            try
            {
                lock (_availableRecipients)
                {
                    _availableRecipients.Clear();
                    foreach (Recipient rec in _recipients)
                    {
                        _availableRecipients.Add(rec);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Rebuilds the available list as all recipients minus those whose Email matches a member
        /// of SelectedGroup. For example, recipients a, b and c with member b leave a and c. A
        /// member with no matching recipient makes FirstOrDefault return null, and
        /// List.Remove(null) removes nothing.
        /// </summary>
        private void UpdateAvailableRecipients()
        {
            try
            {
                CopyAllRecipientsToAvailable();

                foreach (Recipient r in SelectedGroup.Members)
                {
                    _availableRecipients.Remove(_availableRecipients.FirstOrDefault(x => x.Email == r.Email));
                }

                // Reassigning ItemsSource is what makes the list box show the changed plain List.
                this.AvailableMembersListBox.ItemsSource = null;
                this.AvailableMembersListBox.ItemsSource = _availableRecipients;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Replaces the contents of _recipients with the trigger manager's result. Inside the lock,
        /// Contains skips any item that Recipient's equality already finds in the list.
        /// </summary>
        private async Task SyncRecipients()
        {
            try
            {
                var groups = await App.TriggerManager.GetRecipients(false);


                lock (_recipients)
                {
                    _recipients.Clear();
                    foreach (Recipient r in groups)
                    {
                        if (!_recipients.Contains(r))
                        {
                            _recipients.Add(r);
                        }
                    }

                    var sort = from r2 in _recipients
                               orderby r2.Email
                               select r2;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Clears the email field, focuses it and selects the first availability option.
        /// </summary>
        private void ResetUserDetails()
        {
            this.EmailAddressText.Text = "";
            this.EmailAddressText.Focus();
            ContactableWindowsCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// The new Recipient is only bound to the details grid; SaveUserButton_Click adds it to
        /// _recipients.
        /// </summary>
        private void CreateNewContactUi()
        {
            SetUserDetailsRecipient(new Recipient());
            this.ResetUserDetails();
        }

        /// <summary>
        /// As with contacts, the new group stays out of _groups until SaveGroupButton_Click adds
        /// it.
        /// </summary>
        private void CreateNewGroupUi()
        {
            SetGroupDetailsRecipient(new RecipientGroup());
            this.ResetGroupDetails();
        }

        /// <summary>
        /// Keeps SelectedRecipient and the details grid's DataContext pointing at the same object.
        /// </summary>
        private void SetUserDetailsRecipient(Recipient r)
        {
            this.SelectedRecipient = r;
            this.GridUserDetails.DataContext = r;
        }

        /// <summary>
        /// Keeps SelectedGroup and the group details grid's DataContext pointing at the same
        /// object.
        /// </summary>
        private void SetGroupDetailsRecipient(RecipientGroup g)
        {
            this.SelectedGroup = g;
            this.GridGroupDetails.DataContext = g;
        }

        private void AddUserButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EmailAddUser");
            try
            {
                App.AddFeatureUse("EmailUsrAdd");
                this.CreateNewContactUi();
                // UnselectAll runs after the blank recipient is bound;
                // UsersListBox_SelectionChanged returns on a null selection, so the blank
                // recipient stays in the grid.
                this.UsersListBox.UnselectAll();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Deletes the selected recipient after a Yes answer, first through the trigger manager by
        /// Email, then from the local list, then reloads the list.
        /// </summary>
        private void DeleteUserButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EmailDeletUser");
            try
            {
                if (this.UsersListBox.SelectedItem == null)
                    return;

                var confirm = MessageBox.Show("Are you sure you want to Delete this recipient ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (confirm == MessageBoxResult.No) return;

                App.TriggerManager.DeleteRecipient(this.SelectedRecipient.Email);

                // The lookup matches by Email, but Remove uses the SelectedRecipient reference.
                if (_recipients.FirstOrDefault(x => x.Email == this.SelectedRecipient.Email) != null)
                {
                    _recipients.Remove(this.SelectedRecipient);
                }

                // Not awaited, so the selection below uses whatever UsersListBox holds when
                // control returns here.
                SyncRecipients();

                if (this.UsersListBox.Items.Count > 0)
                {
                    this.UsersListBox.SelectedIndex = 0;
                }

                App.Mw.SettingsContainer1.ShowSaveUi();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Checks the email format, copies the chosen availability Tag onto SelectedRecipient, then
        /// adds or updates depending on whether any recipient already has the typed email.
        /// </summary>
        private void SaveUserButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EmailGroupUserSave");
            try
            {
                if (!Helper.IsValidEmail(this.EmailAddressText.Text))
                {
                    MessageBox.Show("Invalid Email Address", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Reads the Tag of the selected ComboBoxItem; with no selection the cast yields
                // null, and the exception is logged.
                ComboBoxItem avItem = (ComboBoxItem)ContactableWindowsCombo.SelectedItem;
                this.SelectedRecipient.AvailabilityType = avItem.Tag.ToString();


                // For example, typing an email that is already in the list takes the update branch
                // even when the details came from a new blank recipient.
                if (_recipients.FirstOrDefault(x => x.Email == this.EmailAddressText.Text) == null)
                {
                    // add
                    App.TriggerManager.AddRecipient(this.SelectedRecipient);
                    _recipients.Add(this.SelectedRecipient);
                    this.UsersListBox.ItemsSource = null;
                    this.UsersListBox.ItemsSource = _recipients;
                }
                else
                {
                    // update
                    App.TriggerManager.UpdateRecipient(this.SelectedRecipient);
                }

                App.Mw.SettingsContainer1.ShowSaveUi();

                // Empties the details grid once the save is done.
                this.GridUserDetails.DataContext = null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Loads the selected recipient into the details grid and selects the availability item
        /// whose Tag string equals AvailabilityType; if no Tag matches, every item is left
        /// unselected.
        /// </summary>
        private void UsersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            App.AddFeatureUse("EmailUserListChanged");
            try
            {
                if (this.UsersListBox.SelectedItem == null)
                    return;

                this.SelectedRecipient = (Recipient)this.UsersListBox.SelectedItem;
                this.GridUserDetails.DataContext = this.SelectedRecipient;

                foreach (ComboBoxItem item in this.ContactableWindowsCombo.Items)
                {
                    item.IsSelected = false;

                    if (item.Tag.ToString() == this.SelectedRecipient.AvailabilityType)
                    {
                        item.IsSelected = true;
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Deletes the selected group by Name after a Yes answer, then removes it locally and
        /// reloads.
        /// </summary>
        private void DeleteGroupButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EmailGroupDelete");
            try
            {

                if (this.GroupListBox.SelectedItem == null)
                    return;

                var confirm = MessageBox.Show("Are you sure you want to Delete this group ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (confirm == MessageBoxResult.No) return;


                App.TriggerManager.DeleteRecipientGroup(this.SelectedGroup.Name);

                if (_groups.FirstOrDefault(x => x.Name == this.SelectedGroup.Name) != null)
                {
                    _groups.Remove(this.SelectedGroup);
                }

                // Not awaited, so the check below reads _groups as it stands at that point.
                SyncGroups();

                if (_groups.Count > 0)
                {
                    this.GroupListBox.SelectedItem = this.GroupListBox.Items[0];
                    this.GroupListBox.ScrollIntoView(this.GroupListBox.SelectedItem);
                }

                App.Mw.SettingsContainer1.ShowSaveUi();


            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// The four member buttons are enabled only when GroupListBox has a selection. An unsaved
        /// group from AddGroupButton_Click leaves the list unselected, so they stay disabled.
        /// </summary>
        private void ValidateControls()
        {
            if (this.GroupListBox.SelectedItem == null)
            {
                this.GroupMembersAdd.IsEnabled = false;
                this.GroupMembersAddAll.IsEnabled = false;
                this.GroupMembersRemove.IsEnabled = false;
                this.GroupMembersRemoveAll.IsEnabled = false;
                return;
            } else
            {
                this.GroupMembersAdd.IsEnabled = true;
                this.GroupMembersAddAll.IsEnabled = true;
                this.GroupMembersRemove.IsEnabled = true;
                this.GroupMembersRemoveAll.IsEnabled = true;

            }
        }

        /// <summary>
        /// Runs ValidateControls on every selection change, including to null. Then it binds the
        /// group to both group grids, selects the matching availability item and refreshes the
        /// member and available lists.
        /// </summary>
        private void GroupListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            App.AddFeatureUse("EmailGroupListChange");
            ValidateControls();
            try
            {
                if (this.GroupListBox.SelectedItem != null)
                {
                    this.SelectedGroup = (RecipientGroup)this.GroupListBox.SelectedItem;
                    this.GridUserGroups.DataContext = this.SelectedGroup;
                    this.GridGroupDetails.DataContext = this.SelectedGroup;

                    foreach (ComboBoxItem item in this.GroupContactableWindowsCombo.Items)
                    {
                        item.IsSelected = false;

                        if (item.Tag.ToString() == this.SelectedGroup.AvailabilityType)
                        {
                            item.IsSelected = true;
                        }
                    }

                    // Members is bound directly, so the member handlers reassign ItemsSource after
                    // they change it.
                    this.MembersListBox.ItemsSource = this.SelectedGroup.Members;
                    this.UpdateAvailableRecipients();


                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void AddGroupButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EmailGroupBtnAdd");
            CreateNewGroupUi();
            this.GroupListBox.UnselectAll();

        }

        /// <summary>
        /// Group names shorter than 5 characters are rejected with no message. A new group gets its
        /// Id from the awaited AddRecipientGroupAsync before it joins _groups;
        /// RemoveMemberFromGroup later sends that Id.
        /// </summary>
        private async void SaveGroupButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                App.AddFeatureUse("EmailGroupAdd");
                if (this.GroupNameText.Text.Length < 5)
                {
                    return;
                }

                ComboBoxItem avItem = (ComboBoxItem)this.GroupContactableWindowsCombo.SelectedItem;
                this.SelectedGroup.AvailabilityType = avItem.Tag.ToString();

                // New or existing is decided by Name; a name already in _groups sends
                // SelectedGroup as an update.
                if (_groups.FirstOrDefault(x => x.Name == this.GroupNameText.Text) == null)
                {
                    // add
                    this.SelectedGroup.Id = await App.TriggerManager.AddRecipientGroupAsync(this.SelectedGroup);
                    _groups.Add(this.SelectedGroup);
                    this.GroupListBox.ItemsSource = null;
                    this.GroupListBox.ItemsSource = _groups;
                }
                else
                {
                    // update
                    App.TriggerManager.UpdateRecipientGroup(this.SelectedGroup);
                }
                App.Mw.SettingsContainer1.ShowSaveUi();
                // Clears the name field after an add or an update.
                this.GroupNameText.Text = "";
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Adds each selected available recipient to the group, then rebuilds both lists and
        /// selects the first remaining available recipient.
        /// </summary>
        private void GroupMembersAdd_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EmailGroupMemberAdd");
            try
            {
                if (this.AvailableMembersListBox.SelectedItem == null)
                    return;

                // AddMemberToGroup changes only Members and leaves _availableRecipients unchanged,
                // so SelectedItems is not altered while this loop runs.
                foreach (Recipient item in this.AvailableMembersListBox.SelectedItems)
                {
                    AddMemberToGroup(item);
                }

                this.MembersListBox.ItemsSource = null;
                this.MembersListBox.ItemsSource = this.SelectedGroup.Members;
                this.UpdateAvailableRecipients();

                if (_availableRecipients.Count > 0)
                {
                    this.AvailableMembersListBox.SelectedIndex = 0;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Removes each selected member through RemoveMemberFromGroup, then rebuilds the available
        /// list and rebinds the member list.
        /// </summary>
        private void GroupMembersRemove_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EmailGroupMemberRemov");
            try
            {
                if (this.MembersListBox.SelectedItem == null)
                    return;
                List<Recipient> itemsToMove = new List<Recipient>();

                foreach (Recipient item in this.MembersListBox.SelectedItems)
                {
                    RemoveMemberFromGroup(item);
                    itemsToMove.Add(item);
                }

                foreach (Recipient r in itemsToMove)
                {
                    this.SelectedGroup.Members.Remove(r);
                }


                // Rebuilt from scratch, so the entries RemoveMemberFromGroup appended to
                // _availableRecipients are replaced by the recomputed list.
                this.UpdateAvailableRecipients();

                if (this.SelectedGroup.Members.Count > 0)
                {
                    this.MembersListBox.SelectedIndex = 0;
                }

                this.MembersListBox.ItemsSource = null;
                this.MembersListBox.ItemsSource = this.SelectedGroup.Members;


            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Adds every recipient shown in the available list. AddMemberToGroup does not touch
        /// _availableRecipients, so enumerating Items is not disturbed; the lists are rebuilt
        /// afterwards.
        /// </summary>
        private void GroupMembersAddAll_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EmailGroupAddAll");
            try
            {
                List<Recipient> itemsToAdd = new List<Recipient>();
                foreach (Recipient item in this.AvailableMembersListBox.Items)
                {
                    this.AddMemberToGroup(item);
                    itemsToAdd.Add(item);
                }

                foreach (Recipient item in itemsToAdd)
                {
                    _availableRecipients.Remove(item);
                }

                // Recomputes the list from _recipients; after adding everyone it is empty.
                this.UpdateAvailableRecipients();


                this.MembersListBox.ItemsSource = null;
                this.MembersListBox.ItemsSource = this.SelectedGroup.Members;
                


            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Removes every member of the selected group, both locally and through the trigger
        /// manager.
        /// </summary>
        private void GroupMembersRemoveAll_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("EmailGroupRemoveAll");
            try
            {

                // Copies Members first, because RemoveMemberFromGroup removes from Members, and
                // changing a collection while enumerating it throws.
                List<Recipient> membersCopy = new List<Recipient>();

                foreach (Recipient item in this.SelectedGroup.Members)
                {
                    membersCopy.Add(item);
                }

                foreach (Recipient item in membersCopy)
                {
                    this.RemoveMemberFromGroup(item);
                }

                // Clears any members that RemoveMemberFromGroup did not take out.
                this.SelectedGroup.Members.Clear();
                this.UpdateAvailableRecipients();

                this.MembersListBox.ItemsSource = null;
                this.MembersListBox.ItemsSource = this.SelectedGroup.Members;

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Replaces _groups with the trigger manager's groups and writes each name to debug output.
        /// It then resets the available list to all recipients until a group selection narrows it.
        /// </summary>
        private async Task SyncGroups()
        {
            try
            {
                var groups = await App.TriggerManager.GetRecipientGroups(false);
                lock (_groups)
                {
                    _groups.Clear();
                    foreach (RecipientGroup g in groups)
                    {
                        _groups.Add(g);
                        System.Diagnostics.Debug.WriteLine("GetRecipientGroups() result: " + g.Name);
                    }
                }

                CopyAllRecipientsToAvailable();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Adds r to the selected group and to the server only if no member has the same Email.
        /// ShowSaveUi is called in both cases.
        /// </summary>
        private void AddMemberToGroup(Recipient r)
        {
            try
            {
                var match = this.SelectedGroup.Members.FirstOrDefault(x => x.Email == r.Email);
                if (match == null)
                {

                    this.SelectedGroup.Members.Add(r);
                    App.TriggerManager.AddRecipientGroupMember(this.SelectedGroup, r);


                }
                App.Mw.SettingsContainer1.ShowSaveUi();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Membership is checked by Email, but Remove uses the r reference. The server call sends
        /// the group's Id and the recipient's Id, and r is appended to _availableRecipients.
        /// </summary>
        private void RemoveMemberFromGroup(Recipient r)
        {
            try
            {
                var match = this.SelectedGroup.Members.FirstOrDefault(x => x.Email == r.Email);
                if (match != null)
                {
                    this.SelectedGroup.Members.Remove(r);
                    this._availableRecipients.Add(r);
                    App.TriggerManager.DeleteRecipientGroupMember(this.SelectedGroup.Id, r.Id);
                    App.Mw.SettingsContainer1.ShowSaveUi();
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Focuses the name field and selects the first availability option; the name text is not
        /// cleared here.
        /// </summary>
        private void ResetGroupDetails()
        {
            this.GroupNameText.Focus();
            GroupContactableWindowsCombo.SelectedIndex = 0;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reads this control's Visibility rather than the new IsVisible value, so a reload
            // starts on any IsVisibleChanged while Visibility is Visible; isBusyPopulateData drops
            // overlapping calls.
            if (this.Visibility == Visibility.Visible)
            {
                this.PopulateData();
            }
        }

        private void MembersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Checking and unchecking both persist the flag through SaveSettings, which is not
        /// awaited.
        /// </summary>
        private void GroupEmailAlertsCheck_Checked(object sender, RoutedEventArgs e)
        {
            SaveSettings();

        }

        private void GroupEmailAlertsCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            SaveSettings();

        }

        /// <summary>
        /// Writes the group-alert flag to server options when connected, or to local user settings
        /// otherwise. It does nothing while PopulateData is setting the checkbox.
        /// </summary>
        private async Task SaveSettings()
        {
            if (this.isBusyPopulateData)
                return;

            if (App.IsConnectedToPriteZaService)
            {
                ServiceOptions o = App.ServiceOptionsData;
                // Without server options loaded, the value is logged as an error and not saved.
                if (o == null)
                {
                    _logger.Error("ServiceOptionsData is null");
                    return;
                }
                o.GroupAlertsEmail = this.GroupEmailAlertsCheck.IsChecked.Value;
                App.PriteZaServerProxy.Service.SaveServiceOptions(App.ServiceOptionsData);
            }
            else
            {
                Properties.Settings.Default.GroupAlertsEmail = this.GroupEmailAlertsCheck.IsChecked.Value;
                Properties.Settings.Default.Save();
            }

            // Shown after both the server save and the local save.
            App.Mw.SettingsContainer1.ShowSaveUi();

        }
    }
}
