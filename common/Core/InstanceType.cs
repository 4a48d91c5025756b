namespace priteZaCommon
{
    /// <summary>
    /// Kind of a monitored instance. The names are written to the servers file ("Type" attribute),
    /// so each value has exactly one name.
    /// </summary>
    public enum InstanceType
    {
        SqlServer,
        AzureSql,
        AzureSqlServer,
        Postgres,
        MySql,
        MariaDb,
        Oracle
    }
}
