/*
 * Pairs a timestamp key and a numeric value with an Alert in one settable data holder.
 */
using System;
using priteZaCommon;

namespace quateRo.View.Sql
{
    public class IgMarker
    {
        public IgMarker()
        {


        }

        public DateTime Key { get; set; }
        public double Value { get; set; }

        public Alert Alert { get; set; }
    }
}
