using System.Globalization;
using System.Resources;

namespace quateRo.ViewModel.Sql
{
    /// <summary>
    /// The texts of Strings.resx.
    /// </summary>
    internal class Strings
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new ResourceManager("quateRo.ViewModel.Sql.Strings", typeof(Strings).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string TimeInSeconds => ResourceManager.GetString("TimeInSeconds", Culture);
    }
}
