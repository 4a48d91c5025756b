/*
 * Window code-behind that writes initialization exceptions to debug output instead of throwing,
 * and hides itself on close.
 */
using Infragistics.Controls.Editors;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace quateRo.View
{
    public partial class JobStepDetails 
    {
        public JobStepDetails()
        {
            try
            {
                this.InitializeComponent();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"JobStepDetails init error: {ex.Message}");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }
    }
}
