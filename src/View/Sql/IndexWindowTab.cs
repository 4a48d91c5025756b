/*
 * Five index window tabs: total usage, fragmentation, unused, missing, current usage.
 */
namespace quateRo.View.Sql
{
    public enum IndexWindowTab
    {
        TotalUsage, Fragmentation, Unused, Missing, CurrentUsage
    }
}
