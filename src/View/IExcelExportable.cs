/*
 * Contract for a view with settable Visibility that can export to Excel.
 */
using System.Windows;

namespace quateRo.View
{
    public interface IExcelExportable
    {
        Visibility Visibility { get; set; }
        
        void ExportExcel();
    }
}
