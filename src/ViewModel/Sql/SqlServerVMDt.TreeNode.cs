using System.Windows;
using System.Windows.Media;

namespace quateRo.ViewModel.Sql
{
    public partial class SqlServerVMDt
    {
        /// <summary>Tree node background while the server runs.</summary>
        public static readonly Brush TransparentBrush = Brushes.Transparent;

        /// <summary>Tree node background while refreshing is paused.</summary>
        public static readonly Brush WarningBrush = CreateFrozenBrush(Color.FromRgb(0xFF, 0xE0, 0x82));

        private Brush _serverTreeNodeBrush;
        private Visibility _pngIconVisibility;
        private Visibility _gifIconVisibility;

        public Brush ServerTreeNodeBrush
        {
            get => _serverTreeNodeBrush;
            set
            {
                if (_serverTreeNodeBrush == value) return;
                _serverTreeNodeBrush = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The static node icon, shown once the server is running or paused.</summary>
        public Visibility PngIconVisibility
        {
            get => _pngIconVisibility;
            set
            {
                if (_pngIconVisibility == value) return;
                _pngIconVisibility = value;
                OnPropertyChanged();
            }
        }

        /// <summary>The animated node icon, shown while the first connection is awaited.</summary>
        public Visibility GifIconVisibility
        {
            get => _gifIconVisibility;
            set
            {
                if (_gifIconVisibility == value) return;
                _gifIconVisibility = value;
                OnPropertyChanged();
            }
        }

        private static Brush CreateFrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
