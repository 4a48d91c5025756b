namespace priteZaCommon.DTO
{
    /// <summary>
    /// Open while the trigger still fires; UnCleared once it stopped but nobody acknowledged it;
    /// Cleared after the user acknowledged it.
    /// </summary>
    public enum AlertStatus
    {
        Open,
        UnCleared,
        Cleared
    }

    public enum TriggerCategory
    {
        Server,
        Database,
        Custom
    }

    /// <summary>
    /// How a custom trigger's query result is read: a true/non-zero first value, a number compared
    /// with the thresholds, or any returned row.
    /// </summary>
    public enum CustomAlertQueryType
    {
        Boolean,
        Numeric,
        ResultSet
    }
}

namespace priteZaCommon.Model
{
    public enum AlertPriority
    {
        Major,
        Minor
    }
}
