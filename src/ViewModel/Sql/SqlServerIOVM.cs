/*
 * Backs the IO view of one SQL Server: a collection of the server's database files, a flat list of
 * FileTreeNode rows, and one child tree node per host drive. All of these are taken from
 * SqlServerVM.ServerModel each time RefreshData runs. SyncDrives rebuilds the drive nodes when the
 * drive count changes, and RemoveDrives tears them down; Dispose also calls RemoveDrives before
 * dropping the server reference. A pair of methods flips the group-by-drive button between two
 * text and icon states. When not connected to the service, the constructor also builds the text of
 * a query listing every database file with its IO stall figures.
 */
using priteZaCommon.DTO.Sql;
using priteZaCommon.Interfaces;
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using NLog;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows.Threading;
using ConnectionInfo = priteZaCommon.DTO.ConnectionInfo;

namespace quateRo.ViewModel.Sql
{
    /// <summary>
    /// A flat copy of one database file for display, with the total IO figure held as text.
    /// </summary>
    public class FileTreeNode
    {
        public FileTreeNode()
        { }
        public string Name { get; set; }
        public string DatabaseName { get; set; }
        public decimal SizeMb { get; set; }
        public string TotalIoMs { get; set; }
        public string MaxSize { get; set; }
        public string Growth { get; set; }
        public string TypeDesc { get; set; }
    }

    public class SqlServerIOVM : TreeViewItemVM
    {
        public List<SqlServerPhysicalDriveVM> PhysicalDriveVMs;
        public List<SqlServerLogicalDriveVM> LogicalDriveVMs;

        private int perfmonCountersRefershCount;


        private readonly Dispatcher _dispatcher;


        private string _queryFiles;

        public string ControlTitle { get; set; }

        public SqlServerVMDt SqlServerVM { get; set; }
        public DataTable FileListDt { get; set; }
        public List<File> FileList;
        public List<FileTreeNode> FileTreeNodes { get; set; }

        public ObservableCollection<File> FilesCollection { get; set; } = new ObservableCollection<File>();

        /// <summary>
        /// Each icon path pairs with a button text: the link icon with Group By Drives, and the
        /// drive icon with UnGroup By Drive.
        /// </summary>
        string _driveLinkIconPath = @"~\..\Images\drive_link.png";
        string _driveIconPath = @"pack://application:,,,/quateRo;component/Images/drive.png";
        string _groupButtonUngroupedText = "Group By Drives";
        string _groupButtonGroupedText = "UnGroup By Drive";

        string _groupDriveButtonIconPath;
        string _groupDriveButtonText;

        public string GroupDriveButtonIconPath
        {
            get { return _groupDriveButtonIconPath; }
            set
            {
                if (value != _groupDriveButtonIconPath)
                {
                    _groupDriveButtonIconPath = value;
                    OnPropertyChanged("GroupDriveButtonIconPath");
                }
            }
        }
        public string GroupDriveButtonText
        {
            get { return _groupDriveButtonText; }
            set
            {
                if (value != _groupDriveButtonText)
                {
                    _groupDriveButtonText = value;
                    OnPropertyChanged("GroupDriveButtonText");
                }
            }
        }

        /// <summary>
        /// Leaves SqlServerVM and the drive lists null, so RefreshData and Dispose need an instance
        /// built by the other constructor.
        /// </summary>
        public SqlServerIOVM() : base(null, true, null, null, false) { }

        public SqlServerIOVM(SqlServerVMDt sqlServerVM)
            : base(null, true, "Images\\page_copy.png", "Images\\Greyed\\page_copy_grey.png", App.IsLiteModeEnabled)
        {
            this.SqlServerVM = sqlServerVM;
            ControlTitle = sqlServerVM.ServerModel.DisplayName;
            GroupDriveButtonIconPath = _driveLinkIconPath;
            GroupDriveButtonText = _groupButtonUngroupedText;


            // Captures the dispatcher of the thread running the constructor; CurrentDispatcher
            // creates one for that thread if it has none.
            _dispatcher = Dispatcher.CurrentDispatcher;
            PhysicalDriveVMs = new List<SqlServerPhysicalDriveVM>();
            LogicalDriveVMs = new List<SqlServerLogicalDriveVM>();

            FileListDt = new DataTable("");
            FileList = new List<File>();

            if (!App.IsConnectedToPriteZaService)
            {
                PopulateSqlQueries();
            }
        }

        /// <summary>
        /// RemoveDrives runs first because it reads SqlServerVM to unhook each drive's handler.
        /// </summary>
        public override void Dispose()
        {
            RemoveDrives();
            this.SqlServerVM = null;
        }

        /// <summary>
        /// Disposes the drive nodes and takes them out of Children, where they are the only nodes.
        /// </summary>
        private void RemoveDrives()
        {
            foreach (SqlServerPhysicalDriveVM d in PhysicalDriveVMs)
            {
                if (d != null) { SqlServerVM.DataRefreshed -= d.UpdateCollectionsFomService; d.Dispose(); }
            }

            // Drops Children[0] once per physical drive. This relies on drives sitting at the
            // front of Children, physical ones first, as SyncDrives adds them. With 2 physical and
            // 3 logical drives, this loop removes 2 children and the next loop removes 3.
            while (PhysicalDriveVMs.Count > 0)
            {
                var tvi = Children[0];
                Children.Remove(tvi);
                PhysicalDriveVMs.RemoveAt(0);
                tvi = null;
            }

            foreach (SqlServerLogicalDriveVM d in LogicalDriveVMs)
            {
                if (d != null)
                {
                    SqlServerVM.DataRefreshed -= d.UpdateCollectionsFomService;
                    d.Dispose();
                }
            }

            while (LogicalDriveVMs.Count > 0)
            {
                TreeViewItemVM tvi = Children[0];
                Children.Remove(tvi);
                LogicalDriveVMs.RemoveAt(0);
                tvi = null;
            }
        }

