using System.Collections;
using System.Linq;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// A type that compares its whole content with another object's.
    /// </summary>
    public interface IDeepComparable
    {
        bool DeepCompare(object compareTo);
    }

    public static class DeepCompareUtils
    {
        /// <summary>
        /// Hands a comparison's result back; the one place to stop at when a comparison fails.
        /// </summary>
        public static bool Result(bool result)
        {
            return result;
        }

        /// <summary>
        /// Compares dictionaries by key and value, other collections item by item, comparable
        /// types through IDeepComparable, and the rest with Equals.
        /// </summary>
        public static bool DeepCompare(object a, object b)
        {
            if (a == null || b == null)
            {
                return Result(a == b);
            }
            if (a is IDeepComparable)
            {
                return ((IDeepComparable)a).DeepCompare(b);
            }
            if (a is IDictionary && b is IDictionary)
            {
                var da = (IDictionary)a;
                var db = (IDictionary)b;
                return Result(da.Count == db.Count && da.Keys.Cast<object>().All(k => db.Contains(k) && DeepCompare(da[k], db[k])));
            }
            if (a is IEnumerable && b is IEnumerable && !(a is string))
            {
                var la = ((IEnumerable)a).Cast<object>().ToList();
                var lb = ((IEnumerable)b).Cast<object>().ToList();
                return Result(la.Count == lb.Count && la.Zip(lb, DeepCompare).All(r => r));
            }
            return Result(a.Equals(b));
        }
    }
}
