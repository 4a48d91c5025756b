/*
 * Five session selections: All, Active, Blocking, Blocked and Idle.
 */
namespace quateRo.ViewModel
{
    public enum SessionSelectionEnum
    {
        All, Active, Blocking, Blocked, Idle
    }
}
