/*
 * Exposes one SQL database's tables to the UI and renders a PlantUML relationship diagram for a
 * chosen table. RefreshData fills the shared Tables model, either from the connected service or
 * straight from the server. The grid, partition lists and diagram code all read that model
 * afterwards. GenerateTableDiagram builds PlantUML text from the table, its related tables and
 * foreign keys, then sends it to a remote renderer. The resulting PNG is cached in a local folder
 * and its path returned. Two busy flags keep a refresh or diagram render from starting while one
 * is still running.
 */
using priteZaCommon;
using priteZaCommon.DTO;
using priteZaCommon.DTO.Sql;
using priteZaCommon.Helpers;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using NLog;
using PlantUml.Net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using File = System.IO.File;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TimeSpan = System.TimeSpan;


namespace quateRo.ViewModel.Sql
{
    public class TablesVM : TreeViewItemVM, ITablesVM
    {
        /// <summary>
        /// Database whose name and parent server supply the Tables connection details, the service
        /// request arguments and the diagram file name.
        /// </summary>
        protected SqlDb _sqlDb;
        private string _controlTitle;
        private bool displayBusyIndicator;
        /// <summary>
        /// Remote endpoint handed to the PlantUML renderer; diagrams are never rendered locally.
        /// </summary>
        private string _plantUmlUrl = "http://diagrams.example:8080";
        /// <summary>
        /// Folder where rendered PNGs are written and later looked up by each table's
        /// DiagramFileName.
        /// </summary>
        private string _outputFolder = App.LocalAppDataFolder + "/SchemaDiagrams/";


        /// <summary>
        /// Set while RefreshData runs, so a second call returns at once instead of loading twice.
        /// </summary>
        private bool _isBusyRefreshingData;
        private bool _isBusyGraphGen;
        private bool _showMiniMap = true;


        /// <summary>
        /// Replaced on every GenerateTableDiagram call and set to cancel six seconds after
        /// creation.
        /// </summary>
        public CancellationTokenSource PlantUmlCancellationToken { get; set; }

        public Table SelectedTable { get; set; }

        /// <summary>
        /// Raises PropertyChanged only when the value actually changes; the other flag properties
        /// below follow the same pattern.
        /// </summary>
        public bool DisplayBusyIndicator
        {
            get => displayBusyIndicator;
            set
            {
                if (displayBusyIndicator == value)
                    return;
                displayBusyIndicator = value;
                OnPropertyChanged();
            }
        }


        public bool ShowMiniMap
        {
            get => _showMiniMap;
            set
            {
                if (_showMiniMap == value)
                    return;
                _showMiniMap = value;
                OnPropertyChanged();
            }
        }


        public bool IsBusyRefreshingData
        {
            get => _isBusyRefreshingData;
            set
            {
                if (_isBusyRefreshingData == value)
                    return;
                _isBusyRefreshingData = value;
                OnPropertyChanged();
            }
        }

        public bool IsBusyGraphGen
        {
            get => _isBusyGraphGen;
            set
            {
                if (_isBusyGraphGen == value)
                    return;
                _isBusyGraphGen = value;
                OnPropertyChanged();
            }
        }

        public Tables Tables { get; set; }

        /// <summary>
        /// Title of the control that will be displayed in the UI
        /// </summary>
        public string ControlTitle
        {
            get
            {
                return _controlTitle;
            }
        }


        /// <summary>
        /// Keyed by Table; SaveTableViewBox overwrites an existing entry rather than adding a
        /// duplicate key.
        /// </summary>
        public Dictionary<Table, Rect> TableViewBoxes { get; set; } = new Dictionary<Table, Rect>();


        public DataTable TableListDt;

