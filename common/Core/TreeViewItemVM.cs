using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// Base of every node in the server tree. A node created with lazy loading holds one dummy child
    /// until it is first expanded; expanding it then removes the dummy and calls CallLoadChildren.
    /// </summary>
    public class TreeViewItemVM : INotifyPropertyChanged, IDisposable
    {
        protected static Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly TreeViewItemVM DummyChild = new TreeViewItemVM();

        protected string _enabledIconPath;
        protected string _disabledIconPath;
        protected System.Timers.Timer _timer;
        protected System.Timers.Timer _gcTimer;
        protected CancellationTokenSource _loadCancelTokenSrc;

        private readonly TreeViewItemVM _parent;
        private bool _isExpanded;
        private bool _isSelected;
        private string _iconPath;

        public event PropertyChangedEventHandler PropertyChanged;

        public TreeViewItemVM()
        {
            Children = new AsyncObservableCollection<TreeViewItemVM>();
        }

        public TreeViewItemVM(TreeViewItemVM parent, bool lazyLoadChildren, string enabledIconPath = null,
            string disabledIconPath = null, bool isLiteMode = false) : this()
        {
            _parent = parent;
            _enabledIconPath = enabledIconPath;
            _disabledIconPath = disabledIconPath;
            _iconPath = isLiteMode ? disabledIconPath : enabledIconPath;
            if (lazyLoadChildren)
            {
                Children.Add(DummyChild);
            }
        }

        public AsyncObservableCollection<TreeViewItemVM> Children { get; }

        public TreeViewItemVM Parent => _parent;

        /// <summary>
        /// True while the children have not been loaded yet.
        /// </summary>
        public bool HasDummyChild => Children.Count == 1 && Children[0] == DummyChild;

        public AsyncObservableCollection<string> ErrorMessages { get; } = new AsyncObservableCollection<string>();

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                }

                // Expand all the way up to the root.
                if (_isExpanded && _parent != null)
                {
                    _parent.IsExpanded = true;
                }

                // Lazy load the children, if necessary.
                if (_isExpanded && HasDummyChild)
                {
                    Children.Remove(DummyChild);
                    CallLoadChildren();
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public string IconPath
        {
            get => _iconPath;
            set
            {
                if (value != _iconPath)
                {
                    _iconPath = value;
                    OnPropertyChanged(nameof(IconPath));
                }
            }
        }

        public void EnableIcon()
        {
            IconPath = _enabledIconPath;
        }

        public void DisableIcon()
        {
            IconPath = _disabledIconPath;
        }

        /// <summary>
        /// Loads the node's children; called when a lazily loaded node is first expanded.
        /// </summary>
        public virtual Task CallLoadChildren()
        {
            return Task.CompletedTask;
        }

        public void AddErrorToUi(string message)
        {
            ErrorMessages.Add(message);
        }

        public void AddErrorToUi(Exception ex)
        {
            _logger.Error(ex);
            ErrorMessages.Add(ex.Message);
        }

        public void ClearErrorMessages()
        {
            ErrorMessages.Clear();
        }

        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void Dispose()
        {
            _timer?.Dispose();
            _gcTimer?.Dispose();
            _loadCancelTokenSrc?.Cancel();
        }
    }
}
