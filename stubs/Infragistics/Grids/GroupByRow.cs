// Stand-in for Infragistics.Controls.Grids.Primitives.GroupByRow (Infragistics XamGrid): a row that heads
// one group of the grid's rows when they are grouped by a column.
using System.Windows.Data;

namespace Infragistics.Controls.Grids.Primitives
{
    public class GroupByRow : RowBase
    {
        internal GroupByRow(XamGrid grid, CollectionViewGroup group) : base(grid, group.Name)
        {
            GroupByData = group;
        }

        /// <summary>The group: its name and the data items in it.</summary>
        public CollectionViewGroup GroupByData { get; }

        public override RowType RowType
        {
            get { return RowType.GroupByRow; }
        }

        public override int Index
        {
            get { return Grid.Items.Groups.IndexOf(GroupByData); }
        }

        public override bool IsExpanded
        {
            get { return Grid.IsGroupExpanded(GroupByData); }
            set { Grid.SetGroupExpanded(GroupByData, value); }
        }
    }
}
