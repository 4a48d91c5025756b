/*
 * Exposes a start and end DateTime pair that callers can read and set.
 */
using System;

namespace quateRo.ViewModel
{
    interface IControllableDateRange
    {
        DateTime DtDtpStart { get; set; }
        DateTime DtDtpEnd { get; set; }
    }
}
