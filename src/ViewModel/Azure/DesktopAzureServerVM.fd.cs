using System.Windows;

namespace quateRo.ViewModel.Azure
{
    public partial class DesktopAzureServerVM
    {
        private Visibility _pngIconVisibility = Visibility.Visible;
        private Visibility _gifIconVisibility = Visibility.Collapsed;

        /// <summary>
        /// The tree node's still icon; shown while running or paused.
        /// </summary>
        public Visibility PngIconVisibility
        {
            get => _pngIconVisibility;
            set
            {
                if (value == _pngIconVisibility) return;
                _pngIconVisibility = value;
                OnPropertyChanged("PngIconVisibility");
            }
        }

        /// <summary>
        /// The tree node's animated loading icon.
        /// </summary>
        public Visibility GifIconVisibility
        {
            get => _gifIconVisibility;
            set
            {
                if (value == _gifIconVisibility) return;
                _gifIconVisibility = value;
                OnPropertyChanged("GifIconVisibility");
            }
        }
    }
}
