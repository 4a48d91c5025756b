using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Infragistics.Documents;
using priteZaCommon;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Vm;
using quateRo.ViewModel.Sql;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for CustomHealthCheck.xaml
    /// </summary>
    public partial class CustomHealthCheck
    {
        #region Properties

        
        /// <summary>
        /// Exactly one of ServerVm and DbVm is expected. When ServerVm is null, DbVm is used
        /// without a check, so it must be set.
        /// </summary>
        public SqlServerHealthCheckVM ServerVm { get; set; }
        public HealthCheck HealthCheck;
        public SqlDbHealthCheckVM DbVm;
        public HealthCheckBaseVM _vm;
        #endregion
        #region Fields

        public bool DialogModeNewHealthCheck;
        private static int queryTimeout;
        private TextDocument _sqlDoc;

        #endregion

        #region Constructors

        public CustomHealthCheck()
        {
            InitializeComponent();
            this.Owner = App.Mw;
            // One document is reused for both new and existing checks, and is cleared and refilled
            // each time.
            this._sqlDoc = new TextDocument();
            _sqlDoc.Language = new Infragistics.Documents.Parsing.TSqlLanguage();
            this.ResultsGrid.Visibility = Visibility.Hidden;
        }

        #endregion

        #region Methods

        private async void TestQueryButton_OnClick(object sender, RoutedEventArgs e)
        {
            await TestCustomHealthCheck();
        }

        private async Task TestCustomHealthCheck()
        {
            App.AddFeatureUse("TstCustmHelthChck");
            // The test uses a fresh unnamed check that replaces the HealthCheck field. The VM call
            // places the query result in Comment.
            HealthCheck = new HealthCheck("", HealthCheckCategory.Custom);

            HealthCheck.Sql = this.QueryText.Document.CurrentSnapshot.GetText();
            HealthCheck.QueryTimeoutSecs = this.queryTimeoutSecondsPicker.Value;

            // Run query, return smallint
            // Fill comment with the result of the query, for peeps to see
            if (ServerVm != null)
            {
                await ServerVm.TestCustomHealthCheckAsync(HealthCheck);
            }
            else
            {
                await DbVm.Healthchecks.TestCustomHealthCheck(HealthCheck);
            }
            this.ResultsText.Text = "Query Result: " + this.HealthCheck.Comment;
            this.ResultsGrid.Visibility = Visibility.Visible;

        }

        public void CreateNewCustomHealthCheck()
        {
            this.NameText.Text = "";
            this.DescriptionText.Text = "";

            this.DialogModeNewHealthCheck = true;
            this.HealthCheck = new HealthCheck("", HealthCheckCategory.Custom);

            // Default to five secs
            queryTimeoutSecondsPicker.Value = 5;
            _sqlDoc.Delete();
            _sqlDoc.Append(@"SELECT");
            this.QueryText.Document = _sqlDoc;

            this.DeleteButton.Visibility = Visibility.Hidden;
        }

        public void SetExistingHealthCheck(HealthCheck healthcheck)
        {
            this.DialogModeNewHealthCheck = false;

            this.NameText.Text = healthcheck.Name;
            this.DescriptionText.Text = healthcheck.Description;
            queryTimeoutSecondsPicker.Value = healthcheck.QueryTimeoutSecs;
            this._sqlDoc.Delete();
            // healthcheck.Sql must not be null, since Trim on null throws.
            this._sqlDoc.Append(healthcheck.Sql.Trim());
            this.QueryText.Document = this._sqlDoc;
        }

        public void UpdateUi()
        {
            // A new check has nothing saved yet, so there is nothing to delete.
            this.DeleteButton.Visibility = Visibility.Visible;
            if (this.DialogModeNewHealthCheck)
            {
                this.DeleteButton.Visibility = Visibility.Hidden;
            }
        }

        private async void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.HealthCheck = new HealthCheck(this.NameText.Text,
                HealthCheckCategory.Custom);

            // Name is required
            if (string.IsNullOrEmpty(this.NameText.Text))
            {
                // The window stays open, and nothing is added or written.
                this.HealthCheck.ErrorMessage = "Error - health check needs a name";
                return;
            }

            this.HealthCheck.Description = this.DescriptionText.Text;
            this.HealthCheck.QueryTimeoutSecs = this.queryTimeoutSecondsPicker.Value;

            // It's a text box, so enforce a minimum query of SELECT, which will return all rows
            string sqlText = QueryText.Document.CurrentSnapshot.GetText();
            if (string.IsNullOrEmpty(sqlText))
            {
                _sqlDoc.Delete();
                _sqlDoc.Append(@"SELECT");
                sqlText = @"SELECT";
            }

            this.HealthCheck.Sql = sqlText.Trim();


            //  Insert the HC ino the disk file and insert in the collection

            // Local vars are now different being that this VM can be for a Server or it's child Database
            HealthCheck healthcheckToSave = null;
            HealthCheck healthCheckToUpdate = null;
            // Determine what HC to update - the one from the server, or child SQL Db
            if (ServerVm != null)
            {
                // Names are compared with ==, which is case-sensitive: "CPU" and "cpu" are
                // separate checks.
                healthCheckToUpdate = ServerVm.ListRawHealthChecks.FirstOrDefault(x => x.Name == this.HealthCheck.Name);

                if (healthCheckToUpdate == null)
                {
                    // This one does not exist, can add it
                    ServerVm.ListRawHealthChecks.Add(this.HealthCheck);

                    // save it away
                    healthcheckToSave = HealthCheck;
                }
                else
                {
                    // A new check may not reuse an existing name. The window stays open and
                    // nothing is written.
                    if (this.DialogModeNewHealthCheck)
                    {
                        this.HealthCheck.ErrorMessage =
                            "Error - alert name already exists, choose another";
                        return;
                    }
                    else
                    {
                        // This one exists in the list - update it with what was in the UI
                        healthCheckToUpdate.Description = this.HealthCheck.Description;
                        healthCheckToUpdate.QueryTimeoutSecs = this.HealthCheck.QueryTimeoutSecs;
                        healthCheckToUpdate.Sql = this.HealthCheck.Sql.Trim();

                        // save it away
                        healthcheckToSave = healthCheckToUpdate;
                    }
                }

                // When connected, the check is saved through the service. Otherwise it is written
                // to the local TriggerDb.
                if (App.IsConnectedToPriteZaService)
                {
                    App.PriteZaServerProxy.Service.WriteCustomHealthCheck(healthcheckToSave);
                }
                else
                {
                    ServerVm.SqlServerVM.AlerterVm.TriggerDb.WriteCustomHealthCheck(healthcheckToSave);
                }


                // Load these custom HCs, and merge them with the live ones
                // re-load the list - it can do a deep copy now
                await ServerVm.LoadCustomHealthChecks();

                ServerVm.SyncUiList();

            }
            else
            {
                // Same as above, but for a Db
                healthCheckToUpdate = DbVm.Healthchecks.ListDbHealthChecks.FirstOrDefault(x => x.Name == this.HealthCheck.Name);

                if (healthCheckToUpdate == null)
                {
                    // This one does not exist, can add it
                    DbVm.Healthchecks.ListDbHealthChecks.Add(this.HealthCheck);

                    // save it away
                    healthcheckToSave = HealthCheck;
                }
                else
                {
                    if (this.DialogModeNewHealthCheck)
                    {
                        this.HealthCheck.ErrorMessage =
                            "Error - alert name already exists, choose another";
                        return;
                    }
                    else
                    {
                        // This one exists in the list - update it with what was in the UI
                        healthCheckToUpdate.Description = this.HealthCheck.Description;
                        healthCheckToUpdate.QueryTimeoutSecs = this.HealthCheck.QueryTimeoutSecs;
                        healthCheckToUpdate.Sql = this.HealthCheck.Sql;

                        // save it away
                        healthcheckToSave = healthCheckToUpdate;
                    }
                }

                if (App.IsConnectedToPriteZaService)
                {
                    App.PriteZaServerProxy.Service.WriteCustomDbHealthCheck(healthcheckToSave);
                }
                else
                {
                    DbVm.SqlDbVm.ParentSqlServerVM.AlerterVm.TriggerDb.WriteCustomDbHealthCheck(healthcheckToSave);
                }

                // Load these custom HCs, and merge them with the live ones
                await DbVm.LoadCustomHealthChecksAsync();
                DbVm.SyncLists();
            }

            this.Hide();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// The name in the text box decides what is deleted, even if it was edited after the check
        /// was loaded. With an empty name nothing is deleted, but the lists are still reloaded and
        /// the window hides.
        /// </summary>
        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Remove from basic health check properties for Servers
            if (ServerVm != null)
            {
                string delName = this.NameText.Text;
                if (!string.IsNullOrEmpty(delName))
                {
                    if (App.IsConnectedToPriteZaService)
                    {
                        App.PriteZaServerProxy.Service.DeleteCustomHealthCheck(delName);
                    }
                    else
                    {
                        ServerVm.SqlServerVM.AlerterVm.TriggerDb.DeleteCustomHealthCheck(delName);
                    }

                }

                // Load these custom HCs, and merge them with the live ones
                await ServerVm.LoadCustomHealthChecks();

                ServerVm.SyncUiList();

            }
            else
            {
                // Same as above, but for a Db
                if (!string.IsNullOrEmpty(this.NameText.Text))
                {
                    if (App.IsConnectedToPriteZaService)
                    {
                        App.PriteZaServerProxy.Service.DeleteCustomDbHealthCheck(this.NameText.Text);
                    }
                    else
                    {
                        DbVm.SqlDbVm.ParentSqlServerVM.AlerterVm.TriggerDb.DeleteCustomDbHealthCheck(this.NameText.Text);
                    }
                }

                // Load these custom HCs, and merge them with the live ones
                await DbVm.LoadCustomHealthChecksAsync();
                DbVm.SyncLists();
            }


            this.Hide();
        }

        #region Sql Editor

        private void Format_Click(object sender, EventArgs e)
        {

            Helper.ShowQueryText(this.QueryText, Helper.FormatQuery(this.QueryText.Document.CurrentSnapshot.GetText()), false);

        }

        private void LineNumbers_Click(object sender, EventArgs e)
        {
            if (this.QueryText.IsLineNumberMarginVisible)
            {
                this.QueryText.IsLineNumberMarginVisible = false;
            }
            else
            {
                this.QueryText.IsLineNumberMarginVisible = true;
            }
        }

        #endregion
        /// <summary>
        /// Only a server test can be cancelled. For a database check this does nothing.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (ServerVm != null)
            {
                ServerVm.IsTestHealthChecksBusy = false;
                ServerVm.CancelRefreshHealthChecks();
            }
        }

        private void MetroWindow_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // A DataContext not derived from HealthCheckBaseVM throws InvalidCastException here.
            this._vm = (HealthCheckBaseVM)DataContext;
        }


        #endregion


    }


}