        /// <summary>
        /// Keeps one child node per host drive, physical drives first, from the drive counters the
        /// server model holds: perfmon's when direct, the service's when connected. The nodes are
        /// rebuilt when the number of drives changes; in service mode each then updates itself on
        /// every refresh of the server.
        /// </summary>
        private void SyncDrives()
        {
            var physical = SqlServerVM.ServerModel.PhysicalDriveCounters.Where(x => !x.DriveName.Contains("Total")).ToList();
            var logical = SqlServerVM.ServerModel.LogicalDriveCounters.Where(x => !x.DriveName.Contains("Total")).ToList();
            // Only the counts are compared, so if one drive is swapped for another and the totals
            // stay the same, the existing nodes are kept.
            if (physical.Count == PhysicalDriveVMs.Count && logical.Count == LogicalDriveVMs.Count)
                return;

            RemoveDrives();
            // Clears anything RemoveDrives left in Children, so only drive nodes remain.
            Children.Clear();
            bool service = App.IsConnectedToPriteZaService;
            foreach (var d in physical)
                PhysicalDriveVMs.Add(service ? new SqlServerPhysicalDriveVM(this, d.DriveName) : new SqlServerPhysicalDriveVM((PhysicalDriveCounterInfo)d));
            foreach (var d in logical)
                LogicalDriveVMs.Add(service ? new SqlServerLogicalDriveVM(SqlServerVM.SqlDrivesVm, d.DriveName) : new SqlServerLogicalDriveVM((LogicalDriveCounterInfo)d));
            if (service)
            {
                // Handlers are hooked only in service mode, and RemoveDrives unhooks them before
                // the next rebuild or on Dispose.
                PhysicalDriveVMs.ForEach(d => SqlServerVM.DataRefreshed += d.UpdateCollectionsFomService);
                LogicalDriveVMs.ForEach(d => SqlServerVM.DataRefreshed += d.UpdateCollectionsFomService);
            }

            Children.AddRange(PhysicalDriveVMs);
            Children.AddRange(LogicalDriveVMs);
        }

        public void ReSetDriveGroupButton()
        {
            GroupDriveButtonText = _groupButtonUngroupedText;
            GroupDriveButtonIconPath = _driveLinkIconPath;
        }

        public void SetDriveGroupButton()
        {
            GroupDriveButtonText = _groupButtonGroupedText;
            GroupDriveButtonIconPath = _driveIconPath;
        }

        public void RefreshData()
        {
            // ControlTitle is refreshed from the model's display name but raises no change event.
            ControlTitle = SqlServerVM.ServerModel.DisplayName;

            // Adds files not yet present by name and database, so each pair appears once. Entries
            // are never removed here, and an existing match is not replaced.
            foreach (var f in SqlServerVM.ServerModel.Files)
            {
                if (!FilesCollection.Any(x => x.Name == f.Name && x.DatabaseName == f.DatabaseName))
                {
                    FilesCollection.Add(f);
                }
            }

            // Rebuilt from scratch on each refresh with no change event, so a view must read
            // FileTreeNodes again to see the new list.
            FileTreeNodes = new List<FileTreeNode>();
            foreach (var x in SqlServerVM.ServerModel.Files)
            {
                FileTreeNode file = new FileTreeNode();
                file.Name = x.Name;
                file.DatabaseName = x.DatabaseName;
                file.SizeMb = x.SizeMb;
                file.TotalIoMs = x.TotalIo.ToString();
                file.MaxSize = x.MaxSize;
                file.Growth = x.Growth;
                file.TypeDesc = x.TypeDesc;

                FileTreeNodes.Add(file);
            }

            SyncDrives();
        }

        private void PopulateSqlQueries()
        {
            // In the query, size and max_size are counted in 8 KB pages, so dividing by 128 gives
            // megabytes. A max_size of 0 reads No Growth and -1 reads Unlimited, and growth gets a
            // % or Mb suffix according to is_percent_growth. The LEFT JOIN keeps files with no IO
            // stats; their stall times become 0 and their read and write counts 1.
            _queryFiles = string.Format(@"--" + App.AppTitleShort + @" Software
                                      
                   USE master
                SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED
                select mf.database_id
                , mf.file_id
	            , name	            
	            , type_desc	            
	            , state_desc	           
	            , convert(numeric(18,2),(size)/128) as size_mb
	            , case 
		            when max_size = 0 then 'No Growth'
		            when max_size = -1 then 'Unlimited'
		            else convert(varchar(20),(max_size)/128) + 'Mb' end as max_size
	            , case
		            when is_percent_growth = 1 then convert(varchar(20),growth) + '%'
		            else convert(varchar(20),growth) + 'Mb' end as growth
	            , physical_name
	         	, ISNULL(divfs.io_stall, 0) io_stall_ms
	            , ISNULL(divfs.io_stall_read_ms, 0) io_stall_read_ms
	            , ISNULL(divfs.io_stall_write_ms, 0) io_stall_write_ms
	            , ISNULL(divfs.num_of_reads, 1) num_of_reads
	            , ISNULL(divfs.num_of_writes, 1) num_of_writes
                , DB_NAME(mf.database_id) dbname
	            FROM sys.master_files  mf (nolock)   
		        LEFT JOIN sys.dm_io_virtual_file_stats(null,null) divfs               
		        ON divfs.file_id = mf.file_id 
			    AND divfs.database_id = mf.database_id
           ");
        }
    }
}
