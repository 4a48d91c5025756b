/*
 * Shows an estimated query plan: LoadPlan takes a text plan and an XML plan, falling back to the
 * static PlanXml stored earlier by SetQueryPlanText. It clears the previous display and switches
 * between a warning panel and the content grid. It then parses the XML into
 * SqlExecutionPlanStatement objects through GetStatementsFromExePlanString and points an embedded
 * browser at a copy of the XML written under the app's local data folder. Static helpers write
 * plan text to files under QueryPlan and open them with the shell's default program, and
 * OpenDiagramHtml embeds a text plan in an HTML page that loads a plan-visualizer script. PlanXml
 * and PlanExplainStr are static, so every instance shares them, and the button handlers act on
 * whichever plan was stored last.
 */
using Infragistics.Controls.Grids;
using Infragistics.Controls.Interactions;
using priteZaCommon;
using quateRo.Model.Sql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Application = System.Windows.Application;

namespace quateRo.View.Pg
{
    /// <summary>
    /// Interaction logic for PgEstPlanControl.xaml
    /// </summary>
    public partial class PgEstPlanControl : UserControl
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Maps upper-case operator names to advice text; it is filled once in the constructor, and
        /// because Dictionary.Add throws on a repeated key, each key may appear only once there.
        /// </summary>
        Dictionary<string, string> operatorAdviceDic = new Dictionary<string, string>();
        private System.ComponentModel.BackgroundWorker BgwLoadPlan = new System.ComponentModel.BackgroundWorker();
        protected bool IsLoadingPlan = false;
        /// <summary>
        /// Static and shared by all instances: SetQueryPlanText and LoadPlan store it, ClearPlan
        /// nulls it, and the open, popout and launch handlers read it.
        /// </summary>
        public static string PlanXml = null;
        /// <summary>
        /// Static text form of the plan, set by LoadPlan and read by OpenDiagramButton_Click to
        /// build the diagram page.
        /// </summary>
        public static string PlanExplainStr = null;
        private string _planHtml;
        private string _currentTsqlText;
        private string _unformattedTsqlText;
        /// <summary>
        /// Static flag: SetQueryPlanText resets it to false when a new plan is stored, and LoadPlan
        /// sets it to true once that plan has been shown.
        /// </summary>
        private static bool _hasCurrentPlanBeenLoaded = false;
        /// <summary>
        /// Parsed statements for the current plan; LoadPlan replaces the list on each load, and
        /// ClearPlan empties it without discarding it.
        /// </summary>
        private List<SqlExecutionPlanStatement> _sqlExecutionPlanStatements;
        public bool IsPoppedOut;

