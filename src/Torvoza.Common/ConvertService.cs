/*
 * Lenient conversions of database values: null and DBNull become "", and text that fails to parse
 * gives 0 or false instead of throwing.
 */
using System;

namespace Torvoza.Common
{
    public static class ConvertService
    {
        public static string ConvertToString(object value)
        {
            return value == null || value is DBNull ? "" : value.ToString();
        }

        public static decimal ConvertToDecimal(object value)
        {
            // Parsed with the current culture; "abc" or "" gives 0.
            decimal.TryParse(ConvertToString(value), out var result);
            return result;
        }

        public static int ConvertToInt(object value)
        {
            // The cast truncates toward zero: "3.9" gives 3, "-3.9" gives -3.
            return (int)ConvertToDecimal(value);
        }

        public static bool ConvertToBool(object value)
        {
            var text = ConvertToString(value).Trim();
            // Only "1" or "true" in any case, after trimming, count as true.
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
