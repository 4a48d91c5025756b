/*
 * Holds one cube's name, size, IO change and state for display, and raises PropertyChanged
 * whenever a setter stores a different value so bound views update. The parent database reference
 * is a plain field and raises no notification.
 */
using System.ComponentModel;
using priteZaCommon.Model.Sql;
using priteZaCommon.DTO.Sql;
using DTO = priteZaCommon.DTO;

namespace quateRo.Model.Ssas
{
    public class SsasCube : INotifyPropertyChanged
    {
        public SsasDb ParentSsasDb;

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                // An equal value returns early, so reassigning the current name raises no event.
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
       
        /// <summary>
        /// Name goes through its setter, but no handler can be attached yet during construction, so
        /// the event reaches no one.
        /// </summary>
        public SsasCube(string name, SsasDb parent)
        {
            this.Name = name;
            this.ParentSsasDb = parent;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Sends the property name exactly as given, so callers must pass the real property names
        /// for bindings to match them.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
