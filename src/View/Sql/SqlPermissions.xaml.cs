/*
 * WPF code-behind that takes its login-permissions view model from DataContext changes, refreshing
 * logins if needed on attach and always when the refresh button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace quateRo.View.Sql;

/// <summary>
/// Interaction logic for SqlPermissions.xaml
/// </summary>
public partial class SqlLoginPermissions : UserControl
{
    public ViewModel.Sql.SqlLoginPermissionsVM Vm;
    
    public SqlLoginPermissions()
    {
        InitializeComponent();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await Vm.RefreshLoginsAsync();
    }

    private async void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Null or any other type returns early and keeps the earlier view model.
        if (e.NewValue is not ViewModel.Sql.SqlLoginPermissionsVM)
        {
            return;
        }
        
        Vm = e.NewValue as ViewModel.Sql.SqlLoginPermissionsVM;
        await Vm.RefreshLoginsIfNeededAsync();
    }
}
