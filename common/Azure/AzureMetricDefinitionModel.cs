namespace priteZaCommon.Model
{
    /// <summary>
    /// An Azure Monitor metric to read: its name, the aggregation and the time grain (ISO 8601).
    /// </summary>
    public class AzureMetricDefinitionModel
    {
        public string Name { get; set; }
        public string Aggregation { get; set; } = "Average";
        public string Interval { get; set; } = "PT5M";
    }
}
