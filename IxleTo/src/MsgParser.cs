using System;
using System.Text;

namespace IxleTo
{
    /// <summary>
    /// The gateway's values: one digit giving how many digits the length has, the length in UTF-8
    /// bytes, then the value; "13SSL" is "SSL" and "10" the empty value.
    /// </summary>
    static class MsgParser
    {
        /// <summary>
        /// Reads the value at position and moves position past it.
        /// </summary>
        internal static string ReadParam(string message, ref int position)
        {
            int digits = int.Parse(message.Substring(position, 1));
            int length = int.Parse(message.Substring(position + 1, digits));
            int start = position + 1 + digits;
            int end = start;
            // The length counts UTF-8 bytes, the message is already text: count the bytes of
            // each character (a surrogate pair is 4).
            for (int bytes = 0; bytes < length; end++)
            {
                if (end >= message.Length)
                {
                    throw new FormatException($"Value at {position} is shorter than its length {length}");
                }
                char c = message[end];
                bytes += c < 0x80 ? 1 : (c < 0x800 || char.IsSurrogate(c)) ? 2 : 3;
            }
            position = end;
            return message.Substring(start, end - start);
        }

        internal static string SerializeParam(string value)
        {
            var length = Encoding.UTF8.GetByteCount(value).ToString();
            return length.Length + length + value;
        }
    }
}
