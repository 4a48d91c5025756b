using System;
using System.Runtime.Serialization;

namespace priteZaCommon.DTO.Azure
{
    /// <summary>
    /// One hour of elastic pool (DbName null) or pool database (DbName set) resource use: the
    /// average and the peak of each percentage over the hour, and the storage in use.
    /// </summary>
    [DataContract]
    public class AzurePoolResourceStat
    {
        [DataMember] public DateTime Time { get; set; }
        [DataMember] public string DbName { get; set; }
        [DataMember] public double AvgCpuPc { get; set; }
        [DataMember] public double MaxCpuPc { get; set; }
        [DataMember] public double AvgDataIoPc { get; set; }
        [DataMember] public double MaxDataIoPc { get; set; }
        [DataMember] public double AvgLogIoPc { get; set; }
        [DataMember] public double MaxLogIoPc { get; set; }
        [DataMember] public double AvgSessionPc { get; set; }
        [DataMember] public double MaxSessionPc { get; set; }
        [DataMember] public double AvgWorkerPc { get; set; }
        [DataMember] public double MaxWorkerPc { get; set; }
        [DataMember] public double StorageMb { get; set; }
    }
}
