/*
 * An HTTP response that is either built for sending or parsed from received bytes. The constructor
 * sets the status, the Secure cookie flag and the mandatory headers. ToString writes the status
 * line, the headers and the Set-Cookie lines, ending in a blank line. Parse first runs the base
 * header parse, then splits the stored status line into version, numeric code and description.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;

namespace IxleTo
{
    public class HttpRespond : HttpMsg
    {
        private HttpStatusCode StatusCode = HttpStatusCode.OK;
        private string StatusDescription = "OK";
        private bool Secured = true;

        /// <summary>
        /// zero_content_length adds a Content-Length of 0. Then the version is fixed to HTTP/1.1
        /// and Connection: Keep-Alive is added.
        /// </summary>
        public HttpRespond(HttpStatusCode return_code, string respond_status, bool secured, bool zero_content_length=false)
        {
            StatusCode = return_code;
            StatusDescription = respond_status;
            Secured = secured;
            if (zero_content_length)
            {
                Headers["Content-Length"] = "0";
            }
            Set_mandatory_headers();
        }

        /// <summary>
        /// HTTP Respond Parser. 
        /// </summary>
        /// <param name="handshake_request">Bytes to be parsed</param>
        /// <param name="handshake_request_len">Length of bytes to be parsed</param>
        /// <param name="secured">secured</param>
        /// <param name="error">Out parameter. Parsing error description as output</param>
        /// <returns></returns>
        public override HTTP.ParseStatus Parse(byte[] handshake_request, int handshake_request_len, bool secured, out string error)
        {
            HTTP.ParseStatus general_parse_status = base.Parse(handshake_request, handshake_request_len, secured, out error);
            if (general_parse_status != HTTP.ParseStatus.Succeeded)
            {
                return general_parse_status;
            }

            // "HTTP/1.1 404 Not Found" splits into HTTP/1.1, 404, Not and Found, giving version
            // 1.1, NotFound and the description "Not Found". Fewer than three parts fails.
            string[] parts = FirstLine.Split(' ');
            if (parts.Length < 3)
            {
                error = "Invalid status line: " + FirstLine;
                return HTTP.ParseStatus.Failed;
            }
            try
            {
                // Takes the text after the last slash, so a first part without a slash is parsed
                // whole and fails unless it is itself a version.
                string version = parts[0].Substring(parts[0].LastIndexOf('/') + 1);
                ProtocolVersion = Version.Parse(version);
            }
            catch
            {
                error = "Invalid protocol version: " + parts[0];
                return HTTP.ParseStatus.Failed;
            }

            try
            {
                // Non-numeric or negative codes throw in uint.Parse, and numbers with no
                // HttpStatusCode member, such as 299, are rejected. In that last case StatusCode
                // already holds the rejected number.
                StatusCode = (HttpStatusCode)uint.Parse(parts[1]);
                if (!Enum.IsDefined(typeof(HttpStatusCode), StatusCode))
                {
                    throw new InvalidDataException();
                }
            }
            catch
            {
                error = "Invalid status code: " + parts[1];
                return HTTP.ParseStatus.Failed;
            }

            // Words after the code are rejoined with single spaces, restoring the reason phrase.
            StatusDescription = parts[2];
            if (parts.Length > 3)
            {
                for (int i = 3; i < parts.Length; i++)
                {
                    StatusDescription += " " + parts[i];
                }
            }

            return HTTP.ParseStatus.Succeeded;
        }

        private void Set_mandatory_headers()
        {
            ProtocolVersion = HTTP.ServerHttpVersion;
            Headers["Connection"] = "Keep-Alive";
        }

        public override string ToString()
        {
            // Writes a status line such as "HTTP/1.1 200 OK", followed by one "Name: value" line
            // per header in the table's enumeration order.
            string line = "HTTP/" + ProtocolVersion.ToString() + " " + (int)StatusCode + " " + StatusDescription;
            foreach (DictionaryEntry di in Headers)
            {
                line += Environment.NewLine + di.Key + ": " + di.Value;
            }

            if (Cookies.Count > 0)
            {
                foreach (Cookie c in Cookies)
                {
                    line += Environment.NewLine + "Set-Cookie: " + c.Name + "=" + c.Value;
                    // Each cookie gets its own Set-Cookie line. Path defaults to /, and Expires,
                    // in RFC 1123 form, appears only when the cookie has an expiry set.
                    line += "; Path=" + (!string.IsNullOrEmpty(c.Path) ? c.Path : "/");
                    if (c.Expires != HTTP.INVALID_DATE_TIME)
                    {
                        line += "; Expires=" + c.Expires.ToString("R");
                    }
                    // The Secure attribute follows the secured flag given to the constructor, not
                    // the cookie's own setting.
                    if (Secured)
                    {
                        line += "; Secure";
                    }
                    if (c.HttpOnly)
                    {
                        line += "; HttpOnly";
                    }
                }
            }
            // The trailing blank line ends the header block, matching HTTP.HeaderTerminator.
            line += Environment.NewLine + Environment.NewLine;
            return line;
        }
    }
}
