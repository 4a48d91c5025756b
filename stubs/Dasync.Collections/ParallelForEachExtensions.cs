// Stand-in for Dasync.Collections' ParallelForEachAsync: runs an asynchronous action for every item
// of a sequence, at most maxDegreeOfParallelism at a time, each on the thread pool. Once the token
// is cancelled no further item starts; the returned task completes when the started ones finish,
// and faults if any of them threw.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dasync.Collections
{
    public static class ParallelForEachExtensions
    {
        public static async Task ParallelForEachAsync<T>(this IEnumerable<T> collection, Func<T, Task> asyncItemAction,
            int maxDegreeOfParallelism, CancellationToken cancellationToken = default)
        {
            if (maxDegreeOfParallelism < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
            }

            var running = new List<Task>();
            using (var slots = new SemaphoreSlim(maxDegreeOfParallelism))
            {
                foreach (T item in collection)
                {
                    try
                    {
                        await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    running.Add(Task.Run(async () =>
                    {
                        try
                        {
                            await asyncItemAction(item).ConfigureAwait(false);
                        }
                        finally
                        {
                            slots.Release();
                        }
                    }));
                }
                await Task.WhenAll(running).ConfigureAwait(false);
            }
        }
    }
}
