/*
 * A control whose grids copy the description of their current row into one shared text box after a
 * click or a key release. The two alert grids read that row as an Alert and the trigger grid reads
 * it as a Trigger, so each grid's row type must match its handlers or the cast throws.
 * VisualTreeFinder climbs the visual tree to the nearest ancestor of a requested type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using priteZaCommon;
using priteZaCommon.DTO;
using quateRo.View.Alerts;
using quateRo.ViewModel;
using quateRo.ViewModel.Sql;
using Trigger = priteZaCommon.DTO.Trigger;

namespace quateRo.View.Azure
{
    /// <summary>
    /// Interaction logic for AzureAlerts.xaml
    /// </summary>
    public partial class AzureAlerts: UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AzureAlerts()
        {
        
            InitializeComponent();

        }

        private void UpdateDescriptionTextBoxes (DataGrid dg)
        {
            // CurrentItem belongs to the current cell and can differ from the selected rows. If
            // there is none, the text box keeps its earlier value.
            var row = (Alert) dg.CurrentItem;
            if (row == null)
                return;
            this.AlertDescritionText.Text = row.Description;
        }

        private void UpdateDescriptionTextBoxesWithTrigger(DataGrid dg)
        {
            var row = (Trigger)dg.CurrentItem;
            if (row == null)
                return;
            this.AlertDescritionText.Text = row.Description;
        }

        private void dataGridCurrentAlerts_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateDescriptionTextBoxes((DataGrid) sender);
        }


        private void dataGridCurrentAlerts_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateDescriptionTextBoxes((DataGrid)sender);
        }

        private void dataGridRaisedEvents_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateDescriptionTextBoxes((DataGrid)sender);
        }

        private void dataGridRaisedEvents_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateDescriptionTextBoxes((DataGrid)sender);
        }

        private void CurrentAlertsTitleTextBlock_DragEnter(object sender, DragEventArgs e)
        {

        }

        private void dataGridTriggers_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateDescriptionTextBoxesWithTrigger((DataGrid)sender);
        }

        private void dataGridTriggers_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UpdateDescriptionTextBoxesWithTrigger((DataGrid)sender);
        }

        private void MaxThreshold_Error(object sender, ValidationErrorEventArgs e)
        {
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Drops any uncommitted cell edit so it is not applied to the newly bound data.
            if (this.TriggersGrid != null)
                this.TriggersGrid.CancelEdit();
        }

        private void Triggers_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
        }
    }

    internal class VisualTreeFinder
    {
        /// <summary>
        /// Starts at the parent, so outerDepObj itself is never returned even when it is a T, and
        /// the result is null when no ancestor matches. For example, from a button inside a
        /// DataGrid row with T as DataGrid, the loop walks up until it reaches the grid.
        /// </summary>
        public static T FindParentControl<T>(DependencyObject outerDepObj) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(outerDepObj);
            while (parent != null)
            {
                if (parent is T found)
                    return found;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return default(T);
        }
    }
}
