/*
 * Pairs a Name string with a double Pc value in a plain settable data holder, and nothing here
 * checks or computes either value.
 */
using priteZaCommon;
using priteZaCommon.DTO;
using System.ServiceModel;
using priteZaCommon.DTO.Sql;
using Application = System.Windows.Application;
using Dispatcher = System.Windows.Threading.Dispatcher;
using priteZaCommon.Model.Sql;
using System.Data.SqlTypes;
using priteZaCommon.Vm;

namespace quateRo.ViewModel.Sql
{
    public class DriveUsePc
    {
        public string Name { get; set; }
        public double Pc { get; set; }
    }
}
