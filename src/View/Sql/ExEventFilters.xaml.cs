/*
 * Lets the user edit the filter predicates of an extended event session's events and save the
 * changed ones back. RefreshSession loads the events into the grid's collection and records each
 * predicate as read. Save compares the current predicates with the recorded ones and saves each
 * changed event in turn. It stops at the first error, and reloads the session once all have been
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using NLog;
using priteZaCommon.Interfaces;
using priteZaCommon.Model;
using priteZaCommon.Model.Sql;

namespace quateRo.View.Sql
{
    /// <summary>
    /// The events of an extended event session with their filters. A changed filter is saved to
    /// the session through App.ExEventManager.
    /// </summary>
    public partial class ExEventFilters : MetroWindow
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly ExEventsSession _session;
        private readonly IExEventsProducer _producer;
        /// <summary>
        /// Bound to the grid in the constructor, so clearing and refilling it updates the grid in
        /// place.
        /// </summary>
        private readonly ObservableCollection<ExEventsSessionEvent> _events = new ObservableCollection<ExEventsSessionEvent>();
        // The filters as read, so that only events whose filter was changed are saved.
        private readonly Dictionary<ExEventsSessionEvent, string> _readPredicates = new Dictionary<ExEventsSessionEvent, string>();

        public ExEventFilters(ExEventsSession session, IExEventsProducer producer)
        {
            _session = session;
            _producer = producer;
            InitializeComponent();
            Owner = App.Mw;
            ProducerNameText.Text = producer?.Name;
            SessionNameText.Text = session?.Name;
            EventsGrid.ItemsSource = _events;
        }

        /// <summary>Reads the session's events and filters from its server.</summary>
        public async Task RefreshSession()
        {
            // Both collections are cleared together and filled in the same loop, so every event in
            // the grid has a recorded predicate for Save to look up.
            _events.Clear();
            _readPredicates.Clear();
            SaveButton.IsEnabled = false;
            if (_session == null || _producer == null)
            {
                StatusText.Text = "No session is selected.";
                return;
            }

            try
            {
                var events = await App.ExEventManager.GetSessionEvents(_producer.ExEvents, _session.Name);
                if (events == null)
                {
                    StatusText.Text = "The session's events could not be read.";
                    return;
                }

                foreach (var sessionEvent in events)
                {
                    // An event read without a session name is given this session's name before it
                    // is shown or saved.
                    if (string.IsNullOrEmpty(sessionEvent.SessionName))
                        sessionEvent.SessionName = _session.Name;
                    _events.Add(sessionEvent);
                    _readPredicates[sessionEvent] = sessionEvent.PredicateExpression;
                }
                StatusText.Text = events.Count + " events";
                SaveButton.IsEnabled = events.Count > 0;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                StatusText.Text = ex.Message;
            }
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            App.AddFeatureUse("ProfilerServerFilterSave");
            // Commits a row still being edited, so its new predicate is in the item before the
            // comparison.
            EventsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // A null and an empty predicate compare equal, so clearing an unset filter does not
            // count as a change.
            var changed = _events.Where(x => (x.PredicateExpression ?? "") != (_readPredicates[x] ?? "")).ToList();
            if (changed.Count == 0)
            {
                StatusText.Text = "No filter was changed.";
                return;
            }

            SaveButton.IsEnabled = false;
            foreach (var sessionEvent in changed)
            {
                var error = await App.ExEventManager.SaveSessionEvent(_producer.ExEvents, sessionEvent);
                if (error != null)
                {
                    StatusText.Text = sessionEvent.EventName + ": " + error;
                    SaveButton.IsEnabled = true;
                    return;
                }
            }
            // The reload resets the recorded predicates to the saved state; the status line it
            // sets is then replaced with the count.
            await RefreshSession();
            StatusText.Text = changed.Count + " filters saved";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
