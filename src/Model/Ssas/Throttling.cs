/*
 * Records one throttling entry: its time, database, description and event count.
 */
using System;

namespace quateRo.Model.Ssas
{
    public class Throttling
    {
        public DateTime Time { get; set; }
        public string Database { get; set; }
        public string Description { get; set; }
        public int EventCount { get; set; }
    }
}
