using priteZaCommon.DTO;
using priteZaCommon.Model.Azure;
using priteZaCommon.Vm.Azure;
using System.Windows;
using quateRo.ViewModel.Sql;

namespace quateRo.ViewModel.Azure
{
}
