/*
 * Bundles a ServerHistoryVM, instance and drive names, a list of integer dates and three nullable
 * times into one settable parameter object.
 */
using System;
using System.Collections.Generic;
using quateRo.ViewModel;

namespace quateRo.View.Sql
{
    public class LogDbReaderParams
    {
        public ServerHistoryVM VM { get; set; }
        public string InstanceName { get; set; }
        public string DriveName { get; set; }
        public List<int> Dates { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DateTime? AlertTime { get; set; }
    }
}
