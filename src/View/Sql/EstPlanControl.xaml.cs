/*
 * Shows an estimated SQL Server execution plan. LoadPlan takes showplan XML (passed in, or stored
 * earlier in the static PlanXml by SetQueryPlanText), clears the old view, and has
 * GetStatementsFromExePlanString turn it into one SqlExecutionPlanStatement per StmtSimple
 * element, with its RelOp operators, parameters, warnings, statistics and missing indexes.
 * BindControls puts these into ExePlanGrid and selects the first one. UpdateExePlanOperator then
 * fills either the statement tabs or the operator tabs, adding advice looked up by operator name.
 * Grid handlers re-run that update, and buttons write the plan under the QueryPlan folder and open
 * it. PlanXml and the loaded flag are static, so all instances share them.
 */
using FontAwesome.WPF;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Grids;
using priteZaCommon;
using quateRo.Model.Sql;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Xml.Linq;

namespace quateRo.View.Sql
{
    public partial class EstPlanControl
    {
        protected bool IsLoadingPlan;
        /// <summary>
        /// Static, so a plan set through one instance is what every instance, the popout button and
        /// the file buttons read. LoadPlan replaces it, and ClearPlan sets it to null.
        /// </summary>
        public static string PlanXml;
        private string _planHtml;
        /// <summary>
        /// Statement text as currently shown in PlanStatementText, formatted or not. Format_Click
        /// formats from this value.
        /// </summary>
        private string _currentTsqlText;
        /// <summary>
        /// Text last passed to ShowQueryText, before any auto-formatting. The auto-format check box
        /// handlers redisplay from it, so toggling switches between the two layouts.
        /// </summary>
        private string _unformattedTsqlText;
        /// <summary>
        /// Static like PlanXml. SetQueryPlanText resets it to false when a new plan is stored, and
        /// LoadPlan sets it to true.
        /// </summary>
        private static bool _hasCurrentPlanBeenLoaded;
        /// <summary>
        /// Statements from the last parse, bound as ExePlanGrid's ItemsSource. It is null until the
        /// first LoadPlan.
        /// </summary>
        private List<SqlExecutionPlanStatement> _sqlExecutionPlanStatements;
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Advice is keyed by upper-case operator name, because UpdateExePlanOperator upper-cases
        /// the physical and logical operator names before looking them up. Dictionary.Add throws on
        /// a repeated key, so each name may appear only once in the constructor.
        /// </summary>
        private Dictionary<string, string> operatorAdviceDic = new Dictionary<string, string>();
        public bool IsPoppedOut;
        public EstPlanControl()
        {
            this.InitializeComponent();
            // Restores the saved auto-format choice before any statement text is shown, so
            // ShowQueryText formats according to it.
            AutoFormatSqlCheck.IsChecked = Properties.Settings.Default.AutoFormatSql;
            // Starts with the plan area visible and the no-plan warning hidden.
            HideNoPlanWarning();

            // Entries whose text is "No Recommendations." still count as a match, so the advisor
            // tab shows that text rather than a blank for those operators.
            operatorAdviceDic.Add("INDEX SEEK", "Index seeks very rarely need any attention, they are extremely efficient.");
            operatorAdviceDic.Add("INDEX SCAN", "Non Clustered index has SOME rows read - it stops reading when the WHERE clause predicate(s) are satisfied.\r\n\r\nScans are ok when a very small amount of data is being queried. In most cases they present a performance hit that may be improved upon.\r\n\r\nEnsuring a column is unique where you can is a way to make a scan become a more efficient seek operation.");
            operatorAdviceDic.Add("CLUSTERED INDEX SEEK", "Clustered index seek stops reading as soon as the WHERE clause predicate(s) are satisfied. This is extremely efficient. \r\n               \r\n                Performance may be gained by defragmenting the index if required.");
            operatorAdviceDic.Add("CLUSTERED INDEX SCAN", "Clustered index scan reads ALL rows in the table and can be improved by using a seek instead. \r\nThis can be acheived by using a unique index either by creating or modifying an index or changing the where clause.");
            operatorAdviceDic.Add("TABLE SCAN", "The table does not have a clustered index, it probably should unless it is tiny.\r\n\r\nWhen creating it you can include the column that this operator is looking for, to convert the scan to a better seek.");
            operatorAdviceDic.Add("RID LOOKUP", "A lookup is a peformance hurting operation required when the column required is not part of the index used so either the clustered index or heap is read for the value.\r\n\r\nSpecifically a RID lookup means the heap is being read so the table being queried does not have a clustered index and probably should.\r\n                \r\nThe lookup can be removed by either adding the required column to the index being used as an INCLUDED column or use another index. Required columns can be identified in the 'Output List' of the operator.\r\n\r\nIf there is a very small amount of data being retreived then this may not become a performance issue.");
            operatorAdviceDic.Add("KEY LOOKUP", "A lookup is a peformance hurting operation required when the column required is not part of the index used so either the clustered index or heap is read for the value.\r\n\r\nSpecifically a KEY lookup means the clustered index is being read so at least the table being queried has a clustered index, which is good.\r\n                \r\nThe lookup can be removed by either adding the required column to the index being used as an INCLUDED column or use another index. Required columns can be identified in the 'Output List' of the operator.\r\n\r\nIf there is a very small amount of data being retreived then this may not become a performance issue.");
            operatorAdviceDic.Add("INNER JOIN", "No Recommendations.");
            operatorAdviceDic.Add("MERGE JOIN", "The most effective of all join operators. Used to join data streams that are sorted by the join key.\r\n\r\n");
            operatorAdviceDic.Add("NESTED LOOPS", "Works well for relatively small data sets.");
            operatorAdviceDic.Add("HASH MATCH", "The Hash Match operator is typically favored when the optimizer has to combine two large and unsorted inputs.\r\n\r\n");
            operatorAdviceDic.Add("ADAPTIVE JOIN", "Used when the optimizer finds viable plans for both Nested Loops and Hash Match and wants to postpone the final choice until run time.\r\n\r\nNo Recommendations.");
            operatorAdviceDic.Add("FILTER", "Filters can sometimes be removed by creating an index that includes a column that the where clause is filtering by as opposed to returning rows from an index and then using a filter operator.");
            operatorAdviceDic.Add("SORT", "Potentially costsly especially if it runs out of memory and spills to tempdb. The best fix is to not use a sort if not really needed. Client applications can order data after it has been retrieved.\r\n\r\nRetreiving by index ordering or reverse orderings costs nothing, so can an index be created/modified to fulfill the ordering need? A small caveat is that forward ordering from an index can use parallelism but reverse ordered retreival can not.\r\n\r\nScaling is linear with retreiving from an index but an actual sort operator on the other hand is extra-linear (a bad thing) meaning extremely large result sets will be slower and slower to sort.\r\n\r\nIf your query does the same sort more than once you could put it in an indexed temp table so the sort only happens once.");
            operatorAdviceDic.Add("TOP", "No Recommendations.");
            operatorAdviceDic.Add("COMPUTE SCALAR", "No Recommendations.");
            operatorAdviceDic.Add("TABLE-VALUED FUNCTION", "No Recommendations.");
            operatorAdviceDic.Add("INSERT", "No Recommendations.");
            operatorAdviceDic.Add("TABLE INSERT", "No Recommendations.");
            operatorAdviceDic.Add("PARALLELISM", "No Recommendations.");
            operatorAdviceDic.Add("REPARTITION STREAMS", "No Recommendations.");
            operatorAdviceDic.Add("GATHER STREAMS", "No Recommendations.");
            operatorAdviceDic.Add("STREAM AGGREGATE", "Used over partial aggregate when the input data is sorted as it is faster and uses less memory.\r\n\r\n");
            operatorAdviceDic.Add("BITMAP", "Used to filter data on large tables when where clauses are on joined tables. Should only be present for large datasets. No Recommendations.");
            operatorAdviceDic.Add("INDEX SPOOL", "A spool stores intermediary results in tempdb. It is better to avoid spools as performance is decreased because the data has to be written to disk as it is a tempdb table.\r\n\r\nOne technique is to insert the intermediary results into your own tempdb table and supporting index. This guarantees that the correct index is used as opposed to a spool which may well not use an index.");
        }

