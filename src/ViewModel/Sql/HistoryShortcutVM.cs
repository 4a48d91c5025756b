/*
 * A parentless tree node with date-magnifier icons that holds a SQL Server view model. Loading its
 * children does nothing.
 */
using System.Threading.Tasks;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.Sql;

public class HistoryShortcutVM : TreeViewItemVM
{
    public SqlServerVMDt SqlServerVM { get; set; }

    public HistoryShortcutVM(SqlServerVMDt sqlServerVM)
        : base((TreeViewItemVM)null, true, "Images\\date_magnify.png", "Images\\Greyed\\date_magnify_grey.png", App.IsLiteModeEnabled)
    {
        SqlServerVM = sqlServerVM;
    }

    public override async Task CallLoadChildren()
    {
    }
}
