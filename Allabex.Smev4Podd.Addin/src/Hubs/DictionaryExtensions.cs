/*
 * Formats a dictionary as one "key = value" line per entry for trace logs. Keys are padded to the
 * longest key so the equals signs line up. The two overloads differ only in value type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Allabex.Smev4Podd.Addin.Hubs
{
    public static class DictionaryExtensions
    {
        public static string ToLogString(this IDictionary<string, object> dict, bool orderByKey = true)
        {
            var sb = new StringBuilder();
            // Max over an empty key set throws InvalidOperationException, so an empty dictionary
            // cannot be formatted.
            var maxLength = dict.Keys.Max(key => key.Length);
            var orderedKeys = orderByKey ? dict.Keys.OrderBy(k => k).ToList() : dict.Keys.ToList();
            foreach (var key in orderedKeys)
            {
                // Example: keys a and bcd give "a   = 1" and "bcd = 2".
                sb.AppendLine($"{key.PadRight(maxLength)} = {dict[key]}");
            }
            return sb.ToString();
        }

        public static string ToLogString(this IDictionary<string, string> dict, bool orderByKey = true)
        {
            var sb = new StringBuilder();
            var maxLength = dict.Keys.Max(key => key.Length);
            var orderedKeys = orderByKey ? dict.Keys.OrderBy(k => k).ToList() : dict.Keys.ToList();
            foreach (var key in orderedKeys)
            {
                sb.AppendLine(key.PadRight(maxLength) + " = " + dict[key]);
            }
            return sb.ToString();
        }
    }
}
