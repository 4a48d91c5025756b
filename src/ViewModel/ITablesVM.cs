/*
 * Table view model contract: it tracks the selected table and a Rect view box per table, refreshes
 * data asynchronously, lists tables and partitions, and builds a diagram string for a given table.
 */
using priteZaCommon.DTO.Sql;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace quateRo.ViewModel
{
    public interface ITablesVM
    {
        Dictionary<Table, Rect> TableViewBoxes { get; set; }
        void SaveTableViewBox(Table table, Rect rect);
        Table SelectedTable { get; set; }
        void SelectTable(Table table);

        Task RefreshData();

        void PopulatePartitionsListForTable(int objectid);
        List<Table> GetTableList();
        List<Partition> GetTablesPartitionList();
        Task<string> GenerateTableDiagram(Table table);
    }
}
