/*
 * Distinguishes two log reader kinds for the view: Standard and Connectivity.
 */
using priteZaCommon;
using priteZaCommon.Model;

namespace quateRo.View
{
    public enum LogReaderType
    {
        Standard,
        Connectivity
    }
}
