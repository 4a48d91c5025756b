using System.Windows;

namespace quateRo.View
{
    /// <summary>
    /// A message box the caller fills: TxtMessage's text, MessageIcon's image, and OkButton shown
    /// when the user is to dismiss it.
    /// </summary>
    public partial class AlertWindow
    {
        public AlertWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
