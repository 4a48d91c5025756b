/*
 * Base tree-view model for the index tree, where each node has a name, an InstanceType, a checkbox
 * visibility and a job-selection flag. Every property raises a change notification only when its
 * value actually changes. Setting IsSelectedForJob passes the same value to every IndexVM child,
 * which passes it on to its own children, so checking one node checks its whole subtree. New nodes
 * start with the checkbox collapsed and the type set to InstanceType.SqlServer.
 */
using priteZaCommon;
using priteZaCommon.Vm;
using System.Windows;

namespace quateRo.ViewModel
{
    public class IndexVM : TreeViewItemVM
    {
        private InstanceType _instanceType;
        private string _name;
        private bool _isSelectedForJob;
        private Visibility _checkboxVisibility;

        public InstanceType InstanceType 
        { 
            get { return _instanceType; }
            set 
            { 
                if (_instanceType == value)
                    return;
                
                _instanceType = value; 
                OnPropertyChanged("InstanceType");
            }
        }
        public string Name 
        { 
            get { return _name; }
            set
            {
                if (_name == value)
                    return;

                _name = value;
                OnPropertyChanged("Name");
            }
        }        
        public bool IsSelectedForJob
        { 
            get { return _isSelectedForJob; }
            set 
            {
                // This equality guard also ends the recursion: a child that already holds the
                // value returns here without visiting its own children.
                if (_isSelectedForJob == value)
                    return;

                _isSelectedForJob = value;
                OnPropertyChanged("IsSelectedForJob");

                // Cascade changes from server to all children, and their children
                foreach(var vm in Children)
                {
                    // Children that are not IndexVM are skipped, and their subtrees are left
                    // untouched.
                    if (vm is IndexVM)
                    {
                        IndexVM svm = (IndexVM)vm;
                        svm.IsSelectedForJob = _isSelectedForJob;
                    }
                }
            }
        }
        public Visibility CheckboxVisibility
        {
            get { return _checkboxVisibility; }
            set
            {
                if (_checkboxVisibility == value)
                    return;

                _checkboxVisibility = value;
                OnPropertyChanged("CheckboxVisibility");
            }
        }
        public IndexVM() : base()
        {
            CheckboxVisibility = Visibility.Collapsed;
            InstanceType = InstanceType.SqlServer;
        }        
    }
}
