/*
 * Two notifying models for dimensions. SsasDim ties a dimension to its owning database and carries
 * name, size, IO change and state. SsasDimMetaData carries the same four values, with no parent
 * and no constructor of its own. Each setter skips an equal value; otherwise it stores the value
 * and raises PropertyChanged with the property's name.
 */
using System.ComponentModel;
using DTO = priteZaCommon.DTO;

namespace quateRo.Model.Ssas
{
    public class SsasDim : INotifyPropertyChanged
    {
        /// <summary>
        /// Public field set once by the constructor; changing it later raises no event.
        /// </summary>
        public SsasDb ParentSsasDb;

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value) return;
                _name = value;
                OnPropertyChanged(@"Name");
            }
        }

        private float _sizeMb;
        public float SizeMb
        {
            get { return _sizeMb; }
            set
            {
                // Float comparison is exact, so any difference, however small, counts as a change
                // and notifies.
                if (_sizeMb == value) return;
                _sizeMb = value;
                OnPropertyChanged(@"SizeMb");
            }
        }

        private double _IOChange;
        public double IOChange
        {
            get { return _IOChange; }
            set
            {
                // IOChange is a double while SizeMb is a float; the same exact-equality skip
                // applies to both.
                if (_IOChange == value) return;
                _IOChange = value;
                OnPropertyChanged(@"IOChange");
            }
        }

        private string _state;
        public string State
        {
            get { return _state; }
            set
            {
                if (_state == value) return;
                _state = value;
                OnPropertyChanged(@"State");
            }
        }

        /// <summary>
        /// Name is assigned through its setter before ParentSsasDb is set, but no listener can be
        /// attached yet.
        /// </summary>
        public SsasDim(string name, SsasDb parent)
        {
            this.Name = name;
            this.ParentSsasDb = parent;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Built with the default constructor, so Name and State start null and the numbers start at
    /// zero until they are set.
    /// </summary>
    public class SsasDimMetaData : INotifyPropertyChanged
    {
        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value) return;
                _name = value;
                OnPropertyChanged(@"Name");
            }
        }

        private float _sizeMb;
        public float SizeMb
        {
            get { return _sizeMb; }
            set
            {
                if (_sizeMb == value) return;
                _sizeMb = value;
                OnPropertyChanged(@"SizeMb");
            }
        }

        private double _IOChange;
        public double IOChange
        {
            get { return _IOChange; }
            set
            {
                if (_IOChange == value) return;
                _IOChange = value;
                OnPropertyChanged(@"IOChange");
            }
        }

        private string _state;
        public string State
        {
            get { return _state; }
            set
            {
                if (_state == value) return;
                _state = value;
                OnPropertyChanged(@"State");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
