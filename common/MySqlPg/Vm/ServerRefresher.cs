/*
 * Calls a refresh callback on a System.Timers timer. Start replaces any earlier timer and also
 * queues an immediate tick on the thread pool. Every tick passes through one interlocked flag, so
 * at most one callback runs at a time and its exceptions are logged instead of thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace priteZaCommon.Vm
{
    /// <summary>
    /// Runs a server model's direct-mode refresh every interval. A tick that comes while the
    /// previous refresh is still running is skipped.
    /// </summary>
    public class ServerRefresher : IDisposable
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly Func<Task> _refresh;
        private System.Timers.Timer _timer;
        private int _running;

        public ServerRefresher(Func<Task> refresh)
        {
            _refresh = refresh;
        }

        /// <summary>Refreshes now, then every intervalSecs.</summary>
        public void Start(int intervalSecs)
        {
            Stop();
            // Intervals below one second are raised to one: 0 or -5 both give a 1000 ms timer, and
            // 30 gives 30000 ms.
            _timer = new System.Timers.Timer(Math.Max(1, intervalSecs) * 1000.0);
            _timer.Elapsed += async (s, e) => await Tick();
            _timer.Start();
            Task.Run(Tick);
        }

        public void Stop()
        {
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
        }

        public async Task Tick()
        {
            // Exchange sets the flag and returns its old value in one atomic step. Of two ticks
            // racing here, only the one that saw 0 goes on; the other returns at once.
            if (Interlocked.Exchange(ref _running, 1) == 1) return;
            try
            {
                await _refresh();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
