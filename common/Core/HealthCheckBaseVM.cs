using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using priteZaCommon.DTO.Sql;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// Base of the health check nodes (server, database, Azure database): the raw list from the last
    /// refresh and the collection the view shows.
    /// </summary>
    public abstract class HealthCheckBaseVM : TreeViewItemVM
    {
        protected CancellationTokenSource _testCustomCancelTS;
        private bool _isTestHealthChecksBusy;
        private bool _isTestCustomHealthCheckBusy;

        protected HealthCheckBaseVM(TreeViewItemVM parent, bool lazyLoadChildren, string enabledIconPath = null,
            string disabledIconPath = null, bool isLiteMode = false)
            : base(parent, lazyLoadChildren, enabledIconPath, disabledIconPath, isLiteMode)
        {
        }

        public AsyncObservableCollection<HealthCheck> HealthChecksCollection { get; } = new AsyncObservableCollection<HealthCheck>();

        public List<HealthCheck> ListRawHealthChecks { get; set; } = new List<HealthCheck>();

        public bool HasRefreshed { get; set; }

        public bool IsTestHealthChecksBusy
        {
            get => _isTestHealthChecksBusy;
            set
            {
                _isTestHealthChecksBusy = value;
                OnPropertyChanged(nameof(IsTestHealthChecksBusy));
            }
        }

        public bool IsTestCustomHealthCheckBusy
        {
            get => _isTestCustomHealthCheckBusy;
            set
            {
                _isTestCustomHealthCheckBusy = value;
                OnPropertyChanged(nameof(IsTestCustomHealthCheckBusy));
            }
        }

        public abstract Task RefreshHealthChecks();

        public abstract Task CancelRefreshHealthChecks();

        public abstract Task TestCustomHealthCheckAsync(HealthCheck custom);

        /// <summary>
        /// Copies the raw list into the displayed collection (call on the thread that owns it).
        /// </summary>
        public virtual void SyncUiList()
        {
            SyncHcListToCollection(ListRawHealthChecks);
        }

        /// <summary>
        /// Makes the displayed collection hold the given checks, matched by name: new ones are added,
        /// changed ones replaced and ones no longer listed removed.
        /// </summary>
        public void SyncHcListToCollection(List<HealthCheck> list)
        {
            if (list == null) return;
            lock (HealthChecksCollection)
            {
                foreach (var gone in HealthChecksCollection.Where(c => list.All(h => h.Name != c.Name)).ToList())
                {
                    HealthChecksCollection.Remove(gone);
                }

                foreach (var hc in list)
                {
                    var existing = HealthChecksCollection.FirstOrDefault(c => c.Name == hc.Name);
                    if (existing == null)
                    {
                        HealthChecksCollection.Add(hc);
                    }
                    else if (!ReferenceEquals(existing, hc))
                    {
                        HealthChecksCollection[HealthChecksCollection.IndexOf(existing)] = hc;
                    }
                }
            }
        }

        /// <summary>
        /// Stops a running test of a custom health check.
        /// </summary>
        public void CancelTestCustomHealthCheck()
        {
            _testCustomCancelTS?.Cancel();
        }

        public override void Dispose()
        {
            CancelTestCustomHealthCheck();
            _testCustomCancelTS?.Dispose();
            base.Dispose();
        }
    }
}