        /// <summary>
        /// Datagrid
        ///   - Populate all tables
        ///   - When a table is picked, populate the related tables
        ///
        /// Diagram:
        ///    - Picked table
        ///    - Related table
        /// </summary>
        public TablesVM() : base(null, true) { }
        /// <summary>
        /// If sqlDb is null, the first check logs it and the following property access throws. The
        /// catch then logs that too and Tables stays null, which RefreshData and the list getters
        /// treat as having nothing to show.
        /// </summary>
        public TablesVM(SqlDb sqlDb)
            : base(null, true, "Images\\table_multiple.png", "Images\\Greyed\\table_multiple_grey.png", App.IsLiteModeEnabled)
        {
            try
            {
                if (sqlDb == null)
                {
                    _logger.Error("TablesVM: sqlDb is null");
                }
                if (sqlDb.ParentSqlServer == null)
                {
                    _logger.Error("TablesVM: sqlDb.ParentSqlServer is null");
                }
                if (sqlDb.Name == null)
                {
                    _logger.Error("TablesVM: sqlDb.Name is null");
                }

                // Tables is built from the database name, the server connection string and
                // ProductYear, so the model is bound to this one database.
                this._sqlDb = sqlDb;
                Tables = new Tables(sqlDb.Name, sqlDb.ParentSqlServer.ConnectionString, sqlDb.ParentSqlServer.ProductYear);
                _controlTitle = sqlDb.Name + " > Tables";
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Falls back to a fixed placeholder when the parameterless constructor was used and no
        /// database is set.
        /// </summary>
        public string Name
        {
            get
            {
                if (_sqlDb != null)
                {
                    return _sqlDb.Name;
                }
                return "StartupTimeTemp";
            }
        }

        /// <summary>
        /// Set after either loading path finishes, including when a service exception was only
        /// reported to the UI.
        /// </summary>
        public bool HasRefreshed = false;

        public async Task RefreshData()
        {
            if (Tables == null)
                return;

            // Re-entry guard; the finally block below always clears the flag, even on the early
            // return for a failed service response.
            if (IsBusyRefreshingData)
                return;

            IsBusyRefreshingData = true;
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();


                if (App.IsConnectedToPriteZaService)
                {
                    try
                    {
                        // Service table requests get a three minute timeout; the finally block
                        // puts it back to one minute whether the call succeeds or fails.
                        App.PriteZaServerProxy.SetProxyTimeout(TimeSpan.FromMinutes(3));
                        ServiceResponse<TablesResponse> response = await App.PriteZaServerProxy.Service.RequestTables(_sqlDb.ParentSqlServer.Name, _sqlDb.Name);
                        if (!response.Succeeded)
                        {
                            AddErrorToUi($"Error requesting tables from service: {response.StatusMessage}");
                            // Returns without setting HasRefreshed or tracking the metric, but the
                            // outer finally still clears IsBusyRefreshingData.
                            return;
                        }
                        TablesResponse data = response.Data;
                        // Related tables are computed only after the service data is loaded,
                        // because they depend on it.
                        Tables.SetDataFromService(data);
                        Tables.CalculateRelatedTables();
                    }
                    catch (Exception ex)
                    {
                        // The exception is shown in the UI and swallowed, so execution continues
                        // to set HasRefreshed.
                        AddErrorToUi(ex);
                    }
                    finally
                    {
                        App.PriteZaServerProxy.SetProxyTimeout(TimeSpan.FromMinutes(1));
                    }

                }
                else
                {
                    await Tables.RefreshData();
                }

                HasRefreshed = true;
                // Only refreshes slower than ten seconds are reported; for example 12.4 seconds is
                // tracked and 9.9 is not.
                if (sw.Elapsed.TotalSeconds > 10)
                {
                    App.TrackMetric("Slow Service.RequestTables (secs)", sw.Elapsed.TotalSeconds);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            finally
            {
                IsBusyRefreshingData = false;
            }
        }


        public void SaveTableViewBox(Table table, Rect rect)
        {
            if (table == null) return;

            bool isFound = TableViewBoxes.ContainsKey(table);

            if (isFound)
            {
                TableViewBoxes[table] = rect;
            }
            else
            {
                TableViewBoxes.Add(table, rect);
            }
        }

        /// <summary>
        /// Returns the PNG path, or an empty string if a render is already running, the table is
        /// unknown, nothing is rendered, or rendering fails or times out.
        /// </summary>
        public async Task<string> GenerateTableDiagram(Table table)
        {
            string returnPath = "";
            if (IsBusyGraphGen) return returnPath;
            IsBusyGraphGen = true;
            PlantUmlCancellationToken = new CancellationTokenSource();
            PlantUmlCancellationToken.CancelAfter(TimeSpan.FromSeconds(6));

            try
            {
                // The table is matched by name and schema, because the same name can exist in
                // several schemas.
                TableSchema currentTable = Tables.TableSchemas.FirstOrDefault(x => x.Name == table.Name && x.Schema == table.Schema);
                if (currentTable == null)
                {
                    Debug.WriteLine("How??");
                    IsBusyGraphGen = false;
                    return returnPath;
                }

                // A cached file is reused only if it still exists on disk. A name kept from a
                // failed render fails this check, so the diagram is rendered again.
                if (!string.IsNullOrEmpty(currentTable.DiagramFileName))
                {
                    string returnDiagramPath = _outputFolder + currentTable.DiagramFileName;
                    if (File.Exists(returnDiagramPath))
                    {
                        IsBusyGraphGen = false;
                        return returnDiagramPath;
                    }
                }

                // Preamble defining PlantUML procedures for schemas, tables, views and key or
                // column rows; the table text added below is appended after it.
                string diagram = @"!theme plain
hide empty methods

!procedure $schema($name, $slug)
package ""$name"" as $slug <<Rectangle>>
!endprocedure

!procedure $table($name, $slug)
entity ""<b>$name</b>"" as $slug << (T, Orange) table >>
!endprocedure

!procedure $view($name, $slug)
entity ""<b>$name</b>"" as $slug << (V, Aquamarine) view >>
!endprocedure

!procedure $pk($name)
<color:#GoldenRod><&key></color> <b>$name</b>
!endprocedure

!procedure $fk($name)
<color:#Silver><&key></color> $name
!endprocedure

!procedure $column($name)
{field} <color:#White><&media-record></color> $name
!endprocedure

";
                var renderer = new RendererFactory();

                var idealRenderer = renderer.CreateRenderer(new PlantUmlSettings
                {
                    RenderingMode = RenderingMode.Remote,
                    RemoteUrl = _plantUmlUrl
                });


                diagram += Helper.GetPlantTable(currentTable);

                // Each related table is drawn as its own entity next to the selected one.
                foreach (TableSchema relatedTable in currentTable.RelatedTables)
                {
                    diagram += Helper.GetPlantTable(relatedTable);
                }

                foreach (SqlForeignKey fk in currentTable.ForeignKeys)
                {
                    // The primary side is looked up among the related tables by name and schema;
                    // if it is not found, the selected table itself is used.
                    var primaryTable = currentTable.RelatedTables.FirstOrDefault(x => x.Name == fk.PK_Table && x.Schema == fk.PK_Schema);
                    if (primaryTable == null)
                    {
                        primaryTable = currentTable;
                    }

                    var foreignTable = currentTable.RelatedTables.FirstOrDefault(x => x.Name == fk.FK_Table && x.Schema == fk.FK_Schema);
                    if (foreignTable == null)
                    {
                        foreignTable = currentTable;
                    }

                    // Each foreign key becomes one one-to-many line, for example "T1::Id  ||--o{
                    // T2::OrderId : FK_Orders", with the primary key column on the left.
                    diagram += "\n" + primaryTable.Id + "::" + fk.PK_Column + "  ||--o{ " + foreignTable.Id + "::" + fk.FK_Column + " : " + fk.Constraint_Name;
                }
                Debug.WriteLine(diagram);



                // The name is set before rendering. For server "HOST\SQL01", database Sales, table
                // dbo.Orders it becomes "HOST.SQL01.Sales.dbo.Orders.png", and replacing the
                // backslash keeps the instance name from creating a subfolder.
                currentTable.DiagramFileName = _sqlDb.ParentSqlServer.Name.Replace('\\', '.') + "." + _sqlDb.Name + "." + currentTable.Schema + "." + currentTable.Name + ".png";
                returnPath = _outputFolder + currentTable.DiagramFileName;

                // Rendering uses the token created above, so a render still running after six
                // seconds ends in the OperationCanceledException handler.
                byte[] bytes = await idealRenderer.RenderAsync(diagram, OutputFormat.Png, PlantUmlCancellationToken.Token);
                // An empty result is treated as a failure and nothing is written to disk.
                if (bytes.Length == 0)
                {
                    _logger.Error("Error rendering table diagram from plantuml. No bytes returned.");
                    IsBusyGraphGen = false;
                    return "";
                }

                // The output folder is created on first use, just before the first write.
                if (!Directory.Exists(_outputFolder))
                {
                    _logger.Info("Creating diagrams output folder: " + _outputFolder);
                    Directory.CreateDirectory(_outputFolder);
                }

                File.WriteAllBytes(returnPath, bytes);
            }
            catch (OperationCanceledException eoc)
            {
                // A timeout is only logged; the caller gets an empty path and IsBusyGraphGen is
                // cleared below.
                _logger.Error(eoc, "Timeout rendering table diagram from plantuml. Container issue?");
                returnPath = "";
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error rendering table diagram from plantuml (not timeout). Container issue?");
                returnPath = "";
            }

            IsBusyGraphGen = false;
            return returnPath;
        }

        #region Helpers


        /// <summary>
        /// Setting the selection also reloads the partition list for that table's object id.
        /// </summary>
        public void SelectTable(Table table)
        {
            SelectedTable = table;
            PopulatePartitionsListForTable(table.ObjectId);
        }
        public void PopulatePartitionsListForTable(int objectid)
        {
            Tables.PopulatePartitionsListForTable(objectid);
        }

        /// <summary>
        /// Returns an empty list rather than null when Tables was never created, so callers can
        /// bind the result directly.
        /// </summary>
        public List<Table> GetTableList()
        {
            if (Tables != null)
            {
                return Tables.TableList;
            }
            else
            {
                return new List<Table>();
            }
        }
        public List<Partition> GetTablesPartitionList()
        {
            if (Tables != null)
            {
                return Tables.TablesPartitionList;
            }
            else
            {
                return new List<Partition>();
            }
        }

        public void SetDisplayBusyIndicator(bool busy)
        {
            if (busy)
                DisplayBusyIndicator = true;
            else
                DisplayBusyIndicator = false;
        }
        #endregion



    }
}
