/*
 * Holds one database's figures for a server-wide summary grid: state, tier, objective and pool,
 * sizes in MB, log use as a percentage, session count and two change values. It has no behaviour
 * of its own.
 */
namespace priteZaCommon.Model.Azure
{
    /// <summary>
    /// One row of an Azure server's database summary grid.
    /// </summary>
    public class AzureDbMetaData
    {
        public string Name { get; set; }
        public string State { get; set; }
        public string ServiceTier { get; set; }
        public string ServiceObjective { get; set; }
        public string ElasticPoolName { get; set; }
        public double SizeMb { get; set; }
        public double LogMb { get; set; }
        public double LogUsedPc { get; set; }
        public int Sessions { get; set; }
        public double IOChange { get; set; }
        public double IndexChange { get; set; }
    }
}
