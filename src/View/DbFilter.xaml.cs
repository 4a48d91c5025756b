using System.Windows;
using quateRo.ViewModel.Sql;

namespace quateRo.View
{
    /// <summary>
    /// Interaction logic for DbFilter.xaml
    /// </summary>
    public partial class DbFilter
    {
        #region Fields

        public SqlDbSummaryVM SummaryVm;

        #endregion

        #region Constructors

        public DbFilter()
        {
            InitializeComponent();
            this.Owner = App.Mw;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The grid edits SummaryVm.DbFilter directly. OK then calls SyncFilteredDbs to apply the
        /// choice.
        /// </summary>
        public void LoadData(SqlDbSummaryVM vm)
        {
            SummaryVm = vm;
            DatagridFilteredDbs.ItemsSource = SummaryVm.DbFilter;
        }




        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// LoadData must run first, otherwise SummaryVm is null here.
        /// </summary>
        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Hidden;
            SummaryVm.SyncFilteredDbs();
        }




        #endregion
    }


}
