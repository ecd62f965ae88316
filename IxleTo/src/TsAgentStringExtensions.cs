using System.Text;

namespace IxleTo
{
    /// <summary>
    /// The text of the server agent's channel.
    /// </summary>
    static class TsAgentStringExtensions
    {
        /// <summary>
        /// The channel hands over the agent's single-byte text packed two bytes to a UTF-16
        /// character; this unpacks it.
        /// </summary>
        internal static string UnicodeToAscii(this string unicodeMessage)
        {
            return Encoding.ASCII.GetString(Encoding.Unicode.GetBytes(unicodeMessage));
        }

        /// <summary>
        /// One argument of a ';'-separated message: null is empty, and a value holding ';' or '"'
        /// is put in double quotes with its quotes doubled.
        /// </summary>
        internal static string QuoteForTsagent(this string arg)
        {
            if (arg == null)
            {
                return "";
            }
            return arg.IndexOfAny(new[] { ';', '"' }) < 0 ? arg : "\"" + arg.Replace("\"", "\"\"") + "\"";
        }
    }
}
