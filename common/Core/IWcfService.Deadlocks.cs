using System.Collections.Generic;
using System.ServiceModel;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon
{
    public partial interface IWcfService
    {
        /// <summary>The server's deadlocks as the service reads them, within the given command timeout.</summary>
        [OperationContract]
        Task<List<Deadlock>> GetDeadlocks(string serverName, int commandTimeoutSeconds);
    }
}