        public PgEstPlanControl()
        {

            // Must run before HideNoPlanWarning, because that method sets the visibility of grids
            // defined in the XAML.
            InitializeComponent();

            // Starts with the content grid visible and the warning panel hidden until a load finds
            // no XML plan.
            HideNoPlanWarning();

            // Keys are upper-case operator names; a duplicate key here would make Add throw and
            // the constructor fail.
            operatorAdviceDic.Add("INDEX SEEK", "Index seeks very rarely need any attention, they are extremely efficient.");
            operatorAdviceDic.Add("INDEX SCAN", "Non Clustered index has SOME rows read - it stops reading when the WHERE clause predicate(s) are satisfied.\r\n\r\n" +
                                               "Scans are ok when a very small amount of data is being queried. In most cases they present a performance hit that may be improved upon.\r\n\r\n" +
                                               "Ensuring a column is unique where you can is a way to make a scan become a more efficient seek operation.");
            operatorAdviceDic.Add("CLUSTERED INDEX SEEK", "Clustered index seek stops reading as soon as the WHERE clause predicate(s) are satisfied. This is extremely efficient. \r\n               \r\n" +
                                                          "                Performance may be gained by defragmenting the index if required.");
            operatorAdviceDic.Add("CLUSTERED INDEX SCAN", "Clustered index scan reads ALL rows in the table and can be improved by using a seek instead. \r\n" +
                                                          "This can be acheived by using a unique index either by creating or modifying an index or changing the where clause.");
            operatorAdviceDic.Add("TABLE SCAN", "The table does not have a clustered index, it probably should unless it is tiny.\r\n\r\n" +
                                                "When creating it you can include the column that this operator is looking for, to convert the scan to a better seek.");
            operatorAdviceDic.Add("RID LOOKUP", "A lookup is a peformance hurting operation required when the column required is not part of the index used so either the clustered index or heap is read for the value.\r\n\r\n" +
                                                "Specifically a RID lookup means the heap is being read so the table being queried does not have a clustered index and probably should.\r\n                \r\n" +
                                                "The lookup can be removed by either adding the required column to the index being used as an INCLUDED column or use another index. Required columns can be identified in the 'Output List' of the operator.\r\n\r\n" +
                                                "If there is a very small amount of data being retreived then this may not become a performance issue.");
            operatorAdviceDic.Add("KEY LOOKUP", "A lookup is a peformance hurting operation required when the column required is not part of the index used so either the clustered index or heap is read for the value.\r\n\r\n" +
                                                "Specifically a KEY lookup means the clustered index is being read so at least the table being queried has a clustered index, which is good.\r\n                \r\n" +
                                                "The lookup can be removed by either adding the required column to the index being used as an INCLUDED column or use another index. Required columns can be identified in the 'Output List' of the operator.\r\n\r\n" +
                                                "If there is a very small amount of data being retreived then this may not become a performance issue.");
            operatorAdviceDic.Add("INNER JOIN", "No Recommendations.");
            operatorAdviceDic.Add("MERGE JOIN", "The most effective of all join operators. Used to join data streams that are sorted by the join key.\r\n\r\n");
            operatorAdviceDic.Add("NESTED LOOPS", "Works well for relatively small data sets.");
            operatorAdviceDic.Add("HASH MATCH", "The Hash Match operator is typically favored when the optimizer has to combine two large and unsorted inputs.\r\n\r\n");
            operatorAdviceDic.Add("ADAPTIVE JOIN", "Used when the optimizer finds viable plans for both Nested Loops and Hash Match and wants to postpone the final choice until run time.\r\n\r\n" +
                                                   "No Recommendations.");
            operatorAdviceDic.Add("FILTER", "Filters can sometimes be removed by creating an index that includes a column that the where clause is filtering by as opposed to returning rows from an index and then using a filter operator.");
            operatorAdviceDic.Add("SORT", "Potentially costsly especially if it runs out of memory and spills to tempdb. The best fix is to not use a sort if not really needed. Client applications can order data after it has been retrieved.\r\n\r\n" +
                                          "Retreiving by index ordering or reverse orderings costs nothing, so can an index be created/modified to fulfill the ordering need? A small caveat is that forward ordering from an index can use parallelism but reverse ordered retreival can not.\r\n\r\n" +
                                          "Scaling is linear with retreiving from an index but an actual sort operator on the other hand is extra-linear (a bad thing) meaning extremely large result sets will be slower and slower to sort.\r\n\r\n" +
                                          "If your query does the same sort more than once you could put it in an indexed temp table so the sort only happens once.");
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
            operatorAdviceDic.Add("INDEX SPOOL", "A spool stores intermediary results in tempdb. It is better to avoid spools as performance is decreased because the data has to be written to disk as it is a tempdb table.\r\n\r\n" +
                                                 "One technique is to insert the intermediary results into your own tempdb table and supporting index. This guarantees that the correct index is used as opposed to a spool which may well not use an index.");
        }


