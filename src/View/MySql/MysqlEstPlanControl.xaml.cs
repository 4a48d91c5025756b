/*
 * Shows an estimated MySQL query plan in a WPF user control and offers several ways to open plan
 * text outside the application. LoadPlan clears the control, then either shows the no-plan warning
 * or fills the JSON box, the tree box and the operator grid from a MySqlSession. A
 * BackgroundWorker can carry a session through to LoadPlan, which then runs on the UI thread when
 * the worker completes. Static helpers write plan text under the application's QueryPlan folder
 * and launch it with the shell, and OpenDiagramHtml wraps plan text in an HTML page rendered by a
 * browser-side plan viewer. GetStatementsFromExePlanString parses showplan XML into per-statement
 * objects carrying operators, missing indexes, warnings, statistics and a cost share of the batch.
 */
using Infragistics.Controls.Grids;
using Infragistics.Documents.Excel;
using priteZaCommon;
using priteZaCommon.Model;
using priteZaCommon.Model.MySql;
using quateRo.Model.Sql;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Infragistics.Controls.Interactions;
using Infragistics.Controls.Menus;
using quateRo.Model;
using NLog;

#pragma warning disable 649

namespace quateRo.View.MySql
{
    public partial class MySqlEstPlanControl
    {
        /// <summary>
        /// Shared by every instance; errors caught during plan loading and XML parsing are written
        /// here rather than rethrown.
        /// </summary>
        private static Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Maps upper-case operator names to advice text and is filled once in the constructor.
        /// Dictionary.Add throws on a repeated key, so each key added there must be unique, and
        /// lookups use the default case-sensitive comparer.
        /// </summary>
        private Dictionary<string, string> operatorAdviceDic = new Dictionary<string, string>();
        protected bool IsLoadingPlan = false;
        /// <summary>
        /// Static, so every instance and the static helpers see the same plan text; the XML buttons
        /// and the popout window all read it at click time.
        /// </summary>
        public static string PlanXml;
        /// <summary>
        /// Static plan text that the diagram button passes to OpenDiagramHtml; whatever was last
        /// stored here is what the diagram shows.
        /// </summary>
        public static string PlanExplainStr;
        private string _planHtml;

        /// <summary>
        /// Query text that the Format button hands to Helper.FormatQuery; ShowQueryText assigns it
        /// together with _unformattedTsqlText.
        /// </summary>
        private string _currentTsqlText;

        private string
            _unformattedTsqlText;

        /// <summary>
        /// Static, so it is shared by all instances; LoadPlan sets it to true at the start of every
        /// load, even when the session then turns out to have no plan.
        /// </summary>
        private static bool _hasCurrentPlanBeenLoaded;
        private List<SqlExecutionPlanStatement> _sqlExecutionPlanStatements;
        public bool IsPoppedOut = false;
        /// <summary>
        /// Its DoWork only passes the argument through as the result. The real work happens in
        /// RunWorkerCompleted, which BackgroundWorker raises on the synchronization context of the
        /// thread that started it.
        /// </summary>
        private BackgroundWorker BgwLoadPlan;

#pragma warning restore 169
        
