using miniDBACommon.Azure;
using miniDBACommon.DTO;
using miniDBACommon.Model.Azure;
using miniDBACommon.Vm.Azure;
using System.Windows;
using quateRo.ViewModel.Sql;

namespace quateRo.ViewModel.Azure
{
}
