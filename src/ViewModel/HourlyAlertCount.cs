/*
 * A plain record of one hour's major and minor alert counts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NLog;
using priteZaCommon.Model;
using priteZaCommon;

namespace quateRo.ViewModel
{
    public class HourlyAlertCount
    {
        public DateTime Hour { get; set; }
        public int MajorAlerts { get; set; }
        public int MinorAlerts { get; set; }
    }
}
