/*
 * Eight history tabs, from Server through Alerts, in declared order.
 */
using priteZaCommon;
using System;

namespace quateRo.View
{
    public enum HistoryTab
    {
        Server, Waits, Memory, Disk, Files, Queries, Deadlocks, Alerts
    }
}