        /// <summary>
        /// Displays the Warning panel about plans being unavailable. Whilst this panel is visible
        /// all result controls - those that display data are hidden.
        /// </summary>
        public void ShowNoPlanWarning()
        {
            // Hidden rather than Collapsed, so the content grid keeps its layout space while the
            // warning is shown.
            PlanUiContentGrid.Visibility = System.Windows.Visibility.Hidden;
            NoPlanWarningGrid.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Hides the Warning panel about plans being unavailable. Whilst this panel is hidden
        /// all result controls - those that display data are visible.
        /// </summary>
        public void HideNoPlanWarning()
        {
            PlanUiContentGrid.Visibility = System.Windows.Visibility.Visible;
            NoPlanWarningGrid.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Only stores the XML; no parsing or display happens until LoadPlan is called without an
        /// xmlPlan argument.
        /// </summary>
        public void SetQueryPlanText(string planText)
        {
            //set these here to be usd when plan tab loaded
            PlanXml = planText;
            // Marks the newly stored plan as not yet shown.
            _hasCurrentPlanBeenLoaded = false;
        }


        /// <summary>
        /// populates the plan text and xml plan controls
        /// method outline:
        ///     Clears the previous plan and shows the warning panel if there is no xml plan.
        ///     Gathers the statements of the XML Exe Plan by analysing the XML.
        ///     Shows the plan text and the xml plan.
        /// </summary>
        /// <param name="strPlan"></param>
        /// <param name="xmlPlan"></param>
        public async Task LoadPlan(string strPlan, string xmlPlan = null)
        {
            // Kept in the static field so the diagram button can later build its page from the
            // text plan.
            PlanExplainStr = strPlan;
            // A null xmlPlan means use the plan stored earlier by SetQueryPlanText.
            if (xmlPlan == null)
            {
                xmlPlan = PlanXml;
            }
            else
            {
                Debug.WriteLine("xml plan null");
            }


            App.AddFeatureUse("EstPlanLoad");
            // From here on the stored plan counts as shown, even if it turns out to be empty or
            // fails to parse.
            _hasCurrentPlanBeenLoaded = true;

            // ClearPlan sets the static PlanXml to null, which is why the plan was copied into the
            // local xmlPlan above and is written back on the next line.
            ClearPlan();

            PlanXml = xmlPlan;

            // Check planXml and set visibilites
            if (string.IsNullOrEmpty(xmlPlan))
            {
                //not got data so make sure result panel hidden and warning panel visible
                ShowNoPlanWarning();
                EstPlanBusyIndicator.IsBusy = false;
                return;
            }
            else
            {
                HideNoPlanWarning();
            }

            Debug.WriteLine("EstPlan.LoadPlan @ " + DateTime.Now.ToLongTimeString() + " xmlplan length: "
                            + xmlPlan.Length + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");

            Debug.WriteLine("EstPlan.LoadPlan Setting BusyIndicator @ " + DateTime.Now.ToLongTimeString() + " xmlplan length: "
                            + xmlPlan.Length + ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");

            // The size check only writes a debug line; large plans go through the same path as any
            // other.
            if (xmlPlan.Length > 4000000)
            {
                Debug.WriteLine("long plan");
            }

            // The method contains no await, so all of it runs synchronously on the calling thread,
            // and the busy indicator is set and cleared within the same call.
            EstPlanBusyIndicator.IsBusy = true;
            try
            {
                // Drops the previous statement list before parsing the new plan.
                if (_sqlExecutionPlanStatements != null)
                {
                    _sqlExecutionPlanStatements.Clear();
                    _sqlExecutionPlanStatements = null;
                }


                // GetStatementsFromExePlanString catches its own errors, so a malformed plan
                // yields an empty or partial list here instead of an exception.
                _sqlExecutionPlanStatements = GetStatementsFromExePlanString(xmlPlan);
                _planHtml = "";
                var sw = new Stopwatch();
                sw.Start();

                Debug.WriteLine("EstPlan.BgwLoadPlan_RunWorkerCompleted starting, Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");

                EstPlanBusyIndicator.IsBusy = false;
                // The text box shows the text form of the plan, not the XML.
                PlanTextBox.Text = strPlan;

                // Writes the XML to op.xml under the QueryPlan folder and navigates the browser to
                // the file URI that WritePlanXml returns.
                WebControlOperatorXml.Source = new Uri(WritePlanXml(xmlPlan, "op.xml"));



                Debug.WriteLine("EstPlan.BgwLoadPlan_RunWorkerCompleted done in " + sw.ElapsedMilliseconds +
                                    ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");

            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so callers awaiting LoadPlan never see an
                // exception from this block.
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Converts the shared PlanXml to HTML through ExePlanHelper.BuildDeadlockXmlHtml, writes
        /// it to a fixed file, and opens that file with the shell's default program.
        /// </summary>
        private void OpenCssTransformedPlanXml()
        {
            var fName = App.LocalAppDataFolder + "/QueryPlan/current-plan-xml.html";
            try
            {
                System.IO.File.WriteAllText(fName, ExePlanHelper.BuildDeadlockXmlHtml(PlanXml));
                // start HTML file. default HTMLviewer will be opened to show results
                System.Diagnostics.Process.Start(fName);
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex, "launch " + fName);
            }
        }

        public static string WritePlanXml(string plan, string fileName)
        {
            var fName = App.LocalAppDataFolder + "/QueryPlan/" + fileName;
            try
            {
                System.IO.File.WriteAllText(fName, plan);
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex, "WritePlanXml " + fName);
            }

            return "file:///" + fName;
        }

        /// <summary>
        /// The file extension passed in picks the program that opens it; the handlers below use
        /// .xml and .sqlplan for the same XML.
        /// </summary>
        public static void OpenPlanXml(string plan, string fileName)
        {
            var fName = App.LocalAppDataFolder + "/QueryPlan/" + fileName;
            try
            {
                System.IO.File.WriteAllText(fName, plan);
                // start XML file. default XML viewer will be opened to show results
                System.Diagnostics.Process.Start(fName);
            }
            catch (Exception ex)
            {
                App.EnqueueException(ex, "launch " + fName);
            }
        }

        public static void OpenDiagramHtml(string plan, string fileName)
        {
            // Null or empty plan text returns without writing or opening anything.
            if (string.IsNullOrEmpty(plan)
                || string.IsNullOrEmpty(plan))
            {
                return;
            }

            var sw = new Stopwatch();
            sw.Start();
            Debug.WriteLine("PopulateGraphicalPlan starting, Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");


            // Creates the Pg subfolder if it is missing; CreateDirectory does nothing when the
            // folder already exists.
            System.IO.Directory.CreateDirectory(App.LocalAppDataFolder + "/QueryPlan/Pg/");
            var fName = App.LocalAppDataFolder + "/QueryPlan/Pg/" + fileName;
            
            // Normalises the path to forward slashes only.
            fName = fName.Replace('\\', '/');

            string htmlDoc;

            if (plan != null
                && plan.Length > 0)
            {
                // The plan text is placed inside a JavaScript template literal within a script
                // element, so the replacements below stop it from ending the literal or the
                // element early. Single quotes are stripped and line endings become plain "\n".
                plan = plan.Replace("'", "");
                plan = plan.Replace("\r\n", "\n");
                plan = plan.Replace("\r", "\n");
                plan = plan.Replace(Environment.NewLine, "");
                // Backslashes must be doubled before the next escapes add their own backslashes,
                // or those added backslashes would be doubled as well.
                plan = plan.Replace("\\", "\\\\");
                // A backtick would close the template literal, so it becomes "\`"; for example a`b
                // becomes a\`b.
                plan = plan.Replace("`", "\\`");
                // Escapes "${" so the template literal does not treat the plan text as an
                // interpolation.
                plan = plan.Replace("${", "\\${");
                // Turns "</" into "<\/" so a "</script>" inside the plan text cannot close the
                // script element.
                plan = plan.Replace("</", "<\\/");
                // The page loads the framework, the plan-visualizer component and the stylesheets
                // from a CDN, so the browser that opens the file needs network access to draw the
                // diagram.
                htmlDoc = @"<script src=""https://unpkg.com/vue@3.2.45/dist/vue.global.prod.js""></script>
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

                // Puts the escaped plan in place of the placeholder inside the template literal.
                htmlDoc = htmlDoc.Replace("<<single-line-plan>>", plan);
                
            }
            else
            {
                htmlDoc = @"<html><body>No Plan Found</body></html>";
            }

            try
            {
                // The file is opened with the default HTML viewer; any write or launch failure is
                // both queued for the app and logged.
                System.IO.File.WriteAllText(fName, htmlDoc);

                // start HTML file. default HTMLviewer will be opened to show results
                System.Diagnostics.Process.Start(fName);
            }
            catch (Exception e)
            {
                App.EnqueueException(e, "Pg PEV display graphical plan file error");
                _logger.Error(e);

            }

            Debug.WriteLine("PopulateGraphicalPlan done in " + sw.ElapsedMilliseconds +
                                ", Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
        }


        /// <summary>
        /// Shows the current plan in the plan text box and the xml plan browser.
        /// </summary>
        private void BindControls()
        {
            // Uses the shared PlanXml for both the text box and the browser, whereas LoadPlan puts
            // the text plan into the text box.
            try
            {
                PlanTextBox.Text = PlanXml;
                WebControlOperatorXml.Source = new Uri(WritePlanXml(PlanXml, "op.xml"));
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                _logger.Error(e);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Resets the control to an empty state: the statement list is emptied but kept, the shared
        /// PlanXml is nulled, and the XML browser shows a placeholder page.
        /// </summary>
        public void ClearPlan()
        {
            try
            {
                if (_sqlExecutionPlanStatements != null)
                {
                    _sqlExecutionPlanStatements.Clear();
                }

                PlanXml = null;
                // Clearing the Source before assigning a new URI forces a fresh navigation to the
                // placeholder page.
                WebControlOperatorXml.Source = null;
                WebControlOperatorXml.Source = new Uri(Helper.WriteHtmlFile("no-op", "<html>No op found</html>"));
            }

            catch (Exception ex)
            {
                // Errors here only reach the debug output and are not logged.
                Debug.WriteLine("ClearPlan() ERROR: " + ex);
            }
        }

        #region copy/ppt handlers


        /// <summary>
        /// The grid that raised the event is passed to UIHelper as sender; the copy uses the
        /// App.GridCopyType recorded by the last select-all.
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
            // Select-all stores its result in App.GridCopyType, which the copy handlers read
            // afterwards.
            App.GridCopyType = UIHelper.GridSelectAll(sender);
        }

        private void DataGrid_CSV_Click(object sender, EventArgs e)
        {
            // "Activity" is passed to UIHelper as the export name, and the second argument chooses
            // between CSV and Excel output.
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
        #endregion copy/ppt handlers


        private void LaunchGraphicalInManagementStudio_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The wait cursor stays up while the synchronous launch call runs and is restored when
            // it returns.
            this.Cursor = Cursors.Wait;
            Helper.LaunchExternalPlanFile(PlanXml, "EstimatedExePlan");
            this.Cursor = Cursors.Arrow;
        }

        private void PopoutButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The popout window receives the shared PlanXml, that is, whichever plan was stored
            // last.
            App.Mw.ShowEstPlanPopoutWindow(PlanXml);

        }

        private void EstExePlanTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        private void WebControlOperatorXml_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Runs before every navigation of the XML browser, so script errors stay suppressed
            // for each page it loads.
            Helper.HideScriptErrors(WebControlOperatorXml, true);
        }

        private void WebControlExePlan_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
        }

        private void WebControlDiagram_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
        }

        private void OpenDiagramButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The diagram is built from the text plan stored by LoadPlan, not from the XML.
            OpenDiagramHtml(PlanExplainStr, "current-plan-diagram.html");
        }

        private void OpenXmlButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenPlanXml(PlanXml, "current-plan.xml");
        }

        private void OpenXmlPlanFileButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenPlanXml(PlanXml, "current-plan.sqlplan");
        }

