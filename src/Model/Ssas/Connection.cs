/*
 * Holds one connection's details as plain settable properties with no behaviour. Identifiers, text
 * and flags are strings, while cpu, io, memory and statement offsets are longs. An unassigned
 * last_batch reads as DateTime.MinValue.
 */
using System;

namespace quateRo.Model.Ssas
{
    public class Connection
    {
        public string spid { get; set; }
        public string database { get; set; }
        public string loginame { get; set; }
        public string hostname { get; set; }
        public string program_name { get; set; }
        public string text { get; set; }
        public string cmd { get; set; }
        public string status { get; set; }
        public string open_tran { get; set; }
        public long cpu_ms { get; set; }
        public long physical_io { get; set; }
        public long memusage { get; set; }
        public DateTime last_batch { get; set; }
        public long stmt_start { get; set; }
        public long stmt_end { get; set; }   
        public string lastwaittype { get; set; }
        public string waitresource { get; set; }
        public string blocked { get; set; }
    }
}
