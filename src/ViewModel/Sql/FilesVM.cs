/*
 * Keeps a tree node's list of one database's files in step with its parent server's file data. The
 * constructor builds a Files model and the "name > Files" title from the given SqlDb. RefreshData
 * takes the parent server's Files entries whose DatabaseName equals this database's name and
 * merges them into FilesCollection by PhysicalName. RefreshTreeData then rebuilds FileTreeNodes
 * from FilesCollection, so it shows the latest stats only when RefreshData ran first.
 */
using priteZaCommon.Model.Sql;
using priteZaCommon.Vm;
using quateRo.Model.Sql;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;


namespace quateRo.ViewModel.Sql
{
    public class FilesVM : TreeViewItemVM
    {
        public SqlDb SqlDb;
        public SqlDbVM SqlDbVM;
        string _controlTitle;
        public quateRo.Model.Sql.Files FilesModel;
        public DataTable FileListDt;
        public bool HasRefreshed;

        public List<FileTreeNode> FileTreeNodes { get; set; }

        public ObservableCollection<priteZaCommon.DTO.Sql.File> FilesCollection { get; set; } = new ObservableCollection<priteZaCommon.DTO.Sql.File>();

        public string ControlTitle
        {
            get
            {
                return _controlTitle;
            }
        }

        /// <summary>
        /// Leaves SqlDb unset, so Name returns the placeholder text, while RefreshData reads SqlDb
        /// and needs the other constructor.
        /// </summary>
        public FilesVM() : base(null, true, null, null, false)
        {
        }

        public FilesVM(SqlDb sqlDb, SqlDbVM sqlDbVM) : base(null, true, @"Images\page_copy.png", @"Images\Greyed\page_copy_grey.png", App.IsLiteModeEnabled)
        {
            // A null sqlDb is only written to debug output; the lines below still read sqlDb.Name,
            // so callers must pass a database.
            if (sqlDb == null)
            {
                Debug.WriteLine("sqlDb null");
            }

            this.SqlDb = sqlDb;
            this.SqlDbVM = sqlDbVM;
            FilesModel = new quateRo.Model.Sql.Files(sqlDb);

            _controlTitle = sqlDb.Name + " > Files";
        }

        public string Name
        {
            get
            {
                if (SqlDb != null)
                {
                    return SqlDb.Name;
                }
                else
                {
                    return "StartupTimeTemp";
                }
            }
        }

        public void RefreshData()
        {
            // Only the files whose DatabaseName matches this database are kept; other databases on
            // the same server are left out.
            var fileList = SqlDb.ParentSqlServer.Files.Where(f => f.DatabaseName == this.SqlDb.Name).ToList();

            foreach (var f in fileList)
            {
                // PhysicalName is the merge key: a new path is appended and a known one is updated
                // in place, so objects already bound to the UI keep their identity; entries no
                // longer reported are not removed.
                var existingFile = this.FilesCollection.FirstOrDefault(x => x.PhysicalName == f.PhysicalName);

                if (existingFile == null)
                {
                    this.FilesCollection.Add(f);
                }
                else
                {
                    //update props on existing objec
                    existingFile.StateDesc = f.StateDesc;
                    // Name, TypeDesc and DatabaseName are not copied, so an existing entry keeps
                    // the values it had when first added.
                    existingFile.SizeMb = f.SizeMb;
                    existingFile.MaxSize = f.MaxSize;
                    existingFile.Growth = f.Growth;
                    existingFile.IoStallMs = f.IoStallMs;
                    existingFile.IoReadStallMs = f.IoReadStallMs;
                    existingFile.IoWriteStallMs = f.IoWriteStallMs;
                    existingFile.AvgReadStallMs = f.AvgReadStallMs;
                    existingFile.AvgWriteStallMs = f.AvgWriteStallMs;
                    existingFile.NumOfReads = f.NumOfReads;
                    existingFile.NumOfWrites = f.NumOfWrites;
                    existingFile.TotalIo = f.TotalIo;
                }
            }
        }

        public void RefreshTreeData()
        {
            // Each call replaces the whole list rather than editing it, and TotalIo is stored as
            // text in TotalIoMs.
            this.FileTreeNodes = new List<FileTreeNode>();

            foreach (priteZaCommon.DTO.Sql.File f in this.FilesCollection)
            {
                FileTreeNode ft = new FileTreeNode();
                ft.Name = f.Name;
                ft.DatabaseName = f.DatabaseName;
                ft.SizeMb = f.SizeMb;
                ft.TotalIoMs = f.TotalIo.ToString();
                ft.MaxSize = f.MaxSize;
                ft.Growth = f.Growth;
                ft.TypeDesc = f.TypeDesc;
                this.FileTreeNodes.Add(ft);
            }
        }
    }
}
