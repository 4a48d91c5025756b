/*
 * Declares eight routed UI commands for the alerts view, each using one string as both its text
 * and its name, with this class as owner. A RoutedUICommand has no behaviour of its own, so each
 * does something only where a CommandBinding for it handles Executed. The snooze commands differ
 * only in name, so a binding must handle each one separately.
 */
using System.Windows.Input;

namespace quateRo.View.Alerts
{
    public static class AlertsCommands
    {
        public static readonly RoutedUICommand AdminEnabled = new RoutedUICommand("AdminEnabled", "AdminEnabled", typeof(AlertsCommands));
        public static readonly RoutedUICommand CopyConfig = new RoutedUICommand("CopyConfig", "CopyConfig", typeof(AlertsCommands));
        public static readonly RoutedUICommand CreateCustomAlert = new RoutedUICommand("CreateCustomAlert", "CreateCustomAlert", typeof(AlertsCommands));
        public static readonly RoutedUICommand UnSnooze = new RoutedUICommand("UnSnooze", "UnSnooze", typeof(AlertsCommands));
        public static readonly RoutedUICommand SnoozeHour = new RoutedUICommand("SnoozeHour", "SnoozeHour", typeof(AlertsCommands));

        public static readonly RoutedUICommand Snooze4Hour = new RoutedUICommand("Snooze4Hour", "Snooze4Hour", typeof(AlertsCommands));
        public static readonly RoutedUICommand Snooze12Hour = new RoutedUICommand("Snooze12Hour", "Snooze12Hour", typeof(AlertsCommands));
        public static readonly RoutedUICommand Snooze24Hour = new RoutedUICommand("Snooze24Hour", "Snooze24Hour", typeof(AlertsCommands));
    }
}