        /// <summary>
        /// Formats the current query text; ShowQueryText then stores the result as both the
        /// unformatted and the current text, so later auto-format toggles start from the formatted
        /// version.
        /// </summary>
        private void Format_Click(object sender, EventArgs e)
        {
            ShowQueryText(Helper.FormatQuery(_currentTsqlText));
        }

        private void ShowQueryText(string sql, bool formatOverride = false)
        {
            // Both fields receive the same text, and formatOverride does not change what is
            // stored.
            _unformattedTsqlText = sql;
            _currentTsqlText = sql;
        }

        private void AutoFormatSqlCheck_Checked(object sender, RoutedEventArgs e)
        {
            // Checking and unchecking both re-show the stored unformatted text and differ only in
            // the formatOverride argument.
            ShowQueryText(_unformattedTsqlText, true);
        }

        private void AutoFormatSqlCheck_Unchecked(object sender, RoutedEventArgs e)
        {
            ShowQueryText(_unformattedTsqlText);
        }



        /// <summary>
        /// Create list of SqlExecutionPlanStatement objects from an xml exePlan string.
        /// </summary>
        /// <param name="exePlan"></param>
        /// <returns></returns>
        public List<SqlExecutionPlanStatement> GetStatementsFromExePlanString(string exePlan)
        {
            var sw = new Stopwatch();
            sw.Start();

            Debug.WriteLine("Starting GetStatementsFromExePlanString(), Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
            var stmts = new List<SqlExecutionPlanStatement>();

            // Null or empty input gives a new empty list.
            if (string.IsNullOrEmpty(exePlan))
            {
                return new List<SqlExecutionPlanStatement>();
            }

            try
            {
                // Puts a line break between adjacent tags, so for example "<a><b>" becomes "<a>",
                // newline, "<b>". This gives each tag its own line for the filter below.
                exePlan = exePlan.Replace("><", ">" + Environment.NewLine + "<");


                var batchCost = 0D;
                String[] lines = exePlan.Split(
                    new[] { Environment.NewLine },
                    StringSplitOptions.None
                );

                // Drops every line containing "ShowPlanXML", which removes the root element's
                // opening and closing tags and any default namespace declared on that root. The
                // plain-string name comparisons below depend on names having no namespace. The
                // remaining lines must still form a single root element, or XDocument.Parse throws
                // and the catch returns an empty list.
                lines = lines.Where(val => !val.Contains("ShowPlanXML")).ToArray();

                exePlan = "";
                // Preallocates room for ten million characters and rejoins the lines with "\n".
                StringBuilder sb = new StringBuilder(10000000);
                foreach (var line in lines)
                {
                    sb.Append(line + "\n");
                }
                exePlan = sb.ToString();
                sb = null;

                var planDocument = XDocument.Parse(exePlan);

                // The query is lazy and runs in the foreach below; nulling planDocument afterwards
                // only drops the local reference, because the query still reaches the tree through
                // its elements.
                var stmtSimple = from e in planDocument.Descendants()
                                 where e.Name.ToString() == "StmtSimple"
                                 select e;
                planDocument = null;
                var stmtCounter = 0;
                foreach (var se in stmtSimple)
                {
                    stmtCounter++;
                    var stmt = new SqlExecutionPlanStatement();

                    // Removes encoded CR/LF entity text and newlines from the statement text, then
                    // trims it, so the SQL is kept on one line.
                    stmt.SqlText = Helper.TryGetAttributeValue(se, "StatementText", "").Replace("&#xD;&#xA;", "")
                        .Replace("\n", "").Trim();


                    stmt.StatementOptmEarlyAbortReason = Helper.TryGetAttributeValue(se, "StatementOptmEarlyAbortReason", "N/A");

                    //statement attributes
                    var estRows = 0D;
                    var dop = 0;
                    var nonParallelPlanReason = "";
                    // TryParse uses the current culture; when parsing fails the property keeps its
                    // existing value.
                    if (Double.TryParse(Helper.TryGetAttributeValue(se, "StatementEstRows", "0"),
                        out estRows))
                    {
                        stmt.EstRows = estRows;
                    }

                    // Only the first QueryPlan element under the statement is read for the
                    // plan-level attributes.
                    var queryPlan =
                            from qp in se.Descendants()
                            where qp.Name == "QueryPlan"
                            select qp
                            ;

                    //Query plan attributes
                    var qplan = queryPlan.FirstOrDefault();
                    if (qplan != null)
                    {
                        double doubleVal;
                        int intVal;

                        if (Double.TryParse(Helper.TryGetAttributeValue(qplan, "CachedPlanSize", "0"),
                            out doubleVal))
                        {
                            stmt.PlanSize = doubleVal;
                        }

                        if (Double.TryParse(Helper.TryGetAttributeValue(qplan, "CompileTime", "0"),
                            out doubleVal))
                        {
                            stmt.CompileTime = doubleVal;
                        }

                        if (Double.TryParse(Helper.TryGetAttributeValue(qplan, "CompileCPU", "0"),
                            out doubleVal))
                        {
                            stmt.CompileCPU = doubleVal;
                        }

                        if (Double.TryParse(Helper.TryGetAttributeValue(qplan, "CompileMemory", "0"),
                            out doubleVal))
                        {
                            stmt.CompileMemory = doubleVal;
                        }

                        // This reads an attribute named OptimizerStatsUsage; the element of the
                        // same name is handled separately further down.
                        stmt.OptimizerStatsUsage = Helper.TryGetAttributeValue(qplan, "OptimizerStatsUsage", "No Stats"); ;

                        if (Int32.TryParse(Helper.TryGetAttributeValue(qplan, "DegreeOfParallelism", "0"),
                            out intVal))
                        {
                            stmt.DegreeOfParallelism = intVal;
                        }

                        stmt.NonParallelPlanReason = Helper.TryGetAttributeValue(qplan, "NonParallelPlanReason", "N/A");




                        //parameters
                        var paramText = "No Params";
                        // Element finds only a direct child of QueryPlan, while the parameters
                        // inside it are found at any depth.
                        var paramlist = qplan.Element("ParameterList");
                        if (paramlist != null)
                        {

                            var parameters =
                                from param in paramlist.Descendants()
                                where param.Name == "ColumnReference"
                                select param
                                ;
                            if (parameters != null)
                            {
                                paramText = "";
                                foreach (var datum in parameters)
                                {
                                    // Each parameter is stored as the full serialized XML of its
                                    // ColumnReference element.
                                    stmt.CompileTimeParameters.Add(datum.ToString());
                                }

                            }
                        }




                        //add warning if we have any
                        var warnings = qplan.Element("Warnings");
                        if (warnings != null)
                        {
                            // Descendants includes nested elements, so a warning with child
                            // elements adds the parent and each child as separate strings.
                            var warningNodes = warnings.Descendants();
                            if (warningNodes != null)
                            {
                                foreach (var warn in warningNodes)
                                {
                                    stmt.Warnings.Add(warn.ToString());
                                }
                            }
                        }



                        //missing indexes
                        var xmlMissingIndexes = qplan.Element("MissingIndexes");

                        if (xmlMissingIndexes != null)
                        {
                            // Only the first MissingIndexGroup is read, and its Impact value is
                            // copied onto every missing index in that group.
                            var missingIndexGroup = xmlMissingIndexes.Element("MissingIndexGroup");

                            if (missingIndexGroup != null)
                            {
                                var impact = Helper.TryGetAttributeValue(missingIndexGroup, "Impact", "?");

                                var missingIndexes =
                                    from mi in missingIndexGroup.Descendants()
                                    where mi.Name == "MissingIndex"
                                    select mi
                                    ;
                                if (missingIndexes != null)
                                {

                                    foreach (var index in missingIndexes)
                                    {
                                        var mstatIndex = new MissingIndex();
                                        stmt.MissingIndexes.Add(mstatIndex);

                                        mstatIndex.Impact = impact;
                                        mstatIndex.Database = Helper.TryGetAttributeValue(index, "Database", "");
                                        mstatIndex.Schema = Helper.TryGetAttributeValue(index, "Schema", "");
                                        mstatIndex.Table = Helper.TryGetAttributeValue(index, "Table", "");

                                        // Takes the first ColumnGroup whose Usage is EQUALITY; a
                                        // missing Usage attribute casts to null and does not
                                        // match. Each descendant's Name attribute is added as a
                                        // column.
                                        var equalityCols = index
                                            .Descendants("ColumnGroup")
                                            .FirstOrDefault(el => (string)el.Attribute("Usage") == "EQUALITY");

                                        if (equalityCols != null)
                                        {
                                            var equalityColumns = equalityCols.Descendants();
                                            if (equalityColumns != null)
                                            {
                                                foreach (var column in equalityColumns)
                                                {
                                                    mstatIndex.EqualityColumns.Add(Helper.TryGetAttributeValue(column, "Name", ""));
                                                }
                                            }
                                        }


                                        // Same lookup as above, for the column group with
                                        // INEQUALITY usage.
                                        var inequalityCols = index
                                            .Descendants("ColumnGroup")
                                            .FirstOrDefault(el => (string)el.Attribute("Usage") == "INEQUALITY");

                                        if (inequalityCols != null)
                                        {
                                            var inequalityColumns = inequalityCols.Descendants();
                                            if (inequalityColumns != null)
                                            {
                                                foreach (var column in inequalityColumns)
                                                {
                                                    mstatIndex.InequalityColumns.Add(Helper.TryGetAttributeValue(column, "Name", ""));
                                                }
                                            }
                                        }


                                        // Same lookup as above, for the column group with INCLUDE
                                        // usage.
                                        var includeCols = index
                                            .Descendants("ColumnGroup")
                                            .FirstOrDefault(el => (string)el.Attribute("Usage") == "INCLUDE");

                                        if (includeCols != null)
                                        {
                                            var includeColumns = includeCols.Descendants();
                                            if (includeColumns != null)
                                            {
                                                foreach (var column in includeColumns)
                                                {
                                                    mstatIndex.IncludeColumns.Add(Helper.TryGetAttributeValue(column, "Name", ""));
                                                }
                                            }
                                        }
                                    }


                                }
                            }
                        }



                        //make stats info from the optimizer stats usage
                        var statsUsage = qplan.Element("OptimizerStatsUsage");
                        if (statsUsage != null)
                        {

                            // Each descendant of the OptimizerStatsUsage element becomes one
                            // StatisticsInfo entry.
                            var statsInfo = statsUsage.Descendants();
                            if (statsInfo != null)
                            {

                                foreach (var stats in statsInfo)
                                {
                                    try
                                    {
                                        var stat = new StatisticsInfo
                                        {
                                            Database = Helper.TryGetAttributeValue(stats, "Database", ""),
                                            Schema = Helper.TryGetAttributeValue(stats, "Schema", ""),
                                            Table = Helper.TryGetAttributeValue(stats, "Table", ""),
                                            Statistics = Helper.TryGetAttributeValue(stats, "Statistics", "")
                                        };
                                        // When SamplingPercent or ModificationCount is absent or
                                        // not numeric, Parse throws, and the outer catch skips
                                        // only this entry while the rest are still read.
                                        stat.SamplingPercent =
                                            float.Parse(Helper.TryGetAttributeValue(stats, "SamplingPercent", ""));
                                        stat.ModificationCount =
                                            long.Parse(Helper.TryGetAttributeValue(stats, "ModificationCount", ""));

                                        try
                                        {
                                            stat.LastUpdate = Helper.TryGetAttributeValue(stats, "LastUpdate", "");
                                        }
                                        catch (Exception e)
                                        {
                                            _logger.Error(e);
                                        }

                                        stmt.StatsUsage.Add(stat);
                                    }

                                    catch (Exception e)
                                    {
                                        _logger.Error(e);
                                    }
                                }

                            }
                        }
                    }

                    // Collects every RelOp at any depth under the statement, so each nested
                    // operator becomes its own row.
                    var relOps =
                            from relOp in se.Descendants()
                            where relOp.Name.ToString() == "RelOp"
                            select relOp
                            ;

                    foreach (var relOp in relOps)
                    {
                        var dt = new SqlExecutionPlanOperationDt();

                        // The XElement copy constructor makes a deep copy, so removing nested
                        // RelOps from the copy leaves the original tree intact for the outer loop.
                        // The nested elements are gathered into removeList first because removing
                        // them while enumerating Descendants would change the sequence being
                        // walked.
                        var relOpTwo = new XElement(relOp);
                        var relOpTwoRelOps =
                            from chRelOp in relOpTwo.Descendants()
                            where chRelOp.Name.ToString() == "RelOp"
                            select chRelOp;

                        if (relOpTwoRelOps.Any())
                        {
                            var removeList = new List<XElement>();

                            foreach (var opt in relOpTwoRelOps)
                            {
                                removeList.Add(opt);
                            }

                            foreach (var opt in removeList)
                            {
                                opt.Remove();
                            }
                        }

                        // Holds this operator's XML with all nested RelOp elements removed.
                        dt.NodeXmlIncChildren = relOpTwo;
                        dt.PhysicalOperator = Helper.TryGetAttributeValue(relOp, "PhysicalOp", "");
                        dt.LogicalOperator = Helper.TryGetAttributeValue(relOp, "LogicalOp", "");

                        dt.EstimatedExecutionMode = Helper.TryGetAttributeValue(relOp, "EstimatedExecutionMode", "");

                        if (Double.TryParse(Helper.TryGetAttributeValue(relOp, "EstimateIO", "0"),
                            out estRows))
                        {
                            dt.EstimatedIO = estRows;
                        }

                        if (Double.TryParse(Helper.TryGetAttributeValue(relOp, "EstimateRows", "0"),
                            out estRows))
                        {
                            dt.EstimatedRows = estRows;
                        }

                        // Rebind and rewind estimates are read only when the EstimateRebinds
                        // attribute is present.
                        if (relOp.Attribute("EstimateRebinds") != null)
                        {
                            if (Double.TryParse(Helper.TryGetAttributeValue(relOp, "EstimateRebinds", "0"),
                                out estRows))
                            {
                                dt.EstimateRebinds = estRows;
                            }

                            if (Double.TryParse(Helper.TryGetAttributeValue(relOp, "EstimateRewinds", "0"),
                                out estRows))
                            {
                                dt.EstimateRewinds = estRows;
                            }
                        }


                        if (Int32.TryParse(Helper.TryGetAttributeValue(relOp, "AvgRowSize", "0"),
                            out dop))
                        {
                            dt.AvgRowSize = dop;
                        }

                        if (Int32.TryParse(Helper.TryGetAttributeValue(relOp, "NodeId", "0"),
                            out dop))
                        {
                            dt.NodeId = dop;
                        }

                        dt.Parallel = Helper.TryGetAttributeValue(relOp, "Parallel", "");

                        if (Int32.TryParse(Helper.TryGetAttributeValue(relOp, "ParentNodeId", "0"),
                            out dop))
                        {
                            dt.ParentNodeId = dop;
                        }

                        if (Double.TryParse(Helper.TryGetAttributeValue(relOp, "EstimatedTotalSubtreeCost", "0"),
                            out estRows))
                        {
                            dt.EstimatedTotalSubtreeCost = estRows;
                        }

                        if (Double.TryParse(Helper.TryGetAttributeValue(relOp, "EstimateCPU", "0"), out estRows))
                        {
                            dt.EstimatedCPU = estRows;
                        }

                        // Operator cost is the sum of its IO and CPU estimates; for example
                        // 0.003125 + 0.0001581 gives 0.0032831.
                        dt.EstimatedOperatorCost = dt.EstimatedIO + dt.EstimatedCPU;

                        stmt.Operations.Add(dt);
                    }

                    stmt.CalcCosts();

                    // Only statements whose OperatorCount is above zero are kept and added to
                    // batchCost.
                    if (stmt.OperatorCount > 0)
                    {
                        batchCost += stmt.TotalCost;
                        stmts.Add(stmt);
                    }
                }
                stmtSimple = null;

                //calc batch cost % relative to stmt cost as % and costs are unitless so cannot just divide them
                foreach (var stmt in stmts)
                {
                    // Each statement's share is its fraction of the batch total; for example
                    // totals of 3 and 1 give a batchCost of 4 and shares of 0.75 and 0.25. A
                    // batchCost of 0 makes the division 0/0, which gives NaN.
                    stmt.CostRelToBatch = (stmt.TotalCost / batchCost);
                }

                Debug.WriteLine("done GetStatementsFromExePlanString in " + sw.ElapsedMilliseconds +
                                    " , Mem: " + priteZaCommon.Helper.GetCurrentMb() + " Mb");
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                _logger.Error(e);
            }

            // After an exception, this returns the statements gathered before the failure, without
            // their batch shares.
            return stmts;

        }

    }
}
