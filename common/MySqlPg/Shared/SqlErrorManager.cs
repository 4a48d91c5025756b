using System;
using System.Collections.Generic;
using System.Linq;

namespace priteZaCommon.Model
{
    /// <summary>
    /// The SQL errors a server's data collection has met, one entry per distinct message with its
    /// count and last time, for the errors summary.
    /// </summary>
    public class SqlErrorManager
    {
        public List<LoggedSqlError> LoggedSqlErrors { get; set; } = new List<LoggedSqlError>();

        public void Add(string serverName, Exception e)
        {
            var message = $"{serverName}: {e.Message}";
            lock (this)
            {
                var found = LoggedSqlErrors.FirstOrDefault(x => x.Message == message);
                if (found == null)
                {
                    found = new LoggedSqlError { Message = message };
                    LoggedSqlErrors.Add(found);
                }

                found.Count++;
                found.Time = DateTime.Now;
            }
        }
    }
}
