/*
 * Gives MariaDB servers their own perf tuning server node type, which takes a MariaDB server view
 * model and hands it unchanged to the MySQL node's constructor.
 */
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using priteZaCommon.DTO;
using priteZaCommon.Model;
using quateRo.ViewModel.MariaDb;
using quateRo.ViewModel.MySql;

namespace quateRo.ViewModel.PerfTuning;

public class PerfTuningMariaDbServerNodeVM : PerfTuningMySqlServerNodeVM
{
    public PerfTuningMariaDbServerNodeVM(MariaDbServerVmDt mySqlServerVm) : base(mySqlServerVm)
    {
    }
}
