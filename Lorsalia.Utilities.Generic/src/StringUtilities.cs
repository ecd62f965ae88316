using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Lorsalia.Utilities.Generic
{
    public static class StringUtilities
    {
        /// <summary>
        /// Matches ${name}; the group "name" holds the variable's name.
        /// </summary>
        public const string VARIABLE_DOLLAR_CURLY = @"\$\{(?<name>[^}]*)\}";

        public static string EmptyAsNull(this string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }

        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// The text without the line breaks at its end.
        /// </summary>
        public static string Chomp(this string s)
        {
            return s?.TrimEnd('\r', '\n');
        }

        public static bool EqualsInvariantIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);
        }

        public static string Spaces(int count)
        {
            return new string(' ', Math.Max(count, 0));
        }

        /// <summary>
        /// Breaks text at spaces into lines of at most width characters, the first line indented
        /// by firstIndent and the others by indent; a word longer than a line stands alone.
        /// </summary>
        public static string WordWrap(string text, int firstIndent, int indent, int width = 79)
        {
            var result = new StringBuilder();
            var line = new StringBuilder(Spaces(firstIndent));
            int lineStart = firstIndent;
            foreach (string word in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Length > lineStart && line.Length + 1 + word.Length > width)
                {
                    result.AppendLine(line.ToString());
                    line.Clear().Append(Spaces(indent));
                    lineStart = indent;
                }
                if (line.Length > lineStart)
                {
                    line.Append(' ');
                }
                line.Append(word);
            }
            return result.Append(line).ToString();
        }

        /// <summary>
        /// Replaces each match of variablePattern by the value of its "name" group in values; a
        /// name that is not there is replaced by what errorAction returns for it.
        /// </summary>
        public static string ExpandVariables(string text, string variablePattern, IDictionary<string, object> values, Func<string, object> errorAction)
        {
            return Regex.Replace(text, variablePattern, m =>
            {
                string name = m.Groups["name"].Value;
                object value;
                if (values == null || !values.TryGetValue(name, out value))
                {
                    value = errorAction(name);
                }
                return Convert.ToString(value);
            });
        }

        /// <summary>
        /// The first maxBytes bytes in hex, followed by "..." when there are more.
        /// </summary>
        public static string ByteArrayToString(byte[] bytes, int maxBytes)
        {
            string hex = BitConverter.ToString(bytes.Take(maxBytes).ToArray()).Replace("-", " ");
            return bytes.Length > maxBytes ? hex + "..." : hex;
        }

        /// <summary>
        /// The string's bytes in UTF-8.
        /// </summary>
        public static byte[] GetBytes(this string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        public static bool IsNullOrWhiteSpace(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }
    }
}
