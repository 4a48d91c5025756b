using System;
using System.Windows;

namespace quateRo.View
{
    /// <summary>
    /// The start-up window. It runs on its own thread with its own Dispatcher, so the main window can
    /// load meanwhile; other threads reach it only through that Dispatcher.
    /// </summary>
    public partial class Splash : Window
    {
        public Splash()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the latest start-up step. Safe to call from any thread.
        /// </summary>
        public void AddMessage(string message)
        {
            Dispatcher.BeginInvoke((Action)(() => MessageText.Text = message));
        }

        /// <summary>
        /// Closes the window and stops its Dispatcher, so Dispatcher.Run returns and the splash thread
        /// ends. Safe to call from any thread.
        /// </summary>
        public void LoadComplete()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                Close();
                Dispatcher.InvokeShutdown();
            }));
        }
    }
}
