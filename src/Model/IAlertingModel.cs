/*
 * Alerting state: an every-minute-queries flag and the alerts currently displayed.
 */
using System.Collections.Generic;
using priteZaCommon;

namespace quateRo.Model
{
    public interface IAlertingModel
    {
        bool ExecuteEveryMinuteQueries { get; set; }
        List<Alert> CurrentlyDisplayedAlerts { get; set; }
    }
}
