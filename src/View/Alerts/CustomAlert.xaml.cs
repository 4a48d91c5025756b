/*
 * A dialog for creating, editing, test-running and deleting custom query alerts, stored as Trigger
 * objects on a DesktopAlerterVM. Before showing it, a caller prepares it with CreateNewTrigger or
 * SetExistingTrigger and then UpdateUi. The OK handler copies the form into a Trigger and adds or
 * merges it into Vm.Triggers.ListTriggers by name. It saves the trigger through the service proxy
 * when connected, or the view model's TriggerDb otherwise, then rebinds the main window's trigger
 * grid. The Test button runs the query text against SQL Server or Azure, depending on the view
 * model's runtime type. Each button hides the window rather than closing it.
 */
using System;
using System.Linq;
using System.Windows;
using MahApps.Metro.Controls;
using priteZaCommon.DTO;
using quateRo.ViewModel;
using quateRo.ViewModel.Azure;
using quateRo.ViewModel.Sql;
using Trigger = priteZaCommon.DTO.Trigger;

namespace quateRo.View.Alerts
{
    public partial class CustomAlert : MetroWindow
    {
        /// <summary>
        /// Re-entry guard for the async test handler. It is set before the first await, so a second
        /// click during a running query returns at once.
        /// </summary>
        private bool _isbusy;
        /// <summary>
        /// Working trigger. CreateNewTrigger sets it to a new Trigger that enters the list only on
        /// OK. SetExistingTrigger nulls it, and the test and OK handlers then point it at
        /// PassedInTrigger, so edits are written onto that object.
        /// </summary>
        public Trigger Trigger1;
        public Trigger PassedInTrigger;
        public DesktopAlerterVM Vm;
        public bool DialogModeNewTrigger;
        /// <summary>
        /// These three are static, so every CustomAlert instance shares the last test query,
        /// timeout and result.
        /// </summary>
        private static string customQuery;
        private static int queryTimeout;
        private static string customQueryReturnVal;

        public CustomAlert(DesktopAlerterVM desktopAlerterVM)
        {
            InitializeComponent();
            // Parents the dialog to the application's main window, the same window whose grid
            // okButton_Click rebinds.
            Owner = App.Mw;
            Vm = desktopAlerterVM;            
        }

        private async void TestQueryButton_OnClick(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("TestCustomQuery");
            // A click while a test is running is ignored.
            if (_isbusy) return;
            _isbusy = true;
            this.Cursor = System.Windows.Input.Cursors.Wait;
            TestQueryReturnText.Visibility = Visibility.Hidden;

            customQuery = this.QueryText.Document.CurrentSnapshot.GetText();
            try
            {
                // A timeout that does not parse throws here and is caught below, so its message is
                // shown as the query result.
                queryTimeout = int.Parse(queryTimeoutSecondsPicker.Value.ToString());
                // When editing, Trigger1 is still null until this point, so the type fields below
                // are written onto the trigger being edited.
                if (Trigger1 == null && PassedInTrigger != null)
                {
                    Trigger1 = this.PassedInTrigger;
                }

                // Same radio-to-type mapping as okButton_Click. Numeric defaults to "over" and
                // becomes "under" only when RadioButtonLt is checked.
                if (RadioButtonBoolean.IsChecked == true)
                {
                    Trigger1.CustomQueryType = CustomAlertQueryType.Boolean;
                }
                else if (RadioButtonNumeric.IsChecked == true)
                {
                    Trigger1.CustomQueryType = CustomAlertQueryType.Numeric;
                    Trigger1.LessThanMoreThan = "over";
                    if (RadioButtonLt.IsChecked == true)
                    {
                        Trigger1.LessThanMoreThan = "under";
                    }
                }
                else if (RadioButtonResultSet.IsChecked == true)
                {
                    Trigger1.CustomQueryType = CustomAlertQueryType.ResultSet;
                }

                // The runner is chosen by the view model's runtime type. If Vm is neither type, no
                // query runs and customQueryReturnVal keeps its earlier value.
                if (Vm is SqlAlertsVM)
                {
                    SqlAlertsVM  s = (SqlAlertsVM)Vm;
                    var result = await s.SqlServerVM.ExecuteQuery(customQuery, queryTimeout);
                    customQueryReturnVal = result;
                }

                if (Vm is AzureDbAlertsVMDt)
                {
                    AzureDbAlertsVMDt s = (AzureDbAlertsVMDt)Vm;
                    var result = await s.AzureDbVm.ExecuteScalarQuery(customQuery, queryTimeout);
                    customQueryReturnVal = result;
                }                                              
            }
            catch (Exception exception)
            {
                // A parse or query failure is shown to the user as the result text instead of
                // propagating.
                customQueryReturnVal = exception.Message;
            }
            finally
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                _isbusy = false;
            }
            // This runs after finally, so the result or error text appears once the cursor and
            // busy flag have been restored.
            TestQueryReturnText.Text = "Query Result: " + customQueryReturnVal;
            TestQueryReturnText.Visibility = Visibility.Visible;
        }


