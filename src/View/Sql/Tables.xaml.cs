/*
 * Shows database tables in a grid and a treemap, along with the partitions, schema columns and a
 * generated diagram image for the selected table. Data comes from an ITablesVM taken from
 * DataContext. Refresh reloads the view model, fills both table views and selects the first row
 * when no table is selected yet. Selecting a table saves the previous table's zoom box, has the
 * view model select and diagram the new table, then shows the image and restores any zoom box
 * saved for it. Grid layouts are loaded once through LoadUi and saved through PersistUi.
 */
namespace quateRo.View.Sql
{
	using System.Diagnostics;
	using System.Windows.Input;
	using Ab2d.Controls;
	using Infragistics.Controls.Grids;
	using quateRo.ViewModel;
	using priteZaCommon.DTO.Sql;
	using NLog;
	using System;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media.Imaging;

	/// <summary>
	/// Interaction logic for Tables.xaml
	/// </summary>
	public partial class Tables : UserControl
	{
		/// <summary>
		/// Raised just before the view model reloads its data, with null event args.
		/// </summary>
		public event EventHandler QueryScanStarted;

		/// <summary>
		/// Raised once RefreshData has finished, before the grids are rebound.
		/// </summary>
		public event EventHandler QueryScanComplete;

		/// <summary>
		/// Set only when DataContext changes; a null context leaves it null, and a context of any
		/// other type throws on the cast.
		/// </summary>
		private ITablesVM _vm;
		public System.ComponentModel.BackgroundWorker BgWorker { get; }
		private static Logger _logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Makes LoadUi apply saved layouts only once per control instance.
		/// </summary>
		private bool _persistedLayoutLoaded;
		private string _diagramOutputFolder;

		public Tables()
		{
			BgWorker = new System.ComponentModel.BackgroundWorker();
			// The trailing slash lets a diagram file name be appended directly when opening a
			// diagram.
			_diagramOutputFolder = App.LocalAppDataFolder + "/SchemaDiagrams/";
			InitializeComponent();
		}

		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			_vm = (ITablesVM)e.NewValue;
		}

		private void RadioButtonTablesGrid_Checked(object sender, RoutedEventArgs e)
		{
			// Feature use is counted only once a view model is present.
			if (DataContext is ITablesVM)
			{
				App.AddFeatureUse("TablesGridRadio");
			}

			// Skips the label changes if the named grid field has not been assigned yet.
			if (dataGridTables != null)
			{
				HeatMapLabel.Visibility = Visibility.Collapsed;
				NoTreeViewLabel.Visibility = Visibility.Collapsed;
			}
		}

