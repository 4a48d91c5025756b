using miniDBACommon;
using miniDBACommon.DTO;
using System.ServiceModel;
using miniDBACommon.Dto.Sql;
using miniDBACommon.DTO.Sql;
using Application = System.Windows.Application;
using Dispatcher = System.Windows.Threading.Dispatcher;
using miniDBACommon.Model.Sql;
using System.Data.SqlTypes;
using miniDBACommon.Vm;

namespace quateRo.ViewModel.Sql
{
    /// <summary>
    /// A plain data holder with a name and a double value. It has no change notification.
    /// </summary>
    public class DriveUsePc
    {
        public string Name { get; set; }
        public double Pc { get; set; }
    }
}
