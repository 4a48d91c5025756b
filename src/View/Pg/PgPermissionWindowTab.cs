/*
 * Names the six tabs of the Pg permission window, PgMonitor through PgSignalBackend.
 */
using priteZaCommon.Model;

namespace quateRo.View.Pg
{
    public enum PgPermissionWindowTab
    {
        PgMonitor, PgStatScanTables, PgReadAllSettings, PgReadAllStats, PgReadServerFiles, PgSignalBackend
    }
}
