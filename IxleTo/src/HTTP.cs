/*
 * Shared HTTP constants and a base message class for HTTP handling. HTTP holds the encoding, the
 * string comparison rules, size limits and the header terminator that HttpMsg.Parse searches for,
 * so header parsing and response writing agree on case rules and line endings. HttpMsg keeps a
 * case-insensitive header table, cookies and raw content. Parse fills the first line and headers
 * once, and subclasses such as HttpRespond then interpret FirstLine. Clone copies state from
 * another message, and clear resets it so an instance can be parsed again.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;

namespace IxleTo
{
    public static class HTTP
    {
        public static readonly Hashtable MimeTypes;

        /// <summary>
        /// Checks the method against GET, POST, OPTIONS and CONNECT with an ordinal, case-sensitive
        /// match. In prefix mode http_method must be the first four characters of the request line,
        /// so GET is matched together with its trailing space: "GET /index" gives "GET ", while
        /// OPTIONS and CONNECT are recognised by "OPTI" and "CONN". HEAD and PUT are accepted in
        /// neither mode.
        /// </summary>
        public static bool IsMethodSupported(string http_method, bool compare_first_4_chars_only)
        {
            if (!compare_first_4_chars_only)
                return http_method.Equals("GET", HeaderMethodNameComparison) ||
                       http_method.Equals("POST", HeaderMethodNameComparison) ||
                       http_method.Equals("OPTIONS", HeaderMethodNameComparison) ||
                   http_method.Equals("CONNECT", HeaderMethodNameComparison);
            return http_method.Equals("GET ", HeaderMethodNameComparison) ||
                   http_method.Equals("POST", HeaderMethodNameComparison) ||
                   http_method.Equals("OPTI", HeaderMethodNameComparison) ||
                   http_method.Equals("CONN", HeaderMethodNameComparison);
        }

        public static readonly Encoding Charset = Encoding.UTF8;
        /// <summary>
        /// Method names compare case-sensitively, while URIs, header names and header values
        /// compare case-insensitively. HeaderFieldNameComparer backs the header table in HttpMsg.
        /// </summary>
        public static readonly StringComparison HeaderMethodNameComparison = StringComparison.Ordinal;
        public static readonly StringComparison HeaderURIComparison = StringComparison.OrdinalIgnoreCase;
        public static readonly StringComparer HeaderFieldNameComparer = StringComparer.OrdinalIgnoreCase;
        public static readonly StringComparison HeaderFieldNameComparison = StringComparison.OrdinalIgnoreCase;
        public static readonly StringComparison HeaderFieldValueComparison = StringComparison.OrdinalIgnoreCase;
        public static readonly Version ServerHttpVersion = HttpVersion.Version11;
        /// <summary>
        /// Two consecutive newlines mark the end of the header block. With Windows line endings
        /// this is the four bytes CR LF CR LF, and HttpRespond.ToString ends its output with the
        /// same sequence.
        /// </summary>
        public static readonly byte[] HeaderTerminator = Charset.GetBytes(Environment.NewLine + Environment.NewLine);
        public static readonly char URL_QUERY_SEPARATOR = '?';
        public static readonly Char[] SplitByQuestionMarkChar = {URL_QUERY_SEPARATOR};
        /// <summary>
        /// Default DateTime value, used as the marker for a cookie with no expiry when a response
        /// is written.
        /// </summary>
        public static readonly DateTime INVALID_DATE_TIME = new DateTime();
        public static readonly int MSG_HEADER_MAX_SIZE_BYTES = 39321;
        public static readonly int MSG_PAYLOAD_MAX_SIZE_BYTES = 39321;
        /// <summary>
        /// Sum of the two limits, 78642 bytes.
        /// </summary>
        public static readonly int MSG_MAX_SIZE_BYTES = HTTP.MSG_HEADER_MAX_SIZE_BYTES + HTTP.MSG_PAYLOAD_MAX_SIZE_BYTES;

        public static readonly byte[] _100ContinueRespond;

        public static class Method
        {
            public const string Connect = "CONNECT";
            public const string Get = "GET";
            public const string Head = "HEAD";
            public const string Options = "OPTIONS";
            public const string Post = "POST";
            public const string Put = "PUT";
        }
        public enum ParseStatus
        {
            /// <summary>
            /// Got a valid request.
            /// </summary>
            Succeeded,

            /// <summary>
            /// HTTP header is incomplete.
            /// </summary>
            IncompleteHeader,

            /// <summary>
            /// HTTP protocol data (i.e. payload) is incomplete.
            /// </summary>
            IncompleteData,

            /// <summary>
            /// The client expects a 100-continue reply before it sends the payload.
            /// </summary>
            Expect100Continue,

            /// <summary>
            /// Some error occured (e.g. transfer encoding, mis-formatted header etc.).
            /// </summary>
            Failed,
        };

    }

    /// <summary>
    /// Base for HTTP messages. It holds the first line, a header table, cookies and raw body bytes,
    /// and subclasses interpret FirstLine after Parse.
    /// </summary>
    public abstract class HttpMsg : IEnumerable
    {
        /// <summary>
        /// Indexer over the header table. Lookups ignore case, a missing name returns null, and
        /// assigning replaces any earlier value for that name.
        /// </summary>
        public string this[string key]
        {
            get { return (string)Headers[key]; }
            set { Headers[key] = value; }
        }

        /// <summary>
        /// Offset just past the header terminator once the header scan succeeds, so body bytes
        /// start here; it stays -1 until then.
        /// </summary>
        public int EndOfHeaderPos = -1;
        public bool GotHeader;

        public Version ProtocolVersion;

        protected string FirstLine = string.Empty;
        public byte[] RawContent;
        /// <summary>
        /// Keys compare case-insensitively, so "content-length" and "Content-Length" share one
        /// entry.
        /// </summary>
        protected Hashtable Headers = new Hashtable(HTTP.HeaderFieldNameComparer);

        public CookieCollection Cookies = new CookieCollection();


        protected void Clone(HttpMsg other)
        {
            EndOfHeaderPos = other.EndOfHeaderPos;
            GotHeader = other.GotHeader;
            FirstLine = other.FirstLine;
            ProtocolVersion = new Version(other.ProtocolVersion.ToString(2));

            if (other.Cookies != null)
            {
                Cookies.Add(other.Cookies);
            }

            if (other.RawContent != null)
            {
                RawContent = new byte[other.RawContent.Length];
                Buffer.BlockCopy(other.RawContent, 0, RawContent, 0, other.RawContent.Length);
            }

            foreach (DictionaryEntry di in other.Headers)
            {
                Headers[di.Key] = di.Value;
            }
        }

        /// <summary>
        /// Resets the message to its unparsed state so Parse can run again. The cookie collection
        /// is replaced only when it holds entries.
        /// </summary>
        protected void clear()
        {
            EndOfHeaderPos = -1;
            GotHeader = false;
            FirstLine = string.Empty;
            ProtocolVersion = null;
            RawContent = null;
            Headers.Clear();

            if (Cookies.Count > 0)
            {
                Cookies = new CookieCollection();
            }
        }

        /// <summary>
        /// Yields each header as a DictionaryEntry; cookies and the first line are not included.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (DictionaryEntry di in Headers)
            {
                yield return di;
            }
        }

        /// <summary>
        /// Parses the raw bytes received in an HTTP handshake message.
        /// </summary>
        /// <param name="handshake_request">Raw handshake bytes.</param>
        /// <param name="handshake_request_len">number of bytes in handshake_request to be parsed.</param>
        /// <param name="secured">secured</param>
        /// <param name="error">Out parameter. Error message in the event a parsing error was encountered.</param>
        /// <returns></returns>
        public virtual HTTP.ParseStatus Parse(byte[] handshake_request, int handshake_request_len, bool secured, out string error)
        {
            error = null;

            // GotHeader is set before the header lines are read, so even a failed parse blocks a
            // second call until clear is used.
            if (GotHeader)
            {
                // a message that has already been parsed must not be parsed again
                error = "Internal gateway error";
                return HTTP.ParseStatus.Failed;
            }

            int? headerEnd = null;
            if (!GotHeader)
            {
                // Searches only the first handshake_request_len bytes. A missing terminator, or
                // one at offset 0 with no header text before it, means more data is needed.
                headerEnd = Indexing.IndexOf(handshake_request, HTTP.HeaderTerminator, 0, handshake_request_len);
                if (!headerEnd.HasValue || headerEnd.Value <= 0)
                {
                    return HTTP.ParseStatus.IncompleteHeader;
                }
            }

            GotHeader = true;

            // For a header ending at offset 100 with a four-byte terminator, EndOfHeaderPos is
            // 104.
            EndOfHeaderPos = headerEnd.Value + HTTP.HeaderTerminator.Length;
            try
            {
                string line;
                string last_field_name = string.Empty;
                // Only the bytes before the terminator are decoded. ReadLine splits on CR, LF or
                // CRLF, and the loop stops at the first empty line.
                using (StringReader reader = new StringReader(HTTP.Charset.GetString(handshake_request, 0, headerEnd.Value)))
                {
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        // The first non-empty line is stored as is, as the request or status line.
                        if (string.IsNullOrEmpty(FirstLine))
                        {
                            FirstLine = line;
                        }
                        else
                        {
                            // A line starting with a tab continues the previous field: its trimmed
                            // text is appended with no separator, so "X: a" followed by a tab and
                            // "b" stores "ab" under X.
                            if (line.StartsWith("\t") && !string.IsNullOrEmpty(last_field_name))
                            {
                                string previousValue = this[last_field_name];
                                this[last_field_name] = previousValue + line.Trim();
                            }
                            else
                            {
                                // A line with no colon gives index -1, so Substring throws and the
                                // catch below reports Failed. Names are trimmed on both sides,
                                // values only of leading spaces, and a repeated name keeps its
                                // last value.
                                int index = line.IndexOf(':');
                                string key = line.Substring(0, index);
                                if (!string.IsNullOrEmpty(key))
                                {
                                    key = key.Trim();
                                }
                                string value = line.Substring(index + 1);
                                if (!string.IsNullOrEmpty(value))
                                {
                                    value = value.TrimStart(' ');
                                }
                                // A line starting with a colon, or with only spaces before it, has
                                // an empty name and is skipped without changing last_field_name.
                                if (!string.IsNullOrEmpty(key))
                                {
                                    this[key] = value;
                                    last_field_name = key;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                error = "Parser failed : " + ESGConnection.FullMessage(e);
                return HTTP.ParseStatus.Failed;
            }
            return HTTP.ParseStatus.Succeeded;
        }
    }
}
