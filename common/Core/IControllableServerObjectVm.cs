using System.Threading.Tasks;
using priteZaCommon.Vm;

namespace priteZaCommon
{
    /// <summary>
    /// A server node the user can start, stop, disconnect and move between server groups.
    /// </summary>
    public interface IControllableServerObjectVm
    {
        string Name { get; }
        InstanceType InstanceType { get; }
        string UniqueLoggingName { get; }
        string ServerGroupName { get; set; }
        string ServerStatus { get; }
        bool IsStoppedByUser { get; set; }
        bool IsInBackgroundSleepingMode { get; set; }
        bool DisplayBusyIndicator { get; set; }
        AlerterVM GetAlerterVm();
        TreeViewItemVM GetActivityVm();
        void UserRequestStartRefreshing();
        void UserRequestStopRefreshing();
        void Disconnect();
        Task SaveServerGroup(string groupName);
    }
}
