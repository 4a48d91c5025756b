// Stand-in for FontAwesome.WPF's FontAwesomeIcon: the icons the program's XAML names.
namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        None,
        Spinner,
        Tint,
        Users
    }
}
