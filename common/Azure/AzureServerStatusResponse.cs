using System.Collections.Generic;
using System.Runtime.Serialization;

namespace priteZaCommon.DTO
{
    /// <summary>
    /// Snapshot of one Azure SQL logical server that the service pushes to the desktop: its
    /// databases by name and the last connection error, if any.
    /// </summary>
    [DataContract]
    public class AzureServerStatusResponse : ServerResponse
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string ServerGroupName { get; set; }
        [DataMember] public bool IsConnected { get; set; }
        [DataMember] public string ErrorMessage { get; set; }
        [DataMember] public string ErrorMessageShort { get; set; }
        [DataMember] public bool HasViewServerPerformanceState { get; set; }
        [DataMember] public List<string> ChildDbNames { get; set; } = new List<string>();
    }
}
