/*
 * Desktop tables view for an Azure database that adds busy flags, table selection, remembered view
 * rectangles per table and PlantUML schema diagrams. GenerateTableDiagram finds the table's schema
 * by name and schema and builds PlantUML text for it, its related tables and its foreign keys. It
 * then renders that text as PNG through a remote server and writes the file under the local
 * diagram folder. The file name is stored on the schema, so later requests for that table return
 * the cached path. GraphGenIsBusy allows one generation at a time: overlapping calls get an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using priteZaCommon;
using priteZaCommon.Model.Sql;
using quateRo.ViewModel.Sql;
using priteZaCommon.Vm.Azure;
using System.Windows;
using System.IO;
using priteZaCommon.Model.Azure;
using PlantUml.Net;

namespace quateRo.ViewModel.Azure
{
	public class AzureDbTablesDesktopBaseVM : AzureTablesVM, ITablesVM
	{
		private string _controlTitle;
		private bool displayBusyIndicator;
		private bool _isBusyRefreshingData;
		private bool graphGenIsBusy;
		private bool _isChartSelected;
		/// <summary>
		/// Set by SelectTable, which also loads that table's partitions through the base class.
		/// </summary>
		public priteZaCommon.DTO.Sql.Table SelectedTable { get; set; }

		public bool DisplayBusyIndicator
		{
			get => displayBusyIndicator;
			set
			{
				if (displayBusyIndicator == value)
					return;
				displayBusyIndicator = value;
				OnPropertyChanged("DisplayBusyIndicator");
			}
		}
		public bool IsBusyRefreshingData { 
			get => _isBusyRefreshingData;
			set
			{
				if (_isBusyRefreshingData == value)
					return;
				_isBusyRefreshingData = value;
				OnPropertyChanged("IsBusyRefreshingData");
			}
		}
		
		
		
		public bool GraphGenIsBusy
		{
			get => graphGenIsBusy;
			set
			{
				if (graphGenIsBusy == value)
					return;
				graphGenIsBusy = value;
				
				OnPropertyChanged("GraphGenIsBusy");
				
			}
		}
		
		public string ControlTitle => _controlTitle;
		
		public bool IsChartSelected
		{
			get => _isChartSelected;
			set
			{
				if (_isChartSelected == value)
					return;
				_isChartSelected = value;
				OnPropertyChanged("IsChartSelected");
				
				System.Diagnostics.Debug.WriteLine("IsChartSelected: " + value.ToString());
			}
		}
		
		/// <summary>
		/// View rectangles keyed by the table object; SaveTableViewBox adds or overwrites an entry,
		/// and a null table is ignored.
		/// </summary>
		public Dictionary<priteZaCommon.DTO.Sql.Table, Rect> TableViewBoxes { get; set; } = new Dictionary<priteZaCommon.DTO.Sql.Table, Rect>();

		// Ref: https://plantuml.com/
		
		private string _outputFolder = App.LocalAppDataFolder + "/SchemaDiagrams/";
		/// <summary>
		/// Endpoint of the remote PlantUML renderer used by GenerateTableDiagram.
		/// </summary>
		private string _plantUmlUrl = "http://diagrams.example:8080";

		public AzureDbTablesDesktopBaseVM(DesktopAzureDbVM azDbVM) : base(azDbVM)
		{
			_controlTitle      = AzureDb.Name + " > Tables";
			_enabledIconPath   = @"Images\table_multiple.png";
			_disabledIconPath  = @"Images\Greyed\table_multiple_grey.png";
			EnableIcon();

			if (App.IsLiteModeEnabled)
				DisableIcon();
			
			IsChartSelected = false;
		}
		
		public void SetDisplayBusyIndicator(bool busy)
		{
			if(busy)
				DisplayBusyIndicator = true;
			else
				DisplayBusyIndicator = false;
		}

		

		public void SelectTable(priteZaCommon.DTO.Sql.Table table)
		{
			SelectedTable = table;
			
			PopulatePartitionsListForTable(table.ObjectId);
		}
		
		public async Task<string> GenerateTableDiagram(priteZaCommon.DTO.Sql.Table table)
		{
			string returnPath = "";

			// A request arriving while another is rendering returns "" instead of waiting.
			if (GraphGenIsBusy)
			{
				return returnPath;
			}

			GraphGenIsBusy = true;

			try
			{
				TableSchema selectedTable =
					Tables.TableSchemas.FirstOrDefault(x => x.Name == table.Name && x.Schema == table.Schema);

				if (selectedTable == null)
				{
					Debug.WriteLine("How??");
					GraphGenIsBusy = false;
					return returnPath;
				}

				// A stored file name means this table was rendered before, so the path is returned
				// without contacting the renderer, even if the file has since been removed.
				if (!string.IsNullOrEmpty(selectedTable.DiagramFileName))
				{
					GraphGenIsBusy = false;
					return _outputFolder + selectedTable.DiagramFileName;
				}

				// Preamble of PlantUML theme settings and procedures; the table blocks and
				// relation lines are appended after it.
				string plantUmlCode = @"!theme plain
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
				RendererFactory rendererFactory = new RendererFactory();
				IPlantUmlRenderer renderer = rendererFactory.CreateRenderer(new PlantUmlSettings
				{
					RenderingMode = RenderingMode.Remote,
					RemoteUrl = this._plantUmlUrl
				});

				plantUmlCode += Helper.GetPlantTable(selectedTable);

				foreach (TableSchema relatedTable in selectedTable.RelatedTables)
				{
					plantUmlCode += Helper.GetPlantTable(relatedTable);
				}

				foreach (SqlForeignKey fk in selectedTable.ForeignKeys)
				{
					// A key side not found among the related tables is taken to be the selected
					// table itself, which covers keys that point back into it.
					TableSchema pkTable = selectedTable.RelatedTables.FirstOrDefault(x => x.Name == fk.PK_Table && x.Schema == fk.PK_Schema);
					if (pkTable == null)
						pkTable = selectedTable;
					
					TableSchema fkTable = selectedTable.RelatedTables.FirstOrDefault(x => x.Name == fk.FK_Table && x.Schema == fk.FK_Schema);
					if (fkTable == null)
						fkTable = selectedTable;
					
					// Each key adds one line; e.g. tables with Ids t1 and t2, columns Id and
					// OrderId and constraint FK_X give "t1::Id  ||--o{ t2::OrderId : FK_X", where
					// the doubled braces write a single brace.
					plantUmlCode += $"\n{pkTable.Id}::{fk.PK_Column}  ||--o{{ {fkTable.Id}::{fk.FK_Column} : {fk.Constraint_Name}";
				}

				
				System.Diagnostics.Debug.WriteLine(plantUmlCode);

				// E.g. server srv, database db1 and table dbo.Orders give srv.db1.dbo.Orders.png.
				string diagramFileName = $"{AzureDb.ParentAzureServer.Name}.{AzureDb.Name}.{selectedTable.Schema}.{selectedTable.Name}.png";

				returnPath = _outputFolder + diagramFileName;
				
				var renderedData = await renderer.RenderAsync(plantUmlCode, OutputFormat.Png);
				// File.WriteAllBytes throws if the folder is missing, which lands in the catch and
				// yields ""; the file name is recorded only after the write succeeds.
				File.WriteAllBytes(returnPath, renderedData);
				selectedTable.DiagramFileName = diagramFileName;
			}
			catch (Exception ex)
			{
				// Failures are logged and give back "", and execution still reaches the reset of
				// the busy flag below.
				Console.WriteLine(ex);
				returnPath = "";
			}

			GraphGenIsBusy = false;

			return returnPath;
		}

		public void SaveTableViewBox(priteZaCommon.DTO.Sql.Table table, Rect rect)
		{
			if (table == null) return;
			bool res = TableViewBoxes.ContainsKey(table);
			if (res)
			{
				TableViewBoxes[table] = rect;
			}
			else
			{
				TableViewBoxes.Add(table, rect);
			}
		}

		/// <summary>
		/// These explicit ITablesVM members only forward to the base class implementations.
		/// </summary>
		void ITablesVM.PopulatePartitionsListForTable(int objectid)
		{
			base.PopulatePartitionsListForTable(objectid);
		}

		System.Collections.Generic.List<priteZaCommon.DTO.Sql.Table> ITablesVM.GetTableList()
		{
			return base.GetTableList();
		}

		System.Collections.Generic.List<priteZaCommon.DTO.Sql.Partition> ITablesVM.GetTablesPartitionList()
		{
			return base.GetTablesPartitionList();
		}
	}
}
