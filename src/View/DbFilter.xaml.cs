using System.Collections.Generic;
using System.Linq;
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
        /// The grid edits a copy of SummaryVm.DbFilter. OK puts the copy in its place and calls
        /// SyncFilteredDbs to apply the choice; Cancel drops it.
        /// </summary>
        public void LoadData(SqlDbSummaryVM vm)
        {
            SummaryVm = vm;
            DatagridFilteredDbs.ItemsSource = SummaryVm.DbFilter.Select(x => new priteZaCommon.DbIgnore { Name = x.Name, IsIncluded = x.IsIncluded }).ToList();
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
            SummaryVm.DbFilter = (List<priteZaCommon.DbIgnore>)DatagridFilteredDbs.ItemsSource;
            SummaryVm.SyncFilteredDbs();
        }




        #endregion
    }


}
