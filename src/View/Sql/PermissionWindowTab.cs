/*
 * Nine SQL permission window tabs, from Server and Database through Wmi.
 */
using Microsoft.Data.SqlClient;
using priteZaCommon.Model;

namespace quateRo.View.Sql
{
    public enum PermissionWindowTab
    {
        Server, Database, Definition, ReadErrorLog, AlterTrace, DefaultTrace, SysJobs, WindowsCounters, Wmi
    }
}
