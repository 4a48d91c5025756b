/*
 * Keeps the inherited FileList in sync with a freshly fetched set of database file records.
 * UpdateServiceData rebuilds the list from the given records, copying each one field by field into
 * a new File, so the list holds its own objects rather than the caller's instances.
 */
using System.Collections.Generic;
using System.Windows;
using priteZaCommon.Model.Sql;
using priteZaCommon;
using priteZaCommon.DTO.Sql;

namespace quateRo.Model.Sql
{
    public class Files:priteZaCommon.Model.Sql.Files
    {
        public Files(SqlDb sqlDb): base(sqlDb)
        {
            
        }

        public void UpdateServiceData(List<File> files)
        {
            // Clearing first means the list ends up holding exactly the given files, in their
            // order, and an empty input leaves it empty. A null input still clears the list before
            // the foreach throws.
            this.FileList.Clear();
            foreach (var file in files)
            {
                this.FileList.Add(new File
                {
                    Id = file.Id,
                    Name = file.Name,
                    PhysicalName = file.PhysicalName,
                    TypeDesc = file.TypeDesc,
                    StateDesc = file.StateDesc,
                    SizeMb = file.SizeMb,
                    MaxSize = file.MaxSize,
                    Growth = file.Growth,
                    IoStallMs = file.IoStallMs,
                    IoReadStallMs = file.IoReadStallMs,
                    IoWriteStallMs = file.IoWriteStallMs,
                    AvgReadStallMs = file.AvgReadStallMs,
                    AvgWriteStallMs = file.AvgWriteStallMs,
                    NumOfReads = file.NumOfReads,
                    NumOfWrites = file.NumOfWrites,
                    TotalIo = file.TotalIo
                });
            }
        }
    }
}
