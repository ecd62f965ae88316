/*
 * Shared separator arrays for String.Split. Every Split call that uses a field shares one array
 * instance, so callers must not change its elements.
 */
using System;

namespace IxleTo
{
    static class SplitCharacters
    {
        public static readonly char[] SplitByColonChar = {':'};
        public static readonly char[] SplitBySemiColonChar = { ';' };
        public static readonly char[] SplitByForwardSlashChar = {'/'};
        public static readonly char[] SplitByCommaChar = {','};
        public static readonly char[] SplitByEqualsChar = {'='};
        public static readonly char[] SplitByAmpersandChar = {'&'};
        public static readonly char[] SplitByPipeChar = {'|'};
        public static readonly char[] SplitBySpaceChar = (new[] { ' ' });
        public static readonly char[] SplitByDashChar = { '-' };
        /// <summary>
        /// Splits a bracketed IPv6 endpoint: "[::1]:443" gives "[::1" and "443".
        /// </summary>
        public static readonly string[] SplitByIPv6Terminator = { "]:" };
        public static readonly string[] SplitByNewLine = { Environment.NewLine };
    }
}