        /// <summary>
        /// Wires the worker events first, then builds the XAML tree, and only then calls
        /// HideNoPlanWarning. The named grids that HideNoPlanWarning touches are assigned during
        /// InitializeComponent and would be null before it.
        /// </summary>
        public MySqlEstPlanControl()
        {
            BgwLoadPlan = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            BgwLoadPlan.DoWork += BgwLoadPlan_DoWork;
            BgwLoadPlan.RunWorkerCompleted += BgwLoadPlan_RunWorkerCompleted;

            InitializeComponent();
            HideNoPlanWarning();

            // Keys are operator names in upper case, exactly as written, e.g. "CLUSTERED INDEX
            // SCAN". The advice text uses \r\n pairs so it breaks into paragraphs in a multi-line
            // text display.
            operatorAdviceDic.Add("INDEX SEEK", "Index seeks very rarely need any attention, they are extremely efficient.");
            operatorAdviceDic.Add("INDEX SCAN", "Non Clustered index has SOME rows read - it stops reading when the WHERE clause predicate(s) are satisfied.\r\n\r\nScans are ok when a very small amount of data is being queried. In most cases they present a performance hit that may be improved upon.\r\n\r\nEnsuring a column is unique where you can is a way to make a scan become a more efficient seek operation.");
            operatorAdviceDic.Add("CLUSTERED INDEX SEEK", "Clustered index seek stops reading as soon as the WHERE clause predicate(s) are satisfied. This is extremely efficient. \r\n               \r\n                Performance may be gained by defragmenting the index if required.");
            operatorAdviceDic.Add("CLUSTERED INDEX SCAN", "Clustered index scan reads ALL rows in the table and can be improved by using a seek instead. \r\nThis can be acheived by using a unique index either by creating or modifying an index or changing the where clause.");
            operatorAdviceDic.Add("TABLE SCAN", "The table does not have a clustered index, it probably should unless it is tiny.\r\n\r\nWhen creating it you can include the column that this operator is looking for, to convert the scan to a better seek.");
            operatorAdviceDic.Add("RID LOOKUP", "A lookup is a peformance hurting operation required when the column required is not part of the index used so either the clustered index or heap is read for the value.\r\n\r\nSpecifically a RID lookup means the heap is being read so the table being queried does not have a clustered index and probably should.\r\n                \r\nThe lookup can be removed by either adding the required column to the index being used as an INCLUDED column or use another index. Required columns can be identified in the 'Output List' of the operator.\r\n\r\nIf there is a very small amount of data being retreived then this may not become a performance issue.");
            operatorAdviceDic.Add("KEY LOOKUP", "A lookup is a peformance hurting operation required when the column required is not part of the index used so either the clustered index or heap is read for the value.\r\n\r\nSpecifically a KEY lookup means the clustered index is being read so at least the table being queried has a clustered index, which is good.\r\n                \r\nThe lookup can be removed by either adding the required column to the index being used as an INCLUDED column or use another index. Required columns can be identified in the 'Output List' of the operator.\r\n\r\nIf there is a very small amount of data being retreived then this may not become a performance issue.");
            operatorAdviceDic.Add("INNER JOIN", "No Recommendations.");
            operatorAdviceDic.Add("MERGE JOIN",
                "The most effective of all join operators. Used to join data streams that are sorted by the join key.\r\n\r\n");
            operatorAdviceDic.Add("NESTED LOOPS",
                "Works well for relatively small data sets.");
            operatorAdviceDic.Add("HASH MATCH",
                "The Hash Match operator is typically favored when the optimizer has to combine two large and unsorted inputs.\r\n\r\n");
            operatorAdviceDic.Add("ADAPTIVE JOIN",
                "Used when the optimizer finds viable plans for both Nested Loops and Hash Match and wants to postpone the final choice until run time.\r\n\r\nNo Recommendations.");
            operatorAdviceDic.Add("FILTER",
                "Filters can sometimes be removed by creating an index that includes a column that the where clause is filtering by as opposed to returning rows from an index and then using a filter operator.");
            operatorAdviceDic.Add("SORT",
                "Potentially costsly especially if it runs out of memory and spills to tempdb. The best fix is to not use a sort if not really needed. Client applications can order data after it has been retrieved.\r\n\r\nRetreiving by index ordering or reverse orderings costs nothing, so can an index be created/modified to fulfill the ordering need? A small caveat is that forward ordering from an index can use parallelism but reverse ordered retreival can not.\r\n\r\nScaling is linear with retreiving from an index but an actual sort operator on the other hand is extra-linear (a bad thing) meaning extremely large result sets will be slower and slower to sort.\r\n\r\nIf your query does the same sort more than once you could put it in an indexed temp table so the sort only happens once.");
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
        /// Hides the plan content and shows the warning grid; Hidden rather than Collapsed keeps
        /// the layout space of both grids reserved.
        /// </summary>
        public void ShowNoPlanWarning()
        {
            PlanUiContentGrid.Visibility = Visibility.Hidden;
            NoPlanWarningGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Inverse of ShowNoPlanWarning; the constructor calls it so the control starts with the
        /// plan content visible.
        /// </summary>
        public void HideNoPlanWarning()
        {
            PlanUiContentGrid.Visibility = Visibility.Visible;
            NoPlanWarningGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Marked async but contains no await, so it runs to completion synchronously on the
        /// calling thread and returns an already finished task. Call it on the UI thread, because
        /// it sets control properties directly.
        /// </summary>
        public async Task LoadPlan(MySqlSession mySqlSession)
        {
            App.AddFeatureUse("MySqlEstPlanLoad");
            try{
                // Set before anything can fail, so it reads true even when the load then throws or
                // finds no plan.
                _hasCurrentPlanBeenLoaded = true;

                // Clearing first means a session without a plan never leaves the previous
                // session's JSON, tree or grid rows on screen.
                ClearPlan();

                // Only QueryPlanTree decides whether a plan exists; a session with JSON but an
                // empty tree still shows the warning and nothing else.
                if (string.IsNullOrEmpty(mySqlSession.QueryPlanTree))
                {
                    ShowNoPlanWarning();
                    // The busy indicator is switched off on this early return only; the path that
                    // fills the controls leaves it as it is.
                    EstPlanBusyIndicator.IsBusy = false;
                    return;
                }
                else
                {
                    HideNoPlanWarning();
                }
                
                PlanJsonTextBox.Text = mySqlSession.QueryPlanJSON;
                PlanTreeTextBox.Text = mySqlSession.QueryPlanTree;
                // The grid is bound to the session's own operator collection; no copy is made
                // here.
                dataGridExePlan.ItemsSource = mySqlSession.QueryPlanOperators;
            }
            catch (Exception e)
            {
                // Any failure is only logged, and the controls stay as far as they got: cleared,
                // or partly filled.
                _logger.Error(e);
            }
        }
        
        /// <summary>
        /// Turns the shared PlanXml into HTML through ExePlanHelper.BuildDeadlockXmlHtml, writes it
        /// to a fixed file name and opens it with the shell's handler for .html. Each call
        /// overwrites the previous file.
        /// </summary>
        private void OpenCssTransformedPlanXml()
        {
            var filePath = $"{App.LocalAppDataFolder}/QueryPlan/current-plan-xml.html";

            try
            {
                File.WriteAllText(filePath, ExePlanHelper.BuildDeadlockXmlHtml(PlanXml));
                // Starting a document path hands the file to whatever program is associated with
                // its extension.
                Process.Start(filePath);
            }
            catch (Exception ex)
            {
                // Failures in writing or launching are queued to the application's exception
                // handling, with the path as context, instead of propagating to the click handler.
                App.EnqueueException(ex, $"launch {filePath}");
            }
        }

        public static string WritePlanXml(string plan, string fileName)
        {
            var navigatePath = App.LocalAppDataFolder + "/QueryPlan/" + fileName;
            try
            {
                File.WriteAllText(navigatePath, plan);
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex, "WritePlanXml " + navigatePath);
            }

            string webViewPath = "file:///" + navigatePath; // for webview
            return webViewPath;
        }

        /// <summary>
        /// Same write-then-launch pattern as OpenCssTransformedPlanXml, but for caller-supplied
        /// text and file name. The extension chooses the program, so ".xml" and ".sqlplan" each
        /// open in whatever is associated with them.
        /// </summary>
        public static void OpenPlanXml(string plan, string fileName)
        {
            var filePath = $"{App.LocalAppDataFolder}/QueryPlan/{fileName}";
            try
            {
                File.WriteAllText(filePath, plan);
                Process.Start(filePath);
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex, $"launch {filePath}");
            }
        }

        /// <summary>
        /// Builds a self-contained HTML page that embeds the plan text in a script, renders it with
        /// the pev2 component on Vue, and opens the page with the default browser. Null or empty
        /// plan text returns before any file work. The page fetches its scripts and styles from a
        /// public package CDN, so rendering needs network access.
        /// </summary>
        public static void OpenDiagramHtml(string plan, string fileName)
        {
            if (string.IsNullOrEmpty(plan)|| string.IsNullOrEmpty(plan)) return;

            // Timing and memory figures go to the debug output only.
            var sw = new Stopwatch();
            sw.Start();
            Debug.WriteLine("PopulateGraphicalPlan starting, Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");

            // CreateDirectory does nothing when the folder already exists, so the Pg subfolder is
            // in place before the write below.
            Directory.CreateDirectory($"{App.LocalAppDataFolder}/QueryPlan/Pg/");
            var navigatePath = $"{App.LocalAppDataFolder}/QueryPlan/Pg/{fileName}";
            // Every backslash becomes a forward slash, e.g. "X:\data/QueryPlan/Pg/d.html" turns
            // into "X:/data/QueryPlan/Pg/d.html".
            navigatePath = navigatePath.Replace('\\', '/');
            string html;
            if (plan != null && plan.Length > 0)
            {
                // Single quotes are stripped from the plan text and line endings are normalised to
                // \n, so "a'b\r\nc\rd" becomes "ab\nc\nd" before it goes into the page.
                plan = plan.Replace("'", "");
                plan = plan.Replace("\r\n", "\n");
                plan = plan.Replace("\r", "\n");
                plan = plan.Replace(Environment.NewLine, "");

                // The page is a template: the <<single-line-plan>> marker is replaced with the
                // escaped plan text, which Vue passes to the pev2 plan-source property.
                html = @"<script src=""https://unpkg.com/vue@3.2.45/dist/vue.global.prod.js""></script>
                    <script src=""https://unpkg.com/pev2/dist/pev2.umd.js""></script>
                    <link
                      href=""https://unpkg.com/bootstrap@5.3.2/dist/css/bootstrap.min.css""
                      rel=""stylesheet""
                    />
                    <link rel=""stylesheet"" href=""https://unpkg.com/pev2/dist/style.css"" />

                    <div id=""app"">
                      <pev2 :plan-source=""plan"" plan-query=""sql"" />
                    </div>

                    <script>
                      const { createApp } = Vue

                      const plan = `<<single-line-plan>>`

                      const sql = `select \* from balls`

                      const app = createApp({
                        data() {
                          return {
                            plan: plan,
                          }
                        },
                      })
                      app.component(""pev2"", pev2.Plan)
                      app.mount(""#app"")
                    </script> ";

                // The plan goes inside a JavaScript template literal, so backslashes, backticks
                // and "${" sequences are escaped to keep the text literal.
                plan = plan.Replace("\\", "\\\\").Replace("`", "\\`").Replace("${", "\\${");
                // Example: plan text a`b${x}\c is inserted as a\`b\${x}\\c, which the template
                // literal reads back as the original text.
                html = html.Replace("<<single-line-plan>>", plan);
            }
            else
            {
                html = "<html><body>No Plan Found</body></html>";
            }

            try
            {
                // The file of that name is overwritten on every call, so only the latest diagram
                // for that name is kept.
                File.WriteAllText(navigatePath, html);
                Process.Start(navigatePath);
            }
            catch (Exception e)
            {
                // Errors are both queued for the application and logged; the debug timing line
                // below still runs afterwards.
                App.EnqueueException(e, "History graphical display");
                _logger.Error(e);
            }
            Debug.WriteLine("PopulateGraphicalPlan done in " + sw.ElapsedMilliseconds + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
        }
        private void BindControls()
        {
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Empties the JSON and tree text and unbinds the grid; LoadPlan calls it before every
        /// load. Errors here go only to debug output and reach neither the logger nor the user.
        /// </summary>
        public void ClearPlan()
        {
            try
            {
                PlanJsonTextBox.Text = "";
                PlanTreeTextBox.Text = "";
                // Setting ItemsSource to null detaches the previous session's operator collection
                // rather than emptying it.
                dataGridExePlan.ItemsSource = null;
            }
            catch (Exception e)
            {
                Debug.WriteLine("ClearPlan() ERROR: " + e);
            }

        }
        #region event-handlers

        /// <summary>
        /// The worker is given the session; the plan itself is shown on the UI thread once it
        /// completes.
        /// </summary>
        private void BgwLoadPlan_DoWork(object sender, DoWorkEventArgs e)
        {
            // Passing the argument through unchanged means the completion handler receives the
            // same session object that was handed to the worker.
            e.Result = e.Argument;
        }

        /// <summary>
        /// Runs on the thread that started the worker, so LoadPlan can touch the controls. A worker
        /// error, or a result that is not a MySqlSession, is ignored without notice.
        /// </summary>
        private async void BgwLoadPlan_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The type pattern is also false for null, so a missing result skips loading.
            if (e.Error == null && e.Result is MySqlSession session)
            {
                await LoadPlan(session);
            }
        }

        private void DataGrid_Copy_Click(object sender, EventArgs e)
        {
            // Copies the grid behind the context menu without column headers, using the copy mode
            // remembered by the last Select All.
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.ExcludeHeaders, App.GridCopyType);
        }

        private void DataGrid_CopyWithHeaders_Click(object sender, EventArgs e)
        {
            UIHelper.CopyGridToClipboard(sender, GridClipboardCopyOptions.IncludeHeaders, App.GridCopyType);
        }

        private void DataGrid_SelectAll_Click(object sender, EventArgs e)
        {
            // Stores the mode returned by GridSelectAll so that later copy clicks reuse it.
            // App.GridCopyType is application-wide, so one grid's Select All affects copies from
            // every grid.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // CSV and Excel export differ only in the extension passed; both use the base file
            // name "Activity".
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
            // The wait cursor covers the synchronous launch and is reset after the call returns.
            this.Cursor = Cursors.Wait;
            Helper.LaunchExternalPlanFile(PlanXml, "EstimatedExePlan");
            this.Cursor = Cursors.Arrow;
        }

        private void PopoutButton_Click(object sender, RoutedEventArgs e)
        {
            // The popout receives the shared static PlanXml as it stands at click time.
            App.Mw.ShowEstPlanPopoutWindow(PlanXml);
        }

        private void EstExePlanTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void OpenDiagramButton_Click(object sender, RoutedEventArgs e)
        {
            // The diagram is built from PlanExplainStr, not PlanXml, and is always written to the
            // same file name.
            OpenDiagramHtml(PlanExplainStr, "current-plan-diagram.html");
        }

        private void OpenXmlButton_Click(object sender, RoutedEventArgs e)
        {
            OpenPlanXml(PlanXml, "current-plan.xml");
        }

        private void OpenXmlPlanFileButton_Click(object sender, RoutedEventArgs e)
        {
            // The same text is written with a .sqlplan extension, so the shell opens it with the
            // program registered for that type.
            OpenPlanXml(PlanXml, "current-plan.sqlplan");
        }

        private void Format_Click(object sender, EventArgs e)
        {
            // Formats the current query text and stores the result through ShowQueryText.
            ShowQueryText(Helper.FormatQuery(_currentTsqlText));
        }
        /// <summary>
        /// Assigns the given text to both the current and the unformatted query fields.
        /// </summary>
        private void ShowQueryText(string sql, bool formatOverride = false)
        {
            _unformattedTsqlText = sql;
            _currentTsqlText = sql;
        }
        private void AutoFormatSqlCheck_Checked(object sender, RoutedEventArgs e)
        {
            // Checking and unchecking both re-store _unformattedTsqlText; the two handlers differ
            // only in the formatOverride argument.
            ShowQueryText(_unformattedTsqlText, true);
        }

        private void AutoFormatSqlCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            ShowQueryText(_unformattedTsqlText);
        }

        #endregion

        #region public methods

        /// <summary>
        /// Parses showplan XML into one SqlExecutionPlanStatement per StmtSimple element that has
        /// at least one operator. Null or empty input gives an empty list. Any exception during
        /// parsing is logged, and the statements completed before it are still returned.
        /// </summary>
        public List<SqlExecutionPlanStatement> GetStatementsFromExePlanString(string exePlan)
        {
            var sw = new Stopwatch();
            sw.Start();

            Debug.WriteLine("Starting GetStatementsFromExePlanString(), Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
            var newRequests = new List<SqlExecutionPlanStatement>();

            if (string.IsNullOrEmpty(exePlan)) return new List<SqlExecutionPlanStatement>();

            try
            {
                // Putting each tag on its own line lets whole lines be filtered, e.g.
                // "<A><B/></A>" becomes "<A>", "<B/>" and "</A>" on separate lines.
                exePlan = exePlan.Replace("><", ">" + Environment.NewLine + "<");
                double batchCost = 0;
                string[] arrString = exePlan.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                // Dropping every line that mentions ShowPlanXML removes the root element's opening
                // and closing tags, and with them its default namespace declaration. That lets the
                // unqualified names compared below, such as "StmtSimple", "RelOp" and "QueryPlan",
                // match, and the next element in becomes the document root.
                arrString = arrString.Where(val => !val.Contains("ShowPlanXML")).ToArray();
                exePlan = string.Empty;

                // Reserves capacity for 10,000,000 characters up front; the builder still grows
                // past that if the plan is larger.
                var sb = new StringBuilder(10000000); // 10megs

                // Lines are rejoined with \n, whatever platform newline was used to split them.
                foreach (string s in arrString)
                    sb.Append(s + "\n");

                exePlan = sb.ToString();
                sb = null;
                // XDocument.Parse throws on malformed text, which sends the whole parse to the
                // outer catch while the result list is still empty.
                XDocument exeXdoc = XDocument.Parse(exePlan);

                // Descendants is evaluated lazily; setting exeXdoc to null below does not end the
                // query, because the enumeration still holds the tree.
                IEnumerable<XElement> elements = exeXdoc.Descendants().Where(e => e.Name.ToString() == "StmtSimple");

                exeXdoc = null;

                int stmtOrdinal = 0;
                foreach (var element in elements)
                {
                    stmtOrdinal++;

                    var newRequest = new SqlExecutionPlanStatement();
                    // Encoded CR LF sequences and newline characters are removed before trimming,
                    // e.g. "SELECT 1\n" becomes "SELECT 1".
                    newRequest.SqlText = Helper.TryGetAttributeValue(element, "StatementText", "")
                        .Replace("&#xD;&#xA;", "").Replace("\n", "").Trim();
                    newRequest.StatementOptmEarlyAbortReason = Helper.TryGetAttributeValue(element, "StatementOptmEarlyAbortReason", "N/A");

                    double dResult;
                    int iResult;
                    string strResult = "";
                    // With the "0" default, a missing attribute parses to 0, while text that fails
                    // to parse leaves the property at its initial value. Every numeric attribute
                    // below follows the same pattern.
                    if (double.TryParse(Helper.TryGetAttributeValue(element, "StatementEstRows", "0"), out dResult))
                        newRequest.EstRows = dResult;

                    // Statement.QueryPlan(0..1)
                    XElement stmtQueryPlanNode = element.Descendants().FirstOrDefault(x => x.Name == "QueryPlan");

                    // The first QueryPlan in document order is used, and the statement's compile
                    // figures, parameters, warnings, missing indexes and statistics are read only
                    // when one exists.
                    if (stmtQueryPlanNode != null)
                    {
                        if (double.TryParse(Helper.TryGetAttributeValue(stmtQueryPlanNode, "CachedPlanSize", "0"), out dResult))
                            newRequest.PlanSize = dResult;

                        if (double.TryParse(Helper.TryGetAttributeValue(stmtQueryPlanNode, "CompileTime", "0"), out dResult))
                            newRequest.CompileTime = dResult;

                        if (double.TryParse(Helper.TryGetAttributeValue(stmtQueryPlanNode, "CompileCPU", "0"), out dResult))
                            newRequest.CompileCPU = dResult;

                        if (double.TryParse(Helper.TryGetAttributeValue(stmtQueryPlanNode, "CompileMemory", "0"), out dResult))
                            newRequest.CompileMemory = dResult;
                        
                        newRequest.OptimizerStatsUsage = Helper.TryGetAttributeValue(stmtQueryPlanNode, "OptimizerStatsUsage", "No Stats");

                        if (int.TryParse(Helper.TryGetAttributeValue(stmtQueryPlanNode, "DegreeOfParallelism", "0"), out iResult))
                            newRequest.DegreeOfParallelism = iResult;

                        newRequest.NonParallelPlanReason = Helper.TryGetAttributeValue(stmtQueryPlanNode, "NonParallelPlanReason", "N/A");

                        string stmtCompileTimeParameters = "No Params";
                        // Element looks only at direct children of QueryPlan. Each ColumnReference
                        // under ParameterList is kept as its full XML text, not just its name.
                        XElement parameterListNode = stmtQueryPlanNode.Element("ParameterList");
                        if (parameterListNode != null)
                        {
                            var parameterRefNodes = parameterListNode.Descendants()
                                .Where(x => x.Name == "ColumnReference");
                            if (parameterRefNodes != null)
                            {
                                stmtCompileTimeParameters = "";
                                foreach (var pr in parameterRefNodes)
                                {
                                    newRequest.CompileTimeParameters.Add(pr.ToString());
                                }
                            }
                        }

                        // Every descendant of Warnings is added as XML text, nested ones included,
                        // so a child element appears both on its own and inside its parent's text.
                        XElement warningsNode = stmtQueryPlanNode.Element("Warnings");
                        
                        if (warningsNode != null)
                        {
                            var children = warningsNode.Descendants();
                            if (children != null)
                            {
                                foreach (XElement w in children)
                                    newRequest.Warnings.Add(w.ToString());
                            }
                        }

                        // B. missing indexes:
                        XElement missingIxRootNode =
                            stmtQueryPlanNode.Element("MissingIndexes");
                        if (missingIxRootNode != null)
                        {
                            // Only the first MissingIndexGroup is read, and its Impact attribute
                            // is copied onto each MissingIndex under it.
                            XElement missingIndexGroupNode =
                                missingIxRootNode.Element("MissingIndexGroup");
                            if (missingIndexGroupNode != null)
                            {
                                string indexImpact = Helper.TryGetAttributeValue(missingIndexGroupNode, "Impact"); // gives label 'Impact' percentage value

                                var ix = missingIndexGroupNode.Descendants();
                                var missingIndexNodes = ix.Where(x => x.Name == "MissingIndex");
                                if (missingIndexNodes !=null)
                                {
                                    foreach (var idxNode in missingIndexNodes)
                                    {
                                        var missingIx = new MissingIndex();
                                        // The index is added to the statement before its fields
                                        // are filled; it is the same object, so the later
                                        // assignments still show in the list.
                                        newRequest.MissingIndexes.Add(missingIx);
                                        missingIx.Impact = indexImpact;
                                        missingIx.Database = Helper.TryGetAttributeValue(idxNode, "Database", "");
                                        missingIx.Schema = Helper.TryGetAttributeValue(idxNode, "Schema", "");
                                        missingIx.Table = Helper.TryGetAttributeValue(idxNode, "Table", "");

                                        // One ColumnGroup per usage is read. EQUALITY, INEQUALITY
                                        // and INCLUDE each take the first group with that Usage
                                        // attribute, and every descendant's Name goes into the
                                        // matching column list, with "" where Name is absent.
                                        XElement columnGroupNode = idxNode.Descendants("ColumnGroup")
                                            .FirstOrDefault(el => (string)el.Attribute("Usage") == "EQUALITY");
                                        if (columnGroupNode != null)
                                        {
                                            var equalityColumns = columnGroupNode.Descendants();
                                            if (equalityColumns != null)
                                            {
                                                foreach (var col in equalityColumns)
                                                {
                                                    missingIx.EqualityColumns.Add(Helper.TryGetAttributeValue(col, "Name", ""));
                                                }
                                            }
                                        }
                                        columnGroupNode = idxNode.Descendants("ColumnGroup").FirstOrDefault(el => (string)el.Attribute("Usage") == "INEQUALITY");

                                        if (columnGroupNode != null)
                                        {
                                            var equalityColumns = columnGroupNode.Descendants();
                                            if (equalityColumns != null)
                                            {
                                                foreach (var col in equalityColumns)
                                                {
                                                    missingIx.InequalityColumns.Add(Helper.TryGetAttributeValue(col, "Name", ""));
                                                }
                                            }
                                        }

                                        columnGroupNode = idxNode.Descendants("ColumnGroup").FirstOrDefault(el => (string)el.Attribute("Usage") == "INCLUDE");
                                        if (columnGroupNode != null)
                                        {
                                            var equalityColumns = columnGroupNode.Descendants();
                                            if (equalityColumns != null)
                                            {
                                                foreach (var col in equalityColumns)
                                                {
                                                    missingIx.IncludeColumns.Add(Helper.TryGetAttributeValue(col, "Name", ""));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Each descendant of OptimizerStatsUsage becomes a StatisticsInfo; the
                        // per-entry try keeps one bad entry from losing the rest of the statement.
                        XElement statsUsageRootNode = stmtQueryPlanNode.Element("OptimizerStatsUsage");
                        if (statsUsageRootNode != null)
                        {
                            
                            var statsChildren = statsUsageRootNode.Descendants();
                            if (statsChildren != null)
                            {
                                foreach (var statsChild in statsChildren)
                                {
                                    try
                                    {
                                        var stats = new StatisticsInfo
                                        {
                                            Database = Helper.TryGetAttributeValue(statsChild, "Database", ""),
                                            Schema = Helper.TryGetAttributeValue(statsChild, "Schema", ""),
                                            Table = Helper.TryGetAttributeValue(statsChild, "Table", ""),
                                            Statistics = Helper.TryGetAttributeValue(statsChild, "Statistics", "")
                                        };
                                        // float.Parse and long.Parse throw when the attribute is
                                        // missing (the default is "") or not numeric. The outer
                                        // catch then logs it and skips this entry, so it never
                                        // reaches StatsUsage.
                                        stats.SamplingPercent = float.Parse(Helper.TryGetAttributeValue(statsChild, "SamplingPercent", ""));
                                        stats.ModificationCount = long.Parse(Helper.TryGetAttributeValue(statsChild, "ModificationCount", ""));
                                        try
                                        {
                                            // LastUpdate is kept as the raw attribute string.
                                            stats.LastUpdate = Helper.TryGetAttributeValue(statsChild, "LastUpdate", "");
                                        }
                                        catch (Exception ee)
                                        {
                                            _logger.Error(ee);
                                            // ignored date parsing errors
                                        }
                                        newRequest.StatsUsage.Add(stats);
                                    }
                                    catch (Exception eex)
                                    {
                                        _logger.Error(eex);
                                        // ignore dodgy statement descendents!
                                    }
                                }
                            }
                            
                        }
                    }

                    // Descendants includes nested RelOp elements, so every operator in the
                    // statement at any depth gets its own entry, with parents before their
                    // children in document order.
                    var operatorNodes = element.Descendants().Where(e => e.Name.ToString() == "RelOp");
                    
                    foreach (var operatorNode in operatorNodes)
                    {
                        var estPlanOperation = new SqlExecutionPlanOperationDt();

                        // remove nested statements and stored them pointed to by operatorNode
                        var displayNode = new XElement(operatorNode);

                        var kids = displayNode.Descendants().Where(e => e.Name.ToString() == "RelOp");
                        if (kids.Any())
                        {
                            // Matches are copied into a list before removal, because Descendants
                            // is evaluated lazily and removing nodes while enumerating it would
                            // disturb the walk. Removing an outer child RelOp takes its nested
                            // RelOps with it; those are then removed from within the already
                            // detached subtree.
                            var toRemove = new List<XElement>();
                            foreach (var kid in kids)
                            {
                                toRemove.Add(kid);
                            }

                            foreach (var re in toRemove)
                            {
                                re.Remove();
                            }
                        }

                        // The stored XML keeps this operator's own attributes and non-operator
                        // children, but none of the operators beneath it.
                        estPlanOperation.NodeXmlIncChildren = displayNode;

                        estPlanOperation.PhysicalOperator = Helper.TryGetAttributeValue(operatorNode, "PhysicalOp", "");
                        estPlanOperation.LogicalOperator = Helper.TryGetAttributeValue(operatorNode, "LogicalOp", "");
                        estPlanOperation.EstimatedExecutionMode = Helper.TryGetAttributeValue(operatorNode, "EstimatedExecutionMode", "");
                        
                        if (double.TryParse(Helper.TryGetAttributeValue(operatorNode, "EstimateIO", "0"), out dResult))
                            estPlanOperation.EstimatedIO = dResult;
                        
                        if (double.TryParse(Helper.TryGetAttributeValue(operatorNode, "EstimateRows", "0"), out dResult))
                            estPlanOperation.EstimatedRows = dResult;
                        
                        // Rewinds are read only when the operator carries an EstimateRebinds
                        // attribute; otherwise both values keep their initial state.
                        if (operatorNode.Attribute("EstimateRebinds") != null)
                        {
                            
                            if (double.TryParse(Helper.TryGetAttributeValue(operatorNode, "EstimateRebinds", "0"), out dResult))
                                estPlanOperation.EstimateRebinds = dResult;
                            
                            if (double.TryParse(Helper.TryGetAttributeValue(operatorNode, "EstimateRewinds", "0"), out dResult))
                                estPlanOperation.EstimateRewinds = dResult;
                        }
                        if (int.TryParse(Helper.TryGetAttributeValue(operatorNode, "AvgRowSize", "0"), out iResult))
                            estPlanOperation.AvgRowSize = iResult;
                        
                        if (int.TryParse(Helper.TryGetAttributeValue(operatorNode, "NodeId", "0"), out iResult))
                            estPlanOperation.NodeId = iResult;
                        
                        estPlanOperation.Parallel = Helper.TryGetAttributeValue(operatorNode, "Parallel", "");
                        
                        if (int.TryParse(Helper.TryGetAttributeValue(operatorNode, "ParentNodeId", "0"), out iResult))
                            estPlanOperation.ParentNodeId = iResult;
                        
                        if (double.TryParse(Helper.TryGetAttributeValue(operatorNode, "EstimatedTotalSubtreeCost", "0"), out dResult))
                            estPlanOperation.EstimatedTotalSubtreeCost = dResult;
                        
                        if (double.TryParse(Helper.TryGetAttributeValue(operatorNode, "EstimateCPU", "0"), out dResult))
                            estPlanOperation.EstimatedCPU = dResult;

                        // Operator cost is IO plus CPU, e.g. EstimateIO 0.003125 and EstimateCPU
                        // 0.0001581 give 0.0032831; it excludes the subtree cost read above.
                        estPlanOperation.EstimatedOperatorCost = estPlanOperation.EstimatedIO + estPlanOperation.EstimatedCPU;

                        newRequest.Operations.Add(estPlanOperation);
                    }
                    // CalcCosts runs after all operators are added. Statements whose OperatorCount
                    // is then zero are dropped and do not count toward batchCost.
                    newRequest.CalcCosts();

                    if (newRequest.OperatorCount > 0)
                    {
                        batchCost += newRequest.TotalCost;
                        newRequests.Add(newRequest);
                    }
                }

                elements = null;

                // now sort out the request costs as percentage of batch (all requests parsed in this thread):
                foreach (var r in newRequests)
                {
                    // Each statement's share of the batch: with totals 3.0 and 1.0, batchCost is
                    // 4.0 and the results are 0.75 and 0.25, which are fractions rather than
                    // percents.
                    r.CostRelToBatch = r.TotalCost/batchCost;
                }

                Debug.WriteLine("done GetStatementsFromExePlanString in " + sw.ElapsedMilliseconds + " , Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                _logger.Error(e);
            }

            return newRequests;
        }

        #endregion

        private void dataGridExePlan_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        private void dataGridExePlan_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {

        }

        private void dataGridExePlan_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {

        }

        private void dataGridExePlan_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {

        }

        private void dataGridExePlan_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

        private void tabControlRequests_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
