/*
 * A node in a tree view that holds the display state of one monitored server as bindable
 * properties. Every setter compares the new value with the stored one and returns early when they
 * are equal; otherwise it stores the value and raises OnPropertyChanged with the property's name.
 * This way bound views refresh only on a real change. The class derives no property from another:
 * callers set the strings, flags and counts directly. The constructor passes the parent and the
 * lazy-load flag to TreeViewItemVM, with the other base arguments fixed.
 */
using priteZaCommon;
using priteZaCommon.Vm;

namespace quateRo.ViewModel;

public class DesktopServerVM : TreeViewItemVM
{
    /// <summary>
    /// Exposed read-only through InstanceType, which has no setter and so never raises a change
    /// notification.
    /// </summary>
    private InstanceType instanceType;
    public InstanceType InstanceType => instanceType;

    private string _alertsCountStatus;
    public string AlertsCountStatus
    {
        get => _alertsCountStatus;
        set
        {
            // String == compares contents ordinally, so assigning an equal string held in a
            // different instance fires nothing, and setting null over null also returns early.
            if (_alertsCountStatus == value)
            {
                return;
            }

            _alertsCountStatus = value;
            // nameof keeps the event's property name in step with the property if it is renamed.
            OnPropertyChanged(nameof(AlertsCountStatus));
        }
    }

    private string _treeDisplayedStatus;
    public string TreeDisplayedStatus
    {
        get => _treeDisplayedStatus;
        set
        {
            if (_treeDisplayedStatus == value)
            {
                return;
            }

            _treeDisplayedStatus = value;
            OnPropertyChanged(nameof(TreeDisplayedStatus));
        }
    }



    private string _connectingIconPath;
    public string ConnectingIconPath
    {
        get => _connectingIconPath;
        set
        {
            if (_connectingIconPath == value)
            {
                return;
            }

            _connectingIconPath = value;
            OnPropertyChanged(nameof(ConnectingIconPath));
        }
    }

    /// <summary>
    /// Protected, so derived classes can write this field directly, which updates the value without
    /// notifying bound views; assigning ServerGroupName is what raises the event.
    /// </summary>
    protected string _serverGroupName;
    public string ServerGroupName
    {
        get => _serverGroupName;
        set
        {
            if (_serverGroupName == value)
            {
                return;
            }

            _serverGroupName = value;
            OnPropertyChanged(nameof(ServerGroupName));
        }
    }

    private string _startStopMenuIconPath;

    public string StartStopMenuIconPath
    {
        get => _startStopMenuIconPath;
        set
        {
            // Same rule as the other setters, written as a positive test: store and notify only
            // when the value differs.
            if (value != _startStopMenuIconPath)
            {
                _startStopMenuIconPath = value;
                OnPropertyChanged(nameof(StartStopMenuIconPath));
            }
        }
    }

    // master for all alerting. non-persistent in this
    // class, but descendents will store/retrieve to db
    protected bool _masterEnableAlerts = true; // default to true in case of older agents
    /// <summary>
    /// Starts true from the field initializer, so a view bound before any assignment sees alerting
    /// enabled.
    /// </summary>
    public bool MasterEnableAlerts
    {
        get => _masterEnableAlerts;
        set
        {
            if (_masterEnableAlerts == value)
            {
                return;
            }

            _masterEnableAlerts = value;
            OnPropertyChanged(nameof(MasterEnableAlerts));
        }
    }

    /// <summary>
    /// A plain auto-property: swapping in a new MaintenanceWindows raises no notification, and
    /// changes inside the object are not reported by this class. It starts as a new instance rather
    /// than null.
    /// </summary>
    public MaintenanceWindows MaintenanceWindows { get; set; } = new();

    /// <summary>
    /// This is a protected auto-property, not a field, used as the backing store for
    /// MaintWindowSummary; derived classes setting it directly bypass the change notification.
    /// </summary>
    protected string _maintWindowSummary { get; set; }

    public string MaintWindowSummary
    {
        get => _maintWindowSummary;
        set
        {
            if (_maintWindowSummary == value)
            {
                return;
            }

            _maintWindowSummary = value;
            OnPropertyChanged(nameof(MaintWindowSummary));
        }
    }

    private string _permissionsCountLabel;
    public string PermissionsCountLabel
    {
        get => _permissionsCountLabel;
        set
        {
            if (_permissionsCountLabel == value)
            {
                return;
            }

            _permissionsCountLabel = value;
            OnPropertyChanged(nameof(PermissionsCountLabel));
        }
    }

