using System.Collections.Generic;

namespace priteZaCommon.Model
{
    /// <summary>
    /// A server model whose refreshes the alerter evaluates: ExecuteEveryMinuteQueries is set on the
    /// refreshes that ran the every-minute queries, and the service puts its current alerts in
    /// CurrentlyDisplayedAlerts.
    /// </summary>
    public interface IAlertingModel
    {
        bool ExecuteEveryMinuteQueries { get; set; }
        List<Alert> CurrentlyDisplayedAlerts { get; set; }
    }
}