		private void RadioButtonTablesGrid_Unchecked(object sender, RoutedEventArgs e)
		{
			if (_vm == null)
			{
				return;
			}

			App.AddFeatureUse("TablesTreemapRadio");

			try
			{
				// A null list and an empty list both show the no-treemap label, because
				// items?.Count > 0 is false for null.
				var items = _vm.GetTableList();
				if (items?.Count > 0)
				{
					NoTreeViewLabel.Visibility = Visibility.Collapsed;
				}
				else
				{
					NoTreeViewLabel.Visibility = Visibility.Visible;
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
			}
		}

		public async Task Refresh()
		{
			if (DataContext == null)
			{
				return;
			}

			QueryScanStarted?.Invoke(this, null);
			await _vm.RefreshData();
			QueryScanComplete?.Invoke(this, null);
			// Both views are bound to the same table list.
			TablesTreemap.ItemsSource = _vm.GetTableList();
			dataGridTables.ItemsSource = _vm.GetTableList();

			// Auto-selects the first row only when nothing is selected. SelectActiveTable is not
			// awaited, so Refresh can return before the diagram is ready.
			if (_vm.SelectedTable == null && dataGridTables.Rows.Count > 0)
			{
				dataGridTables.Rows[0].IsSelected = true;
				dataGridTables.ActiveItem = dataGridTables.Rows[0].Data;
				SelectActiveTable();
			}
		}

		private async void Refresh_Click(object sender, RoutedEventArgs e)
		{
			App.AddFeatureUse("TablesRefresh");
			await Refresh();
		}

		private async Task SelectActiveTable()
		{
			App.AddFeatureUse("TablesSelectActiveTable");

			try
			{
				if (dataGridTables.ActiveItem != null)
				{
					// Clears the old diagram first, so it stays blank if generation returns no
					// file or throws.
					DiagramImage.Source = null;
					var table = (Table)dataGridTables.ActiveItem;
					// This must be read before SelectTable replaces it, so the current view box is
					// stored under the table it belonged to.
					var previousTable = _vm.SelectedTable;

					// save previously selected active item zoom level
					_vm.SaveTableViewBox(previousTable, ZoomPanel1.Viewbox);

					_vm.SelectTable(table);
					dataGridPartitions.ItemsSource = _vm.GetTablesPartitionList();
					// Nulling the source first makes the grid rebind even if the same column
					// collection is assigned again.
					dataGridTableSchema.ItemsSource = null;
					dataGridTableSchema.ItemsSource = table.TableSchema.Columns;

					// Generate and display table diagram
					var imageFileName = await _vm.GenerateTableDiagram(table);

					// With no image file, the image stays cleared and the zoom panel is left
					// untouched.
					if (string.IsNullOrWhiteSpace(imageFileName))
					{
						return;
					}

					var logo = new BitmapImage(new Uri(imageFileName));
					logo.CacheOption = BitmapCacheOption.OnLoad;
					logo.Freeze();
					DiagramImage.Source = logo;

					// force canvas refresh
					ZoomPanel1.ZoomMode = ZoomPanel.ZoomModeType.Rectangle;
					ZoomPanel1.ZoomMode = ZoomPanel.ZoomModeType.Move;

					// The zoom panel is reset to its default view, so a table with no saved box
					// shows the whole diagram.
					ZoomPanel1.IsViewboxLimited = false;
					ZoomPanel1.ResetNow();

					// restore last zoom state
					if (_vm.TableViewBoxes.ContainsKey(table))
					{
						// View boxes are stored untyped and cast back to Rect here.
						ZoomPanel1.Viewbox = (System.Windows.Rect)_vm.TableViewBoxes[table];
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error generating table diagram");
			}
		}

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
			// Select-all sets the copy type that later copy commands pass to the helper.
			App.GridCopyType = UIHelper.GridSelectAll(sender);
		}

		private void dataGridTables_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Clicking the grid switches copying back to selected cells and reselects the table.
			App.GridCopyType = GridClipboardCopyType.SelectedCells;
			SelectActiveTable();
		}

		private void dataGridTables_KeyDown(object sender, KeyEventArgs e)
		{
			App.GridCopyType = GridClipboardCopyType.SelectedCells;
			// Any key, not only navigation keys, triggers a reselection and diagram generation.
			SelectActiveTable();
		}

		private void DataGrid_CSV_Click(object sender, EventArgs e)
		{
			UIHelper.CopyGridToCsvFile(sender, "Tables", "csv");
		}

		private void DataGrid_Excel_Click(object sender, EventArgs e)
		{
			// The same export helper is used here, with only the extension changed.
			UIHelper.CopyGridToCsvFile(sender, "Tables", "xlsx");
		}

		private void dataGridPartitions_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			App.GridCopyType = GridClipboardCopyType.SelectedCells;
		}

		private void DataGrid_ExportFolder_Click(object sender, EventArgs e)
		{
			Helper.ViewExportFileFolder();
		}

		public void LoadUi()
		{
			// Layouts load only when the PersistGridUi setting is on, and only on the first call.
			if (_persistedLayoutLoaded || !Properties.Settings.Default.PersistGridUi)
			{
				return;
			}

			_persistedLayoutLoaded = true;
			// These keys must match the ones PersistUi saves under.
			App.LoadDataGridSettings(dataGridTables, "tables-tables");
			App.LoadDataGridSettings(dataGridPartitions, "tables-partitions");
		}

		internal void PersistUi()
		{
			App.SaveDataGridSettings(dataGridTables, "tables-tables");
			App.SaveDataGridSettings(dataGridPartitions, "tables-partitions");
		}

		private void tabControlTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
		}

		private void OpenDiagramFileButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				App.AddFeatureUse("OpenDiagramFile");

				if (_vm.SelectedTable == null)
				{
					return;
				}

				// The path is the diagram folder plus the selected table's diagram file name; any
				// failure to start it is logged.
				var path = _diagramOutputFolder + _vm.SelectedTable.TableSchema.DiagramFileName;
				Process.Start(path);
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
			}
		}

		private void OpenDiagramFolderButton_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				App.AddFeatureUse("OpenDiagramFolder");
				Process.Start(_diagramOutputFolder);
			}
			catch (Exception ex)
			{
				_logger.Error(ex);
			}
		}

		private void ZoomPanel1_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Only records feature use; the wheel event itself is left for the zoom panel.
			App.AddFeatureUse("TableDiagramZoom");
		}

		private void dataGridTables_MouseMove(object sender, MouseEventArgs e)
		{
			// The helper receives the current cursor and returns the cursor to show for the cell
			// under the mouse.
			this.Cursor = UIHelper.SetXamGridHandCellCursor(e.OriginalSource, this.Cursor);
		}

		private void dataGridTables_MouseLeave(object sender, MouseEventArgs e)
		{
			this.Cursor = System.Windows.Input.Cursors.Arrow;
		}
	}
}
