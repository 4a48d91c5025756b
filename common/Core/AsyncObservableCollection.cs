using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace priteZaCommon
{
    /// <summary>
    /// An observable collection that may be changed from any thread: its change events are raised
    /// on the SynchronizationContext of the thread that created it (when it had one).
    /// </summary>
    public partial class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        public AsyncObservableCollection()
        {
        }

        public AsyncObservableCollection(IEnumerable<T> list) : base(list)
        {
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_synchronizationContext == null || SynchronizationContext.Current == _synchronizationContext)
            {
                base.OnCollectionChanged(e);
            }
            else
            {
                _synchronizationContext.Send(_ => base.OnCollectionChanged(e), null);
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_synchronizationContext == null || SynchronizationContext.Current == _synchronizationContext)
            {
                base.OnPropertyChanged(e);
            }
            else
            {
                _synchronizationContext.Send(_ => base.OnPropertyChanged(e), null);
            }
        }

        /// <summary>
        /// Syncs the collection in place with the source: items matched by <paramref name="match"/> are
        /// updated, unmatched source items are created and added, items with no source match are removed.
        /// </summary>
        public void UpdateItems<TSource>(IEnumerable<TSource> source, Func<T, TSource, bool> match,
            Func<TSource, T> create, Action<T, TSource> update)
        {
            var sourceList = source?.ToList() ?? new List<TSource>();
            foreach (var item in this.Where(i => !sourceList.Any(s => match(i, s))).ToList())
            {
                Remove(item);
            }

            foreach (var s in sourceList)
            {
                var existing = this.FirstOrDefault(i => match(i, s));
                if (existing == null)
                {
                    Add(create(s));
                }
                else
                {
                    update(existing, s);
                }
            }
        }

        /// <summary>
        /// Runs <paramref name="body"/> for a snapshot of the items, at most
        /// <paramref name="maxDegreeOfParallelism"/> at a time; no new item starts once the token is cancelled.
        /// </summary>
        public async Task ParallelForEachAsync(Func<T, Task> body, int maxDegreeOfParallelism, CancellationToken cancellationToken)
        {
            var queue = new ConcurrentQueue<T>(this.ToList());
            var workers = Enumerable.Range(0, Math.Max(1, maxDegreeOfParallelism)).Select(async _ =>
            {
                while (!cancellationToken.IsCancellationRequested && queue.TryDequeue(out var item))
                {
                    await body(item);
                }
            });
            await Task.WhenAll(workers);
        }
    }
}
