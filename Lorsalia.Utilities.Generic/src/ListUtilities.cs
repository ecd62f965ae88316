using System.Collections.Generic;
using System.Linq;

namespace Lorsalia.Utilities.Generic
{
    public static class ListUtilities
    {
        public static string ConcatenateToString<T>(this IEnumerable<T> items, string separator)
        {
            return string.Join(separator, items.Select(i => i == null ? "" : i.ToString()));
        }

        /// <summary>
        /// Comma-separated list.
        /// </summary>
        public static string CslString<T>(this IEnumerable<T> items)
        {
            return ConcatenateToString(items, ", ");
        }

        /// <summary>
        /// The items run together with no separator.
        /// </summary>
        public static string ConcatenateToString<T>(this IEnumerable<T> items)
        {
            return ConcatenateToString(items, "");
        }
    }
}
