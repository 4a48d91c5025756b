/*
 * Names the eight MySQL permission window tabs, from Select through OsLogin.
 */
using priteZaCommon.Model;

namespace quateRo.View.MySql
{
    public enum MySqlPermissionWindowTab
    {
        Select, Process, Super, Update, ShowDatabases, ShowView, Execute, OsLogin
    }
}
