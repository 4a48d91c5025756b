/*
 * Pairs a deadlock's time with its graph, which is kept as text.
 */
using System;

namespace quateRo.Model.Ssas
{
    public class Deadlock
    {
        public DateTime Time { get; set; }
        public string Graph { get; set; }
    }
}
