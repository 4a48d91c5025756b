/*
 * A line-graph point: time, total wait milliseconds and tooltip text.
 */
using System;

namespace quateRo.ViewModel.Sql;

public class WaitsOverTime
{
    public WaitsOverTime()
    {

    }

    public DateTime Time { get; set; }
    public double TotalWaitMs { get; set; }
    public string Tooltip { get; set; }
}
