using System.Collections.Generic;
using System.Linq;
using priteZaCommon.Model.Pg.PgServer;

namespace priteZaCommon.Model.Pg.Db
{
    /// <summary>A database of a PostgreSQL server; its rates come from the server's samples.</summary>
    public class PgDb
    {
        private readonly PgServer.PgServer _server;
        private PgStatDatabase _previous;
        private PgStatDatabase _current;

        public PgDb(string name, PgServer.PgServer server)
        {
            Name = name;
            _server = server;
        }

        public string Name { get; }
        public PgDbStatMetrics Metrics { get; } = new PgDbStatMetrics();
        public bool NeedsRefreshing { get; private set; }

        /// <summary>Makes the next RefreshData recompute even without a newer sample.</summary>
        public void MarkAsNeedsRefreshing()
        {
            NeedsRefreshing = true;
        }

        /// <summary>Takes this database's row of the server's latest sample and recomputes its rates.</summary>
        public void RefreshData()
        {
            var row = _server.PgStatDatabaseList?.FirstOrDefault(x => x.datname == Name);
            if (row == null) return;
            if (_current == null || row.SampleTime != _current.SampleTime)
            {
                _previous = _current;
                _current = row;
            }
            else if (!NeedsRefreshing)
            {
                return;
            }

            Metrics.Calc(_previous == null ? null : new List<PgStatDatabase> { _previous }, new List<PgStatDatabase> { _current });
            Metrics.NotifyChanged();
            NeedsRefreshing = false;
        }
    }
}
