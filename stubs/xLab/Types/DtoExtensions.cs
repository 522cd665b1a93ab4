// Stand-in for the maker's LIS client library (xLab.Types): a visit's height or weight as the text
// the web portal stores ("72.5", "180"; null stays null).
using System.Globalization;

namespace xLab.Types
{
    public static class DtoExtensions
    {
        public static string ToFormattedString(this decimal? value_)
        {
            return value_?.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