        /// <summary>
        /// Prepare the dialog for a new trigger. Called from trigger grid when new trigger button pressed. 
        /// </summary>
        public void CreateNewTrigger()
        {
            NameText.Text = "";
            DescriptionText.Text = "";
            RadioButtonBoolean.IsChecked = true;
            RadioButtonNumeric.IsChecked = false;
            RadioButtonResultSet.IsChecked = false;
            RadioButtonLt.IsChecked = false;
            RadioButtonMt.IsChecked = true;
            DialogModeNewTrigger = true;      
            // Until OK adds it to Vm.Triggers.ListTriggers, this trigger exists only in the
            // dialog.
            this.Trigger1 = new Trigger();
            // New triggers default to a five-second query timeout.
            queryTimeoutSecondsPicker.Value = 5;
            // The editor is seeded with "SELECT", the same stub okButton_Click stores when the
            // query is empty.
            Helper.ShowQueryText(QueryText, "SELECT", false);

            DeleteButton.Visibility = Visibility.Hidden;     
        }

        /// <summary>
        /// Loads an existing trigger into the form. Keeping only the reference means OK later
        /// writes the edits directly onto this object.
        /// </summary>
        public void SetExistingTrigger(Trigger trigger)
        {
            this.PassedInTrigger = trigger;
            this.Trigger1 = null;
            this.DialogModeNewTrigger = false;
            NameText.Text = trigger.Name;
            DescriptionText.Text = trigger.Description;

            // A CustomQueryType outside these three cases leaves the radio buttons as they were.
            switch (trigger.CustomQueryType)
            {
                case CustomAlertQueryType.Boolean:
                    RadioButtonBoolean.IsChecked = true;
                    break;
                case CustomAlertQueryType.Numeric:
                    RadioButtonNumeric.IsChecked = true;
                    break;
                case CustomAlertQueryType.ResultSet:
                    RadioButtonResultSet.IsChecked = true;
                    break;
            }
            
            queryTimeoutSecondsPicker.Value = trigger.QueryTimeoutSecs;
            Helper.ShowQueryText(this.QueryText, trigger.SqlQuery, false);
            // Any value other than "under", including null, is shown as "more than".
            if (trigger.LessThanMoreThan == "under")
            {
                RadioButtonLt.IsChecked = true;
                RadioButtonMt.IsChecked = false;
            }
            else
            {
                RadioButtonLt.IsChecked = false;
                RadioButtonMt.IsChecked = true;
            }
        }

