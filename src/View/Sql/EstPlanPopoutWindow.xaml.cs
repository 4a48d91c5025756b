/*
 * Shows an estimated query plan in its own window, with the embedded plan control marked as popped
 * out and its popout button hidden. LoadPlan hands plan text to that control, or opens a flyout
 * for pasting XML when there is nothing to show. The flyout's OK button loads the pasted text into
 * the same control. Closing from the button or the menu clears the control's plan before the
 * window closes.
 */
using System;
using System.Windows;
using Infragistics.Controls.Charts;
using MahApps.Metro.Controls;
using quateRo.Model.Sql;
using NLog;

namespace quateRo.View.Sql
{
    public partial class EstPlanPopoutWindow
    {
        public EstPlanPopoutWindow()
        {
            this.InitializeComponent();
            // The control is flagged as popped out before any plan is loaded, so it already has
            // that state when LoadPlan runs.
            this.EstPlanControl1.IsPoppedOut = true;
            this.EstPlanControl1.PopoutButton.Visibility = Visibility.Collapsed;
        }

        public void LoadPlan(string plan)
        {
            // The flyout opens only when both the given plan and EstPlanControl.PlanXml are null
            // or empty; otherwise the plan is passed on.
            if (string.IsNullOrEmpty(plan) && string.IsNullOrEmpty(EstPlanControl.PlanXml))
            {
                PasteXmlFlyout.IsOpen = true;
                return;
            }
            
            EstPlanControl1.LoadPlan(plan);
        }

        public void HidePopoutButton()
        {
            EstPlanControl1.PopoutButton.Visibility = Visibility.Collapsed;
        }

        internal void PersistUi()
        {
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        private void CloseWindow()
        {
            // The plan is cleared before Close, so the control's plan is emptied on both close
            // paths.
            EstPlanControl1.ClearPlan();
            this.Close();
        }

        private void MenuItemOpenXml_Click(object sender, EventArgs e)
        {
            PasteXmlFlyout.IsOpen = true;
        }

        private void MenuItemClose_Click(object sender, EventArgs e)
        {
            CloseWindow();
        }

        private void OpenXmlOkButton_Click(object sender, RoutedEventArgs e)
        {
            EstPlanControl1.LoadPlan(PlanXmlText.Text);
            PasteXmlFlyout.IsOpen = false;
        }

        private void OpenXmlCancelButton_Click(object sender, RoutedEventArgs e)
        {
            PasteXmlFlyout.IsOpen = false;
        }
    }
}
