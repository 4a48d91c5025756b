/*
 * Base class of the server nodes in the tree view. It holds the server's settings as overridable
 * properties and a stopped-by-user flag that notifies its bindings only when the value actually
 * changes. Subclasses start monitoring through Connect, and SetUiRunning and SetUiStopped switch
 * the node's icon.
 */
using System.Threading.Tasks;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// Base of the server nodes of every kind: the per-server settings read from the servers file
    /// and the running/stopped state the user controls.
    /// </summary>
    public abstract class AbstractServerVm : TreeViewItemVM
    {
        /// <summary>
        /// This stays null unless a subclass sets it, and SetUiStopped then falls back to the
        /// disabled icon path.
        /// </summary>
        protected string _stoppedIconPath;
        private bool _isStoppedByUser;

        protected AbstractServerVm()
        {
        }

        protected AbstractServerVm(TreeViewItemVM parent, bool lazyLoadChildren, string enabledIconPath = null,
            string disabledIconPath = null, bool isLiteMode = false)
            : base(parent, lazyLoadChildren, enabledIconPath, disabledIconPath, isLiteMode)
        {
        }

        public virtual string Name { get; set; }

        public virtual int QueryTimeoutSeconds { get; set; }

        public virtual int RetryConnectionMinutes { get; set; }

        public virtual bool WriteToLog { get; set; }

        public virtual int BackgroundSamplingIntervalMinutes { get; set; }

        public bool IsStoppedByUser
        {
            get => _isStoppedByUser;
            set
            {
                // Setting the same value again raises no change notification, so bound views do
                // not refresh for nothing.
                if (value != _isStoppedByUser)
                {
                    _isStoppedByUser = value;
                    OnPropertyChanged(nameof(IsStoppedByUser));
                }
            }
        }

        /// <summary>
        /// Starts monitoring the server.
        /// </summary>
        public abstract Task Connect();

        public virtual void SetUiRunning()
        {
            IconPath = _enabledIconPath;
        }

        public virtual void SetUiStopped()
        {
            IconPath = _stoppedIconPath ?? _disabledIconPath;
        }
    }
}
