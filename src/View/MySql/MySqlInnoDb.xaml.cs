/*
 * Code-behind for a WPF control that keeps the view model found in its DataContext and asks it to
 * refresh, once on its own when a model that has not yet refreshed arrives, and again on each
 * refresh-button click or Refresh call.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using quateRo.ViewModel.MySql;

namespace quateRo.View.MySql
{
    /// <summary>
    /// Interaction logic for MySqlInnoDb.xaml
    /// </summary>
    public partial class MySqlInnoDb : UserControl
    {
        private MySqlInnoDbVmDt m_vm;
        public MySqlInnoDb()
        {
            InitializeComponent();
        }

        private async void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            m_vm = DataContext as MySqlInnoDbVmDt;

            // The cast gives null for any other DataContext type, so no refresh runs then.
            if (m_vm != null && !m_vm.HasRefreshed)
            {
                // ConfigureAwait(true) resumes on the UI thread after the refresh.
                await m_vm.Refresh().ConfigureAwait(true);
            }

        }
        public async Task Refresh()
        {
            await m_vm.Refresh().ConfigureAwait(true);
        }
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await Refresh().ConfigureAwait(true);
        }
    }

}