        /// <summary>
        /// Resets the message texts and shows Delete only in edit mode. It must run after
        /// CreateNewTrigger or SetExistingTrigger, because it reads DialogModeNewTrigger.
        /// </summary>
        public void UpdateUi()
        {
            ErrorText.Visibility = Visibility.Hidden;
            TestQueryReturnText.Visibility = Visibility.Hidden;
            DeleteButton.Visibility = Visibility.Visible;       
            if (DialogModeNewTrigger == true)
            {
                DeleteButton.Visibility = Visibility.Hidden;
            }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Hidden;

            // A blank name keeps the dialog open with an error; nothing is saved.
            if (String.IsNullOrEmpty(NameText.Text))
            {
               ErrorText.Text = "Error - alert needs a name"; 
               ErrorText.Visibility = Visibility.Visible;
                return;
            }

            // In edit mode Trigger1 becomes the passed-in object, so the assignments below change
            // it before the name check further down.
            if (DialogModeNewTrigger == false)
            {
                Trigger1 = this.PassedInTrigger;
            }

            Trigger1.Name = NameText.Text;
            Trigger1.Category = TriggerCategory.Custom;
            Trigger1.Description = DescriptionText.Text;
            // The picker value is stored as-is, without the string parse the test handler uses.
            Trigger1.QueryTimeoutSecs = queryTimeoutSecondsPicker.Value;
            Trigger1.SqlQuery = this.QueryText.Document.CurrentSnapshot.GetText();
            // An empty editor is saved as "SELECT " rather than an empty query.
            if (String.IsNullOrEmpty(Trigger1.SqlQuery))
            {
                Trigger1.SqlQuery = "SELECT ";
            }

            // Only a numeric custom alert is compared with thresholds (set in the alerts view);
            // the others have theirs cleared.
            Trigger1.ThresholdUsed = RadioButtonNumeric.IsChecked == true;
            if (!Trigger1.ThresholdUsed)
            {
                Trigger1.MajorThreshold = null;
                Trigger1.MinorThreshold = null;
            }
            
            // Type mapping matches the test handler. The "over"/"under" direction is set only for
            // numeric queries.
            if (RadioButtonBoolean.IsChecked == true)
            {
                Trigger1.CustomQueryType = CustomAlertQueryType.Boolean;
            }
            else if (RadioButtonNumeric.IsChecked == true)
            {
                Trigger1.CustomQueryType = CustomAlertQueryType.Numeric;
                Trigger1.LessThanMoreThan = "over";
                if (RadioButtonLt.IsChecked == true)
                {
                    Trigger1.LessThanMoreThan = "under";
                }
            }
            else if (RadioButtonResultSet.IsChecked == true)
            {
                Trigger1.CustomQueryType = CustomAlertQueryType.ResultSet;
            }
            
            Trigger trigger1;
            // Lookup is by exact, case-sensitive name equality. When no trigger has this name,
            // Trigger1 itself is added to the list and saved.
            var existingTrigger = Vm.Triggers.ListTriggers.FirstOrDefault(x => x.Name == Trigger1.Name);
            if (existingTrigger == null)
            {
                Vm.Triggers.ListTriggers.Add(Trigger1);
                trigger1 = Trigger1;
            }
            else
            {                
                // A new trigger whose name is taken is rejected and the dialog stays open. In edit
                // mode, the form's values are copied field by field onto the listed trigger with
                // that name, except Name and Category.
                if (DialogModeNewTrigger)
                {
                    ErrorText.Text = "Error - alert name already exists, choose another";
                    ErrorText.Visibility = Visibility.Visible;
                    return;
                }                
                existingTrigger.Description = Trigger1.Description;
                existingTrigger.IsSqlQueryBoolType = Trigger1.IsSqlQueryBoolType;
                existingTrigger.CustomQueryType = Trigger1.CustomQueryType;
                existingTrigger.QueryTimeoutSecs = Trigger1.QueryTimeoutSecs;
                existingTrigger.SqlQuery = Trigger1.SqlQuery;
                existingTrigger.ThresholdUsed = Trigger1.ThresholdUsed;
                existingTrigger.MajorThreshold = Trigger1.MajorThreshold;
                existingTrigger.MinorThreshold = Trigger1.MinorThreshold;
                existingTrigger.LessThanMoreThan = Trigger1.LessThanMoreThan;
                trigger1 = existingTrigger;
            }
            // Persists the same object that is now in the list, either to the remote service or to
            // the local trigger store.
            if (App.IsConnectedToPriteZaService)
            {
                App.PriteZaServerProxy.Service.SaveTrigger(Vm.InstanceName, Vm.InstanceType, trigger1);
            }
            else
            {
                Vm.TriggerDb.WriteTrigger(Vm.InstanceName, Vm.InstanceType, trigger1);
            }
            var vm = (DesktopAlerterVM)App.Mw.Alerts1.DataContext;
            // After rebinding, the loop below expands only the group whose value prints as
            // "Custom" and collapses every other group row. Non-group rows are left as they are.
            App.Mw.Alerts1.BindTriggersGrid();
            //Expand the Custom rows
            var rows = App.Mw.Alerts1.TriggersGrid.Rows;
            foreach (var row in rows)
            {
                if (row.RowType == Infragistics.Controls.Grids.RowType.GroupByRow)
                {
                    var gbrow = (Infragistics.Controls.Grids.Primitives.GroupByRow)row;
                    var data = gbrow.Data;
                    var gbdc = gbrow.GroupByData;
                    if (data.ToString() == "Custom")
                    {
                        row.IsExpanded=true;
                    }
                    else
                    {
                        row.IsExpanded = false;
                    }
                }
            }
            
            // Reached only after a successful save; both error paths above return with the dialog
            // still visible.
            Hide();
        }  

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The match uses the name of the trigger being edited, whatever the text box now holds.
            // If nothing matches, nothing is deleted, but the dialog still hides.
            var existingTrigger = Vm.Triggers.ListTriggers.FirstOrDefault(x => x.Name == PassedInTrigger.Name);
            if (existingTrigger != null)
            {
                // The trigger leaves the in-memory list first, then the same name is deleted from
                // the service or the local store.
                Vm.Triggers.ListTriggers.Remove(existingTrigger);                
                //Call the service to delete the corresponding trigger              
                if (App.IsConnectedToPriteZaService)
                {
                    App.PriteZaServerProxy.Service.DeleteTrigger(Vm.InstanceName, Vm.InstanceType, existingTrigger.Name);
                }
                else
                {
                    Vm.TriggerDb.DeleteTrigger(Vm.InstanceName, Vm.InstanceType, existingTrigger.Name);
                }
            }
            Hide();
        }

        private void RadioButtonType_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before BoolTriggerText is
            // assigned; this guard skips that call.
            if (BoolTriggerText == null) return;
            //Hide all to start with
            BoolTriggerText.Visibility = Visibility.Hidden;
            QueryTitleBool.Visibility = Visibility.Hidden;
            QueryTitleNumeric.Visibility = Visibility.Hidden;
            NumericTriggerText.Visibility = Visibility.Hidden;
            QueryTitleResultSet.Visibility = Visibility.Hidden;
            ResultSetTriggerText.Visibility = Visibility.Hidden;
            //Now show the right text based on the radio buttons
            if (RadioButtonBoolean.IsChecked ==true)
            {
                BoolTriggerText.Visibility = Visibility.Visible;
                QueryTitleBool.Visibility = Visibility.Visible;
            }
            else if (RadioButtonNumeric.IsChecked == true)
            {
                QueryTitleNumeric.Visibility = Visibility.Visible;                
                NumericTriggerText.Visibility = Visibility.Visible;
            }
            else if (RadioButtonResultSet.IsChecked == true)
            {
                QueryTitleResultSet.Visibility = Visibility.Visible;
                ResultSetTriggerText.Visibility = Visibility.Visible;
            }
        }

        void Format_Click(object sender, EventArgs e)
        {
            // The editor's whole text is replaced with the output of Helper.FormatQuery.
            string format = Helper.FormatQuery(this.QueryText.Document.CurrentSnapshot.GetText());
            Helper.ShowQueryText(this.QueryText, format, false);
        }


        void LineNumbers_Click(object sender, EventArgs e)
        {
            // Toggles the query editor's line-number margin on each click.
            if (this.QueryText.IsLineNumberMarginVisible == true)
            {
                this.QueryText.IsLineNumberMarginVisible = false;
            }
            else
            {
                this.QueryText.IsLineNumberMarginVisible = true;
            }
        }
    }
}
