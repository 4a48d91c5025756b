/*
 * Pairs a wait type with a wait time for data binding. Each setter raises PropertyChanged only
 * when the new value differs, so assigning the same value sends nothing.
 */
using System.ComponentModel;

namespace quateRo.Model.Ssas
{
    public class WaitChange : INotifyPropertyChanged
    {

        private string _waitType;
        private long _waitTime;


        public string WaitType
        {
            get => _waitType;
            set
            {
                if (_waitType == value)
                    return;
                _waitType = value;
                OnPropertyChanged("WaitType");
            }
        }

        public long WaitTime
        {
            get => _waitTime;
            set
            {
                if (_waitTime == value)
                    return;
                _waitTime = value;
                OnPropertyChanged("WaitTime");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied first, so a subscriber removed between the null check and the
            // call cannot cause a null reference.
            var eh = PropertyChanged;
            eh?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
