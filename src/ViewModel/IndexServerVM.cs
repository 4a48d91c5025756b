/*
 * An IndexVM node that adds a DisplayName property; like the base properties, it raises a change
 * notification only when the assigned value differs from the current one.
 */
using priteZaCommon;
using priteZaCommon.Vm;

namespace quateRo.ViewModel
{
    public class IndexServerVM : IndexVM
    {        
        private string _displayName;
        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                if(_displayName == value) return;

                _displayName = value;
                OnPropertyChanged("DisplayName");
            }
        }
        public IndexServerVM() : base()
        {
            
        }
    }
}