        /// <summary>
        /// The two grids swap visibility. Hidden, unlike Collapsed, keeps their layout space.
        /// </summary>
        public void ShowNoPlanWarning()
        {
            PlanUiContentGrid.Visibility = Visibility.Hidden;
            NoPlanWarningGrid.Visibility = Visibility.Visible;
        }

        public void HideNoPlanWarning()
        {
            PlanUiContentGrid.Visibility = Visibility.Visible;
            NoPlanWarningGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Stores the plan without parsing or showing it. A later LoadPlan() with no argument picks
        /// it up.
        /// </summary>
        public void SetQueryPlanText(string planText)
        {
            PlanXml = planText;
            _hasCurrentPlanBeenLoaded = false;
        }

        /// <summary>
        /// Contains no await, so the whole body runs synchronously on the caller's thread and the
        /// returned task is already complete. With a null argument it loads the stored PlanXml, and
        /// an empty plan shows the no-plan warning and stops.
        /// </summary>
        public async System.Threading.Tasks.Task LoadPlan(string xmlPlan = null)
        {
            if (xmlPlan == null)
            {
                xmlPlan = PlanXml;
                
            }
            else
            {
                Debug.WriteLine("xml plan null");
            }

            App.AddFeatureUse("EstPlanLoad");
            // Set before the empty check, so even an empty plan counts as loaded.
            _hasCurrentPlanBeenLoaded = true;
            // ClearPlan sets PlanXml to null, so the plan is written back to it on the next line.
            // Swapping these two steps would leave PlanXml empty after every load.
            ClearPlan();

            PlanXml = xmlPlan;
            // For a null or empty plan, the warning grid replaces the plan area and the busy
            // indicator is cleared before returning.
            if (string.IsNullOrEmpty(xmlPlan))
            {
                ShowNoPlanWarning();
                EstPlanBusyIndicator.IsBusy = false;
                return;
            }

            HideNoPlanWarning();

            Debug.WriteLine("EstPlan.LoadPlan @ " + DateTime.Now.ToLongTimeString() + " xmlplan length: " + xmlPlan.Length + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
            Debug.WriteLine("EstPlan.LoadPlan Setting BusyIndicator @ " + DateTime.Now.ToLongTimeString() + " xmlplan length: " + xmlPlan.Length + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
            // Plans over 4,000,000 characters are only noted in the debug output and then go
            // through the same path as any other plan.
            if (xmlPlan.Length > 4000000)
            {
                Debug.WriteLine("long plan");
            }
            EstPlanBusyIndicator.IsBusy = true;

            try
            {
                // ClearPlan has already emptied this list. It is also dropped here, so the old
                // statements are not referenced while the new plan is parsed.
                if (_sqlExecutionPlanStatements != null)
                {
                    _sqlExecutionPlanStatements.Clear();
                    _sqlExecutionPlanStatements = null;
                }

                // Never returns null. On a parse failure it returns whatever statements were built
                // before the failure, possibly none.
                _sqlExecutionPlanStatements = GetStatementsFromExePlanString(xmlPlan);

                _planHtml = "";
                Stopwatch sw = new Stopwatch();
                sw.Start();
                Debug.WriteLine("EstPlan.BgwLoadPlan_RunWorkerCompleted starting, Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");

                // The busy indicator goes off before binding. BindControls then selects the first
                // statement and fills its tabs.
                EstPlanBusyIndicator.IsBusy = false;
                BindControls();
                Debug.WriteLine("EstPlan.BgwLoadPlan_RunWorkerCompleted done in " + sw.ElapsedMilliseconds + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the view keeps whatever state ClearPlan left.
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Builds HTML from the current PlanXml through ExePlanHelper.BuildDeadlockXmlHtml, writes
        /// it to one fixed file and hands that file to Process.Start. Each call overwrites the same
        /// file, and write or launch errors go to App.EnqueueException together with the path.
        /// </summary>
        private void OpenCssTransformedPlanXml()
        {
            string filePath = App.LocalAppDataFolder + "/QueryPlan/current-plan-xml.html";
            try
            {
                System.IO.File.WriteAllText(filePath, ExePlanHelper.BuildDeadlockXmlHtml(PlanXml));
                Process.Start(filePath);
            }
            catch (Exception e)
            {
                App.EnqueueException(e, "launch " + filePath);
            }
        }

        /// <summary>
        /// Writes the text to a file in the QueryPlan folder and returns a file URI for a browser
        /// control. The URI is returned even when the write fails, so a caller may navigate to an
        /// older copy or to no file at all. The error itself is reported through
        /// App.EnqueueException.
        /// </summary>
        public static string WritePlanXml(string plan, string fileName)
        {
            string filePath = App.LocalAppDataFolder + "/QueryPlan/" + fileName;

            try
            {
                System.IO.File.WriteAllText(filePath, plan);
            }
            catch (Exception e)
            {
                App.EnqueueException(e, "WritePlanXml " + filePath);
            }

            return "file:///" + filePath;
        }




        /// <summary>
        /// Writes the plan under the given name and hands the file to Process.Start. The extension
        /// decides what opens it, which is why the buttons below pass both current-plan.xml and
        /// current-plan.sqlplan.
        /// </summary>
        public static void OpenPlanXml(string plan, string fileName)
        {
            string filePath = App.LocalAppDataFolder + "/QueryPlan/" + fileName;
            try
            {
                System.IO.File.WriteAllText(filePath, plan);
                Process.Start(filePath);
            }
            catch (Exception e)
            {
                App.EnqueueException(e, "launch " + filePath);
            }
        }

        /// <summary>
        /// Builds a standalone HTML page that renders the plan with the qp.js script, then opens
        /// it. The page loads lib/qp.js and css/qp.css relative to its own location, so those files
        /// must sit beside it in the QueryPlan folder.
        /// </summary>
        public static void OpenDiagramHtml(string plan, string fileName)
        {
            if (string.IsNullOrEmpty(plan) || string.IsNullOrEmpty(plan))
            {
                return;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            Debug.WriteLine("PopulateGraphicalPlan starting, Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");

            string filePath = App.LocalAppDataFolder + "/QueryPlan/" + fileName;
            // Normalizes separators, e.g. C:\x\QueryPlan/plan.html becomes
            // C:/x/QueryPlan/plan.html.
            filePath = filePath.Replace('\\', '/');

            string newhtml;
            if (plan != null && plan.Length > 0)
            {
                // The plan is inlined into a single-quoted JavaScript string, where an apostrophe
                // would end the literal and a newline would break it, so both are removed.
                // Apostrophes inside the plan, such as in statement text, are therefore absent
                // from the diagram.
                plan = plan.Replace("'", "");
                plan = plan.Replace("\n", "");

                // IE=Edge asks an Internet Explorer based host to use its newest document mode.
                // The <<ShowPlanXML>> token marks where the plan text goes.
                newhtml = "<html>\r\n                <head>\r\n                    <meta http-equiv='X-UA-Compatible' content='IE=Edge'/>\r\n                </head>      \r\n\r\n                <body>      \r\n                    <script src='lib/qp.js'></script>\r\n       \r\n                    <link rel = 'stylesheet' type='text/css' href='css/qp.css'/>\r\n          \r\n                    <div id='container'></div>\r\n           \r\n                    <script>\r\n                        var xml = '<<ShowPlanXML>>';\r\n                        QP.showPlan(document.getElementById('container'), xml);\r\n                    </script>\r\n\r\n                </body>\r\n            </html > ";

                // The plan lands inside var xml = '...', and QP.showPlan then draws it into the
                // container div.
                newhtml = newhtml.Replace("<<ShowPlanXML>>", plan);
            }
            else
            {
                newhtml = "<html><body>No Plan Found</body></html>";
            }

            // The same file name is overwritten on each call. Failures are reported and logged but
            // not rethrown.
            try
            {
                System.IO.File.WriteAllText(filePath, newhtml);
                Process.Start(filePath);
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex, "History graphical display");
                _logger.Error(ex);
            }

            Debug.WriteLine("PopulateGraphicalPlan done in " + sw.ElapsedMilliseconds + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
        }

        /// <summary>
        /// Binds the parsed statements and makes the first one expanded, active and selected, then
        /// calls UpdateExePlanOperator. Because ActiveItem is a statement at that point, the
        /// statement tabs are the ones filled. With an empty list the grid is left unbound.
        /// </summary>
        private void BindControls()
        {
            try
            {
                ExePlanGrid.ItemsSource = null;

                if (_sqlExecutionPlanStatements.Count > 0)
                {
                    ExePlanGrid.ItemsSource = _sqlExecutionPlanStatements;
                    // Rows[0] exists once ItemsSource holds at least one statement. Expanding it
                    // shows that statement's child band of operator rows.
                    if (ExePlanGrid.Rows[0] != null)
                    {
                        ExePlanGrid.Rows[0].IsExpanded = true;
                    }

                    if (_sqlExecutionPlanStatements.Count > 0)
                    {
                        ExePlanGrid.ActiveItem = _sqlExecutionPlanStatements[0];

                        if (ExePlanGrid.Rows[0] != null)
                        {
                            ExePlanGrid.Rows[0].IsSelected = true;
                        }

                        UpdateExePlanOperator();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any binding error goes to the debug output and the log, and is not rethrown.
                Debug.WriteLine(ex);
                _logger.Error(ex);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Resets the view to its empty state: statements, operator and statement fields, grid
        /// source, PlanXml and operator objects text. The operator XML browser is pointed at a
        /// placeholder page. Errors go only to the debug output.
        /// </summary>
        public void ClearPlan()
        {
            try
            {
                _sqlExecutionPlanStatements?.Clear();
                UnBindOpsProps();
                UnBindStatementProps();

                ExePlanGrid.ItemsSource = null;

                PlanXml = null;

                OperatorObjectsText.Text = string.Empty;

                WebControlOperatorXml.Source = null;
                WebControlOperatorXml.Source = new Uri(Helper.WriteHtmlFile("no-op", "<html>No op found</html>"));
            }
            catch (Exception ex) {
                Debug.WriteLine("ClearPlan() ERROR: " + ex);
            }
        }

        /// <summary>
        /// Blanks every operator field that the operator branch of UpdateExePlanOperator fills. If
        /// OpEstIoText is null it returns at once and touches nothing. The rebind and rewind panels
        /// are collapsed here and shown again only for operators with a rebind estimate.
        /// </summary>
        private void UnBindOpsProps()
        {
            if (OpEstIoText == null)
            {
                return;
            }

            OpEstIoText.Text = "";
            OpEstCpuText.Text = "";
            OpEstCostText.Text = "";
            OpEstRowsText.Text = "";
            OpEstRowSizeText.Text = "";
            OpEstDataText.Text = "";
            OpEstRewindsText.Text = "";
            OpEstRebindsText.Text = "";
            OpRebindsPanel.Visibility = Visibility.Collapsed;
            OpRewindsPanel.Visibility = Visibility.Collapsed;
            OpExeModeText.Text = "";
            OpNodeIdText.Text = "";
            OpParentNodeIdText.Text = "";
            OpParallelText.Text = "";
        }

        /// <summary>
        /// Blanks the statement row count and plan size. The statement text is not touched, because
        /// ShowQueryText replaces it each time a statement is shown.
        /// </summary>
        private void UnBindStatementProps()
        {
            StatementEstRowsText.Text = "";
            StatementPlanSizeText.Text = "";
            var doc = PlanStatementText.Document;
        }

        public void SelectExePlanOpByNodeId(int nodeId)
        {
            try
            {
                // Operators are child rows of their statement row, so the operator's cell is made
                // active, as a click on it would, and UpdateExePlanOperator reads its row.
                foreach (Row statementRow in ExePlanGrid.Rows)
                foreach (ChildBand band in statementRow.ChildBands)
                foreach (Row opRow in band.Rows)
                {
                    // The loop does not stop at a match. When several statements hold an operator
                    // with this NodeId, each one is expanded, and the last one found stays active.
                    // A child row whose data is not an operator makes the cast throw, which ends
                    // the search in the catch below.
                    if (nodeId == ((SqlExecutionPlanOperationDt)opRow.Data).NodeId)
                    {
                        statementRow.IsExpanded = true;
                        ExePlanGrid.ActiveCell = opRow.Cells[0];
                        UpdateExePlanOperator();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }

        /// <summary>
        /// Fills the details panel from what the grid has active. With no active item, it takes the
        /// active cell's row and, if that row holds a SqlExecutionPlanOperationDt, shows the
        /// operator tabs. With a SqlExecutionPlanStatement as the active item, it shows the
        /// statement tabs. Anything else leaves the panel as it was.
        /// </summary>
        private void UpdateExePlanOperator()
        {
            App.AddFeatureUse("ExePlanOperator");
            if (ExePlanGrid.ActiveItem == null)
            {
                if (ExePlanGrid.ActiveCell == null) { return; }

                var planOp = ExePlanGrid.ActiveCell.Row.Data;

                if (planOp != null && planOp is SqlExecutionPlanOperationDt)
                {
                    ExePlanStatementTabControl.Visibility = Visibility.Hidden;
                    ExePlanOperatorTabControl.Visibility = Visibility.Visible;
                    // The grid is disabled with a wait cursor while the operator fields are
                    // filled. It is re-enabled after the try block whether or not binding failed,
                    // ending with a hand cursor.
                    ExePlanGrid.IsEnabled = false;
                    ExePlanGrid.Cursor = Cursors.Wait;

                    try
                    {
                        UnBindOpsProps();

                        var grdObj = (SqlExecutionPlanOperationDt)planOp;

                        OpEstIoText.Text = grdObj.FormattedEstIo;
                        OpEstCpuText.Text = grdObj.FormattedEstCpu;
                        OpEstCostText.Text = grdObj.FormattedTotalEstCost;
                        OpEstRowsText.Text = grdObj.EstimatedRows.ToString("N0");
                        OpEstRowSizeText.Text = grdObj.FormattedAvgRowSize;
                        OpEstDataText.Text = grdObj.FormattedEstimatedDataThroughput;

                        // The parser sets EstimateRebinds only when the RelOp has that attribute,
                        // so these panels appear only for such operators. UnBindOpsProps collapsed
                        // them just before.
                        if (grdObj.EstimateRebinds != null)
                        {
                            OpRebindsPanel.Visibility = Visibility.Visible;
                            OpRewindsPanel.Visibility = Visibility.Visible;
                            OpEstRebindsText.Text = grdObj.FormattedRebinds;
                            OpEstRewindsText.Text = grdObj.FormattedRewinds;
                        }

                        OpExeModeText.Text = grdObj.EstimatedExecutionMode.ToString();
                        OpNodeIdText.Text = grdObj.NodeId.ToString();
                        OpParentNodeIdText.Text = grdObj.ParentNodeId.ToString();
                        OpParallelText.Text = grdObj.Parallel;
                        // The operator's own RelOp XML, with nested RelOps already removed by the
                        // parser, is written to op.xml and shown in the browser control. The same
                        // file is overwritten for each operator.
                        WebControlOperatorXml.Source = new Uri(EstPlanControl.WritePlanXml(grdObj.NodeXmlIncChildren.ToString(), "op.xml"));
                        OperatorObjectsText.Text = ExePlanHelper.GetPlanOperatorText(grdObj.NodeXmlIncChildren.ToString());

                        // The advice lookup tries the physical operator first and then the logical
                        // one, both upper-cased. E.g. PhysicalOp "Clustered Index Scan" finds
                        // CLUSTERED INDEX SCAN. A physical name not in the dictionary with
                        // LogicalOp "Inner Join" falls back to the INNER JOIN text. With neither,
                        // the advice is blank.
                        AdvisorOperatorName.Text = "Operator: " + grdObj.PhysicalOperator;
                        if(operatorAdviceDic.ContainsKey(grdObj.PhysicalOperator.ToUpper()))
                        {
                            var text = operatorAdviceDic[grdObj.PhysicalOperator.ToUpper()];
                            OperatorTuningAdviceText.Text = text;
                        }
                        else if (operatorAdviceDic.ContainsKey(grdObj.LogicalOperator.ToUpper()))
                        {
                            var text = operatorAdviceDic[grdObj.LogicalOperator.ToUpper()];
                            OperatorTuningAdviceText.Text = text;
                        }
                        else
                        {
                            OperatorTuningAdviceText.Text = "";
                        }
                    }
                    catch (Exception exGrd)
                    {
                        // Errors while binding go only to the debug output. Fields set before the
                        // failure keep their values.
                        Debug.WriteLine(exGrd);
                    }

                    ExePlanGrid.IsEnabled = true;
                    ExePlanGrid.Cursor = Cursors.Hand;
                }
            }
            else
            {
                if (!(ExePlanGrid.ActiveItem is SqlExecutionPlanStatement))
                {
                    return;
                }

                // In the statement branch, the statement tabs replace the operator tabs, and each
                // tab header carries its item count, e.g. "Warnings (2)" for two warning entries.
                var grdItem = (SqlExecutionPlanStatement)ExePlanGrid.ActiveItem;
                ExePlanStatementTabControl.Visibility = Visibility.Visible;
                ExePlanOperatorTabControl.Visibility = Visibility.Hidden;
                UnBindStatementProps();

                StatementEstRowsText.Text = grdItem.EstRows.ToString("N0");
                StatementPlanSizeText.Text = grdItem.FormattedPlanSize;
                // Shown through ShowQueryText, which formats the text when the auto-format box is
                // checked.
                ShowQueryText(grdItem.SqlText, false);

                StatementParametersList.ItemsSource = grdItem.CompileTimeParameters;
                TabStatementParameters.Header = "Parameters (" + grdItem.CompileTimeParameters.Count + ")";

                DegreeOfParallelismText.Text = grdItem.DegreeOfParallelism.ToString();
                NonParallelPlanReasonText.Text = grdItem.NonParallelPlanReason;
                // CompileTime and CompileMemory get fixed suffixes, e.g. 12 becomes "12Ms" and 208
                // becomes "208Kb".
                CompileTimeText.Text = grdItem.CompileTime + "Ms";
                CompileMemoryText.Text = grdItem.CompileMemory + "Kb";
                EarlyAbortReasonText.Text = grdItem.StatementOptmEarlyAbortReason;

                WarningsList.ItemsSource = grdItem.Warnings;
                TabWarnings.Header = "Warnings (" + grdItem.Warnings.Count + ")";

                StatisticsGrid.ItemsSource = grdItem.StatsUsage;
                TabStatistics.Header = "Statistics (" + grdItem.StatsUsage.Count + ")";

                // The source is cleared and the T-SQL box emptied first, so a statement with no
                // missing indexes shows an empty grid and no script.
                MissingIndexGrid.ItemsSource = null;
                MissingIndexGrid.ItemsSource = grdItem.MissingIndexes;
                CreateMissingIndexText.Text = "";
                if (grdItem.MissingIndexes.Count > 0)
                {
                    // The first missing index is made active and its GetTsql text is shown
                    // straight away.
                    MissingIndexGrid.ActiveItem = grdItem.MissingIndexes[0];
                    SelectMissingIndexInGrid();
                }

                TabIndexes.Header = "Missing Indexes (" + grdItem.MissingIndexes.Count + ")";
            }
        }

        /// <summary>
        /// Shows the T-SQL of the active missing index, and does nothing when none is active. It is
        /// also called by the mouse-down handler on that grid.
        /// </summary>
        private void SelectMissingIndexInGrid()
        {
            if (MissingIndexGrid.ActiveItem != null)
            {
                var actItem = (MissingIndex)MissingIndexGrid.ActiveItem;

                CreateMissingIndexText.Text = actItem.GetTsql();
            }
        }

        /// <summary>
        /// Clicks and key presses in the grid set the clipboard mode to selected cells and refresh
        /// the details for the new active row or cell.
        /// </summary>
        private void ExePlanGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateExePlanOperator();
        }

        private void ExePlanGrid_KeyUp(object sender, KeyEventArgs e)
        {
            App.GridCopyType = GridClipboardCopyType.SelectedCells;
            UpdateExePlanOperator();
        }

        /// <summary>
        /// Flips IsExpanded on the top-level row at the clicked row's Index. Nothing happens while
        /// the grid has no active item.
        /// </summary>
        private void ExePlanGrid_CellDoubleClicked(object sender, CellClickedEventArgs e)
        {
            if (ExePlanGrid.ActiveItem != null)
            {
                if (ExePlanGrid.Rows[e.Cell.Row.Index].IsExpanded)
                {
                    ExePlanGrid.Rows[e.Cell.Row.Index].IsExpanded = false;
                }
                else
                {
                    ExePlanGrid.Rows[e.Cell.Row.Index].IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Copy and select-all share App.GridCopyType: select-all stores the mode it returns, and
        /// the copy handlers then use it.
        /// </summary>
        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // CSV and Excel export pass the same base name and differ only in the extension.
            UIHelper.CopyGridToCsvFile(sender, "Activity", "csv");
        }

        private void DataGrid_Excel_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToCsvFile(sender, "Activity", "xlsx");
        }

        private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
        {
            Helper.ViewExportFileFolder();
        }

        private void LaunchGraphicalInManagementStudio_Click(object sender, RoutedEventArgs e)
        {
            // The wait cursor shows during the synchronous launch and is reset to the arrow
            // afterwards.
            this.Cursor = Cursors.Wait;
            Helper.LaunchExternalPlanFile(PlanXml, "EstimatedExePlan");
            this.Cursor = Cursors.Arrow;
        }
        private void PopoutButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the popout with the shared static plan, then sets the plan tab controls of the
            // two query views, where they exist, back to their first tab.
            App.Mw.ShowEstPlanPopoutWindow(EstPlanControl.PlanXml);
            if(App.Mw.SqlDbQueries1 != null)
            {
                App.Mw.SqlDbQueries1.ExePlanTabControl.SelectedIndex = 0;
            }
            if (App.Mw.SqlQueries1 != null)
            {
                App.Mw.SqlQueries1.ExePlanTabControl.SelectedIndex = 0;
            }
        }

        private void EstExePlanTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void WebControlOperatorXml_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Script errors in the operator XML page are suppressed on every navigation.
            Helper.HideScriptErrors(WebControlOperatorXml, true);
        }

        private void WebControlExePlan_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
        }

        private void WebControlDiagram_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
        }

        private void OpenDiagramButton_Click(object sender, RoutedEventArgs e)
        {
            OpenDiagramHtml(PlanXml, "current-plan-diagram.html");
        }

        private void OpenXmlButton_Click(object sender, RoutedEventArgs e)
        {
            OpenPlanXml(PlanXml, "current-plan.xml");
        }

        private void OpenXmlPlanFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenPlanXml(PlanXml, "current-plan.sqlplan");
        }

        private void MissingIndexGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SelectMissingIndexInGrid();
        }

        private void ExePlanStatementTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so selectors nested inside the tabs
            // raise it here too. Only events whose source is a TabControl are counted, and each
            // selected tab is recorded as a feature use.
            if (!(e.Source is TabControl))
            {
                return;
            }

            if (TabStatementSql.IsSelected)
            {
                App.AddFeatureUse("ExePlanSqlTab");
            }
            if (TabStatementProperties.IsSelected)
            {
                App.AddFeatureUse("ExePlanStmPropsTab");
            }
            if (TabStatementParameters.IsSelected)
            {
                App.AddFeatureUse("ExePlanParamsTab");
            }
            if (TabStatistics.IsSelected)
            {
                App.AddFeatureUse("ExePlanStatsTab");
            }
            if (TabWarnings.IsSelected)
            {
                App.AddFeatureUse("ExePlanWrnTab");
            }
            if (TabIndexes.IsSelected)
            {
                App.AddFeatureUse("ExePlanMisIndxTab");
            }

        }

        private void ExePlanOperatorTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same source check as for the statement tabs, then records which operator tab was
            // opened.
            if (!(e.Source is TabControl))
            {
                return;
            }

            if (TabOperatorObjects.IsSelected)
            {
                App.AddFeatureUse("ExePlanOpObjsTab");
            }
            if (TabOperatorXml.IsSelected)
            {
                App.AddFeatureUse("ExePlanOpXmlTab");
            }
            if (TabOperatorAdvisor.IsSelected)
            {
                App.AddFeatureUse("ExePlanAdvsrTab");
            }
        }

        private void LineNumbers_Click(object sender, EventArgs e)
        {
            // Toggles the line-number margin of the statement text editor.
            if (PlanStatementText.IsLineNumberMarginVisible)
            {
                PlanStatementText.IsLineNumberMarginVisible = false;
            }
            else
            {
                PlanStatementText.IsLineNumberMarginVisible = true;
            }
        }

        private void Format_Click(object sender, EventArgs e)
        {
            // Formats the text currently shown. ShowQueryText then stores the formatted text as
            // _unformattedTsqlText too, so unchecking auto-format afterwards keeps the formatted
            // layout.
            var sql = Helper.FormatQuery(_currentTsqlText);

            ShowQueryText(sql, false);
        }

        private void ShowQueryText(string sql, bool formatOverride = false)
        {
            // Keeps the text as given, then formats it when auto-format is checked or
            // formatOverride is true. GetValueOrDefault treats an indeterminate check box as
            // unchecked.
            _unformattedTsqlText = sql;
            _currentTsqlText = sql;
            if (AutoFormatSqlCheck.IsChecked.GetValueOrDefault() | formatOverride)
            {
                _currentTsqlText = Helper.FormatQuery(sql);
            }

            Helper.ShowQueryText(PlanStatementText, _currentTsqlText);
        }

        private void AutoFormatSqlCheck_Checked(object sender, RoutedEventArgs e)
        {
            // Checking reformats from the saved unformatted text, and unchecking shows that text
            // as it was given.
            ShowQueryText(_unformattedTsqlText, true);
        }

        private void AutoFormatSqlCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            ShowQueryText(_unformattedTsqlText, false);
        }

        /// <summary>
        /// Parses showplan XML into statements. Null or empty input gives an empty list. Only
        /// statements with at least one operator are returned, each with CostRelToBatch set to its
        /// share of the summed TotalCost. On an exception the list built so far is returned and the
        /// error logged, so callers always get a list.
        /// </summary>
        public static List<SqlExecutionPlanStatement> GetStatementsFromExePlanString(string exePlan)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            Debug.WriteLine("Starting GetStatementsFromExePlanString(), Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
            var sqlListSorted = new List<SqlExecutionPlanStatement>();

            if (string.IsNullOrEmpty(exePlan))
            {
                return new List<SqlExecutionPlanStatement>();
            }

            try
            {
                // Puts each tag on its own line so the root element's lines can be filtered out.
                // In XML an unescaped "<" cannot appear inside text or attribute values, so "><"
                // occurs only between tags.
                exePlan = exePlan.Replace("><", ">" + Environment.NewLine + "<");

                double batchTotalCost = 0;

                var ExePlans = exePlan.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                // Lines naming ShowPlanXML are dropped, which removes the root element's opening
                // and closing tags along with any namespace declaration on them. Names below are
                // compared as plain strings such as "StmtSimple", which match only elements
                // without a namespace. XDocument.Parse still needs the remaining lines to form one
                // root element.
                ExePlans = ExePlans.Where(val => !val.Contains("ShowPlanXML")).ToArray();
                exePlan = "";
                // Lines are joined again with "\n" in a builder reserved for ten million
                // characters.
                var sb = new StringBuilder(10000000);
                foreach (string line in ExePlans)
                {
                    sb.Append(line + "\n");
                }
                exePlan = sb.ToString();
                sb = null;

                XDocument doc = XDocument.Parse(exePlan);

                // Every StmtSimple anywhere in the batch becomes a statement. The query is lazy
                // and still references the document, so it is walked in the foreach below even
                // after doc is set to null.
                IEnumerable<XElement> statementsEx =
                       from el in doc.Descendants()
                       where el.Name.ToString() == "StmtSimple"
                       select el;

                doc = null;

                int stmId = 0;

                foreach (XElement statementEx in statementsEx)
                {
                    stmId++;

                    SqlExecutionPlanStatement sqlListEntry = new SqlExecutionPlanStatement();
                    sqlListEntry.SqlText = Helper.TryGetAttributeValue(statementEx, "StatementText", "").Replace("&#xD;&#xA;", "").Replace("\n","").Trim();

                    sqlListEntry.StatementOptmEarlyAbortReason = Helper.TryGetAttributeValue(statementEx, "StatementOptmEarlyAbortReason", "N/A");

                    double doubleAttribute = 0;
                    int intAttribute = 0;
                    string stringAttribute = "";
                    // Each numeric attribute goes through TryParse, using the current culture. A
                    // value that does not parse leaves the property at its existing value instead
                    // of throwing.
                    if (double.TryParse(Helper.TryGetAttributeValue(statementEx, "StatementEstRows", "0"), out doubleAttribute))
                    {
                        sqlListEntry.EstRows = doubleAttribute;
                    }

                    // Plan-level attributes and children come from the first QueryPlan under the
                    // statement. A statement without one keeps only its text, abort reason and row
                    // estimate.
                    var queryPlanEx = statementEx.Descendants().FirstOrDefault(x => x.Name == "QueryPlan");
                    if (queryPlanEx != null)
                    {
                        if (double.TryParse(Helper.TryGetAttributeValue(queryPlanEx, "CachedPlanSize", "0"), out doubleAttribute))
                        {
                            sqlListEntry.PlanSize = doubleAttribute;
                        }

                        if (double.TryParse(Helper.TryGetAttributeValue(queryPlanEx, "CompileTime", "0"), out doubleAttribute))
                        {
                            sqlListEntry.CompileTime = doubleAttribute;
                        }
                        if (double.TryParse(Helper.TryGetAttributeValue(queryPlanEx, "CompileCPU", "0"), out doubleAttribute))
                        {
                            sqlListEntry.CompileCPU = doubleAttribute;
                        }
                        if (double.TryParse(Helper.TryGetAttributeValue(queryPlanEx, "CompileMemory", "0"), out doubleAttribute))
                        {
                            sqlListEntry.CompileMemory = doubleAttribute;
                        }

                        sqlListEntry.OptimizerStatsUsage = Helper.TryGetAttributeValue(queryPlanEx, "OptimizerStatsUsage", "No Stats");

                        if (int.TryParse(Helper.TryGetAttributeValue(queryPlanEx, "DegreeOfParallelism", "0"), out intAttribute))
                        {
                            sqlListEntry.DegreeOfParallelism = intAttribute;
                        }

                        sqlListEntry.NonParallelPlanReason = Helper.TryGetAttributeValue(queryPlanEx, "NonParallelPlanReason", "N/A");

                        string parameters = "No Params";

                        // Each ColumnReference under ParameterList is stored as its full XML text,
                        // one entry per parameter.
                        var parameterListEx = queryPlanEx.Element("ParameterList");
                        if (parameterListEx != null)
                        {
                            var paramsElementsEx =
                          from el in parameterListEx.Descendants()
                          where el.Name == "ColumnReference"
                          select el;

                            if (paramsElementsEx != null)
                            {
                                parameters = "";

                                foreach (XElement paramEx in paramsElementsEx)
                                {
                                    sqlListEntry.CompileTimeParameters.Add(paramEx.ToString());
                                }
                            }
                        }

                        // Every descendant of Warnings, at any depth, is added as XML text, so a
                        // nested warning element appears on its own and again inside its parent's
                        // text.
                        var warningsEx = queryPlanEx.Element("Warnings");
                        if (warningsEx != null)
                        {

                            var allwarningsElementsEx =
                          from el in warningsEx.Descendants()
                          select el;

                            if (allwarningsElementsEx != null)
                            {
                                foreach (XElement wariningEx in allwarningsElementsEx)
                                {
                                    sqlListEntry.Warnings.Add(wariningEx.ToString());
                                }
                            }
                        }

                        var missingIndexesEx = queryPlanEx.Element("MissingIndexes");
                        if (missingIndexesEx != null)
                        {
                            // Element returns only the first MissingIndexGroup, so its Impact is
                            // given to every MissingIndex in that group and later groups are not
                            // read.
                            var missingIndexGroupEx = missingIndexesEx.Element("MissingIndexGroup");

                            if (missingIndexGroupEx != null)
                            {
                                string impact = Helper.TryGetAttributeValue(missingIndexGroupEx, "Impact", "?");
                                var missingIndexElementsEx =
                               from el in missingIndexGroupEx.Descendants()
                               where el.Name == "MissingIndex"
                               select el;

                                if (missingIndexElementsEx != null)
                                {
                                    foreach (XElement missingIndexEx in missingIndexElementsEx)
                                    {
                                        MissingIndex missingIndex = new MissingIndex();
                                        // The index is added to the list before its fields are
                                        // filled. It is the same object, so the later assignments
                                        // still show up in the list.
                                        sqlListEntry.MissingIndexes.Add(missingIndex);

                                        missingIndex.Impact = impact;
                                        missingIndex.Database = Helper.TryGetAttributeValue(missingIndexEx, "Database", "");
                                        missingIndex.Schema = Helper.TryGetAttributeValue(missingIndexEx, "Schema", "");
                                        missingIndex.Table = Helper.TryGetAttributeValue(missingIndexEx, "Table", "");

                                        // EqualityColumns
                                        var equalityColumnGroupEx = missingIndexEx.Descendants("ColumnGroup").FirstOrDefault(el => (string)el.Attribute("Usage") == "EQUALITY");

                                        // Only the first ColumnGroup of each usage (EQUALITY,
                                        // INEQUALITY, INCLUDE) is read. Each of its descendants
                                        // contributes its Name attribute, e.g. two Column children
                                        // give two names.
                                        if (equalityColumnGroupEx != null)
                                        {
                                            var equalityColumnsEx =
                                              from el in equalityColumnGroupEx.Descendants()
                                              select el;

                                            if (equalityColumnsEx != null)
                                            {
                                                foreach (XElement equCol in equalityColumnsEx)
                                                {
                                                    missingIndex.EqualityColumns.Add(Helper.TryGetAttributeValue(equCol, "Name", ""));
                                                }
                                            }
                                        }

                                        // InequalityColumns
                                        var inequalityColumnGroupEx = missingIndexEx.Descendants("ColumnGroup").FirstOrDefault(el => (string)el.Attribute("Usage") == "INEQUALITY");

                                        if (inequalityColumnGroupEx != null)
                                        {
                                            var inequalityColumnsEx =
                                              from el in inequalityColumnGroupEx.Descendants()
                                              select el;

                                            if (inequalityColumnsEx != null)
                                            {
                                                foreach (XElement ineqCol in inequalityColumnsEx)
                                                {
                                                    missingIndex.InequalityColumns.Add(Helper.TryGetAttributeValue(ineqCol, "Name", ""));
                                                }
                                            }
                                        }
                                        // IncludeColumns
                                        var includesColumnGroupEx = missingIndexEx.Descendants("ColumnGroup").FirstOrDefault(el => (string)el.Attribute("Usage") == "INCLUDE");

                                        if (includesColumnGroupEx != null)
                                        {
                                            var includeColumnsEx =
                                              from el in includesColumnGroupEx.Descendants()
                                              select el;

                                            if (includeColumnsEx != null)
                                            {
                                                foreach (XElement incCol in includeColumnsEx)
                                                {
                                                    missingIndex.IncludeColumns.Add(Helper.TryGetAttributeValue(incCol, "Name", ""));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        var optimizerStatsUsageEx = queryPlanEx.Element("OptimizerStatsUsage");
                        if (optimizerStatsUsageEx != null)
                        {
                            var statsUsagesEx =
                          from el in optimizerStatsUsageEx.Descendants()
                          select el;

                            if (statsUsagesEx != null)
                            {
                                // Each stats entry is parsed on its own. float.Parse and
                                // long.Parse throw on a missing or non-numeric SamplingPercent or
                                // ModificationCount, and the outer catch then logs the error and
                                // skips only that entry.
                                foreach (XElement statsUsEx in statsUsagesEx)
                                {
                                    try
                                    {
                                        StatisticsInfo info = new StatisticsInfo();
                                        info.Database = Helper.TryGetAttributeValue(statsUsEx, "Database", "");
                                        info.Schema = Helper.TryGetAttributeValue(statsUsEx, "Schema", "");
                                        info.Table = Helper.TryGetAttributeValue(statsUsEx, "Table", "");
                                        info.Statistics = Helper.TryGetAttributeValue(statsUsEx, "Statistics", "");
                                        info.SamplingPercent = float.Parse(Helper.TryGetAttributeValue(statsUsEx, "SamplingPercent", ""));
                                        info.ModificationCount = long.Parse(Helper.TryGetAttributeValue(statsUsEx, "ModificationCount", ""));
                                        try
                                        {
                                            info.LastUpdate = Helper.TryGetAttributeValue(statsUsEx, "LastUpdate", "");
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.Error(ex);
                                        }
                                        sqlListEntry.StatsUsage.Add(info);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Error(ex);
                                    }
                                }
                            }
                        }
                    }

                    // Operators are all RelOp descendants of the statement at any depth, in
                    // document order, so a parent operator comes before its children.
                    var relOpsEx =
                          from el in statementEx.Descendants()
                          where el.Name.ToString() == "RelOp"
                          select el;

                    foreach (XElement relOpEx in relOpsEx)
                    {
                        SqlExecutionPlanOperationDt sqlOperation = new SqlExecutionPlanOperationDt();

                        // A copy is trimmed so the parsed tree stays intact. The attributes below
                        // are still read from relOpEx.
                        XElement relOpClone = new XElement(relOpEx);

                        var relElementsEx =
                            from el in relOpClone.Descendants()
                            where el.Name.ToString() == "RelOp"
                            select el;

                        // remove child nodes
                        if (relElementsEx.Any())
                        {
                            // Matches are copied to a list before removal, since removing elements
                            // while the lazy Descendants query is being enumerated would change
                            // the tree under it. Removing a RelOp also takes its own nested RelOps
                            // with it.
                            List<XElement> elementsToRemove = new List<XElement>();
                            foreach (XElement relOp in relElementsEx)
                            {
                                elementsToRemove.Add(relOp);
                            }

                            foreach (XElement remEl in elementsToRemove)
                            {
                                remEl.Remove();
                            }
                        }

                        // The trimmed clone, holding this operator's XML without nested RelOp
                        // elements, is what the operator XML tab later shows.
                        sqlOperation.NodeXmlIncChildren = relOpClone;

                        sqlOperation.PhysicalOperator = Helper.TryGetAttributeValue(relOpEx, "PhysicalOp", "");
                        sqlOperation.LogicalOperator = Helper.TryGetAttributeValue(relOpEx, "LogicalOp", "");
                        sqlOperation.EstimatedExecutionMode = Helper.TryGetAttributeValue(relOpEx, "EstimatedExecutionMode", "");

                        if (double.TryParse(Helper.TryGetAttributeValue(relOpEx, "EstimateIO", "0"), out doubleAttribute))
                        {
                            sqlOperation.EstimatedIO = doubleAttribute;
                        }

                        if (double.TryParse(Helper.TryGetAttributeValue(relOpEx, "EstimateRows", "0"), out doubleAttribute))
                        {
                            sqlOperation.EstimatedRows = doubleAttribute;
                        }

                        // Rebinds and rewinds are read only when EstimateRebinds is present;
                        // otherwise EstimateRebinds stays unset, which UpdateExePlanOperator uses
                        // to hide those panels.
                        if (relOpEx.Attribute("EstimateRebinds") != null)
                        {
                            if (double.TryParse(Helper.TryGetAttributeValue(relOpEx, "EstimateRebinds", "0"), out doubleAttribute))
                            {
                                sqlOperation.EstimateRebinds = doubleAttribute;
                            }

                            if (double.TryParse(Helper.TryGetAttributeValue(relOpEx, "EstimateRewinds", "0"), out doubleAttribute))
                            {
                                sqlOperation.EstimateRewinds = doubleAttribute;
                            }
                        }

                        if (int.TryParse(Helper.TryGetAttributeValue(relOpEx, "AvgRowSize", "0"), out intAttribute))
                        {
                            sqlOperation.AvgRowSize = intAttribute;
                        }
                        if (int.TryParse(Helper.TryGetAttributeValue(relOpEx, "NodeId", "0"), out intAttribute))
                        {
                            sqlOperation.NodeId = intAttribute;
                        }

                        sqlOperation.Parallel = Helper.TryGetAttributeValue(relOpEx, "Parallel", "");

                        if (int.TryParse(Helper.TryGetAttributeValue(relOpEx, "ParentNodeId", "0"), out intAttribute))
                        {
                            sqlOperation.ParentNodeId = intAttribute;
                        }

                        if (double.TryParse(Helper.TryGetAttributeValue(relOpEx, "EstimatedTotalSubtreeCost", "0"), out doubleAttribute))
                        {
                            sqlOperation.EstimatedTotalSubtreeCost = doubleAttribute;
                        }

                        if (double.TryParse(Helper.TryGetAttributeValue(relOpEx, "EstimateCPU", "0"), out doubleAttribute))
                        {
                            sqlOperation.EstimatedCPU = doubleAttribute;
                        }

                        // Operator cost is I/O plus CPU, e.g. EstimateIO 0.003125 and EstimateCPU
                        // 0.0001581 give 0.0032831.
                        sqlOperation.EstimatedOperatorCost = sqlOperation.EstimatedIO + sqlOperation.EstimatedCPU;

                        sqlListEntry.Operations.Add(sqlOperation);
                    }

                    // CalcCosts runs once all operators are in, before TotalCost and OperatorCount
                    // are read below.
                    sqlListEntry.CalcCosts();

                    // Statements without operators are left out of both the list and the batch
                    // total.
                    if (sqlListEntry.OperatorCount > 0)
                    {
                        batchTotalCost += sqlListEntry.TotalCost;
                        sqlListSorted.Add(sqlListEntry);
                    }
                }

                statementsEx = null;
                foreach (SqlExecutionPlanStatement sql in sqlListSorted)
                {
                    // Gives each statement's share of the batch: with totals 0.3 and 0.1,
                    // batchTotalCost is 0.4 and the shares are 0.75 and 0.25.
                    sql.CostRelToBatch = sql.TotalCost / batchTotalCost;
                }

                Debug.WriteLine("done GetStatementsFromExePlanString in " + sw.ElapsedMilliseconds + " , Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
            }
            catch (Exception ex)
            {
                // If the failure comes before the share loop, the returned statements have no
                // CostRelToBatch assigned here.
                Debug.WriteLine(ex);
                _logger.Error(ex);
            }

            return sqlListSorted;
        }
    }
}