    /// <summary>
    /// Int comparison, so rewriting the same count raises nothing; it starts at 0.
    /// </summary>
    private int _permissionsOkCount;
    public int PermissionsOkCount
    {
        get => _permissionsOkCount;
        set
        {
            if (_permissionsOkCount == value)
            {
                return;
            }

            _permissionsOkCount = value;
            OnPropertyChanged(nameof(PermissionsOkCount));
        }
    }

    private bool _showErrorPanel;
    /// <summary>
    /// Bool setters fire only on an actual flip, e.g. setting true twice in a row raises one event.
    /// </summary>
    public bool ShowErrorPanel
    {
        get => _showErrorPanel;
        set
        {
            if (_showErrorPanel == value)
            {
                return;
            }

            _showErrorPanel = value;
            OnPropertyChanged(nameof(ShowErrorPanel));
        }
    }

    private bool _displayBusyIndicator;
    public bool DisplayBusyIndicator
    {
        get => _displayBusyIndicator;
        set
        {
            if (_displayBusyIndicator == value)
            {
                return;
            }

            _displayBusyIndicator = value;
            OnPropertyChanged(nameof(DisplayBusyIndicator));
        }
    }

    private string _sampleTooltip;
    public string SampleTooltip
    {
        get => _sampleTooltip;
        set
        {
            if (_sampleTooltip == value)
            {
                return;
            }

            _sampleTooltip = value;
            OnPropertyChanged(nameof(SampleTooltip));
        }
    }

    private string _serverStatus;
    public string ServerStatus
    {
        get => _serverStatus;
        set
        {
            if (_serverStatus == value)
            {
                return;
            }

            _serverStatus = value;
            OnPropertyChanged(nameof(ServerStatus));
        }
    }



    private string _refreshMenuItemText;
    // "Pause refreshing" or "Resume refershing", based on whether the server is sleeping
    public string RefreshMenuItemText
    {
        // The text is only stored here; this class never picks between the two wordings itself.
        get => _refreshMenuItemText;
        set
        {
            if (_refreshMenuItemText == value)
            {
                return;
            }

            _refreshMenuItemText = value;
            OnPropertyChanged(nameof(RefreshMenuItemText));
        }
    }

    private string _errorMessage;
    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (_errorMessage == value)
            {
                return;
            }

            _errorMessage = value;
            OnPropertyChanged(nameof(ErrorMessage));
        }
    }

    private string _myServerPerms;
    public string MyServerPerms
    {
        get => _myServerPerms;
        set
        {
            if (_myServerPerms == value)
            {
                return;
            }

            _myServerPerms = value;
            OnPropertyChanged(nameof(MyServerPerms));
        }
    }

    private string _permsToolTip;
    public string PermsToolTip
    {
        get => _permsToolTip;
        set
        {
            if (_permsToolTip == value)
            {
                return;
            }

            _permsToolTip = value;
            OnPropertyChanged(nameof(PermsToolTip));
        }
    }

    /// <summary>
    /// Starts at 0 until something assigns it; the setter accepts any int without range checks.
    /// </summary>
    private int _refreshIntervalSecs;
    public int RefreshIntervalSecs
    {
        get => _refreshIntervalSecs;
        set
        {
            if (_refreshIntervalSecs == value)
            {
                return;
            }

            _refreshIntervalSecs = value;
            OnPropertyChanged(nameof(RefreshIntervalSecs));
        }
    }

    private string _errorsTooltip;
    public string ErrorsTooltip
    {
        get => _errorsTooltip;
        set
        {
            if (_errorsTooltip == value)
            {
                return;
            }

            _errorsTooltip = value;
            OnPropertyChanged(nameof(ErrorsTooltip));
        }
    }
    /// <summary>
    /// A writable protected field holding 5, not a constant; RefreshIntervalSecs does not read it,
    /// so the two can differ.
    /// </summary>
    protected int DefaultRefreshIntervalSecs = 5;

    /// <summary>
    /// Backing field for Name, which follows the same compare-then-notify rule as the other
    /// properties.
    /// </summary>
    private string name;

    public string Name
    {
        get => name;
        set
        {
            if (name == value)
            {
                return;
            }

            name = value;
            OnPropertyChanged(nameof(Name));
        }
    }
    #region public methods


    /// <summary>
    /// This class represents a monitored instance, portion of tree.
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="lazyLoadChildren"></param>
    public DesktopServerVM(TreeViewItemVM parent,
        bool lazyLoadChildren)
        : base(parent, lazyLoadChildren, null, null, false)
    {


    }
    #endregion public methods

    /// <summary>
    /// The body has no statements, so calling it changes no property and raises no notification.
    /// </summary>
    public void SavePropertiesToFile()
    {

    }


}
