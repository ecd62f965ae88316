using Lorsalia.Utilities.Generic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace IxleTo
{
    /// <summary>
    /// Request line, Host checks, cookies and Content-Length checks on top of the shared header
    /// parsing.
    /// </summary>
    public class HttpRequest : HttpMsg
    {
        private string Method;
        public string Path;
        private string Query;
        public string Host;

        private long BytesLeftToWrite;

        public HttpRequest(string protocol_version, string method, string path, string query)
        {
            ProtocolVersion = new Version(protocol_version);
            Method = method;
            Path = path;
            Query = query;
        }

        /// <summary>
        /// Parses the raw bytes received in an HTTP handshake message.
        /// </summary>
        /// <param name="handshake_request">Raw handshake bytes.</param>
        /// <param name="handshake_request_len"></param>
        /// <param name="secured">secure TLS connection</param>
        /// <param name="error">Error message in the event a parsing error was encountered.</param>
        /// <param name="raw_content_offset">Start of payload (excluding header)</param>
        /// <param name="raw_content_count">Payload length</param>
        /// <returns></returns>
        private HTTP.ParseStatus Parse(byte[] handshake_request, int handshake_request_len, bool secured, out string error, out int raw_content_offset, out int raw_content_count)
        {
            raw_content_offset = 0;
            raw_content_count = 0;

            HTTP.ParseStatus general_parse_status = base.Parse(handshake_request, handshake_request_len, secured, out error);
            if (general_parse_status != HTTP.ParseStatus.Succeeded)
            {
                return general_parse_status;
            }

            // The request line must be exactly method, target and version; extra spaces are
            // ignored.
            string[] parts = FirstLine.Split(SplitCharacters.SplitBySpaceChar, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3)
            {
                error = "Invalid request line: " + FirstLine;
                return HTTP.ParseStatus.Failed;
            }

            Method = parts[0];
            // Splits at the first '?' only; an empty query after '?' is dropped. Only the path is
            // unescaped, not the query.
            string[] path_query = parts[1].Split(HTTP.SplitByQuestionMarkChar, 2, StringSplitOptions.RemoveEmptyEntries);
            Path = Uri.UnescapeDataString(path_query[0]);

            if (!Path.StartsWith("/"))
            {
                error = "Path doesn't start with a '/'";
                return HTTP.ParseStatus.Failed;
            }

            if (path_query.Length == 2)
            {
                Query = path_query[1];
            }
            try
            {
                // "HTTP/1.1" becomes "1.1"; a bad version throws and is reported as Failed.
                string version = parts[2].Substring(parts[2].LastIndexOf('/') + 1);
                ProtocolVersion = Version.Parse(version);
            }
            catch
            {
                error = "Invalid protocol version: " + parts[2];
                return HTTP.ParseStatus.Failed;
            }

            Host = this["Host"];

            if (Host == null)
            {
                // mandatory even with HTTP/1.0 (see http://www.faqs.org/rfcs/rfc2068.html, section 19.6.1.1)
                error = "\"Host\" field is missing";
                return HTTP.ParseStatus.Failed;
            }

            if (Host == string.Empty)
            {
                error = "\"Host\" field is empty";
                return HTTP.ParseStatus.Failed;
            }
            IPAddress _ip;
            if (IPAddress.TryParse(Host, out _ip) == false)
            {
                // Setting HttpWebRequest.Host makes the framework validate the host name, and an
                // invalid one throws. The request itself is never sent.
                var hostValidator = (HttpWebRequest) WebRequest.Create("http://localhost");
                try
                {
                    hostValidator.Host = Host;
                }
                catch (Exception e)
                {
                    error = string.Format("\"Host\" field value \"{0}\" is invalid: {1}", Host, ESGConnection.FullMessage(e));
                    return HTTP.ParseStatus.Failed;
                }
            }

            if (!HTTP.IsMethodSupported(Method, false))
            {
                error = string.Format("Unsupported HTTP method \"{0}\"", Method);
                return HTTP.ParseStatus.Failed;
            }

            string cookies = this["Cookie"];
            if (cookies != null)
            {
                string[] cookie_tokens = cookies.Split(SplitCharacters.SplitBySemiColonChar, StringSplitOptions.RemoveEmptyEntries);
                foreach (string cookie in cookie_tokens)
                {
                    // Cookie pairs without '=' or with an empty value are skipped without error.
                    string[] name_value = cookie.Trim().Split(SplitCharacters.SplitByEqualsChar, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (name_value.Length == 2)
                    {
                        try
                        {
                            Cookies.Add(new Cookie(name_value[0], name_value[1]));
                        }
                        catch (Exception e)
                        {
                            error = string.Format("Invalid cookie (name: \"{0}\" value: \"{1}\"). Reason: {2}", name_value[0],name_value[1], ESGConnection.FullMessage(e));
                            return HTTP.ParseStatus.Failed;
                        }
                    }
                }
            }

            // handle data

            if (!Method.Equals("POST", HTTP.HeaderMethodNameComparison))
            {
                if (this["Content-Length"] != null)
                {
                    error = string.Format("Unsupported \"Content-Length\" field for HTTP method \"{0}\"", Method);
                    return HTTP.ParseStatus.Failed;
                }
                return HTTP.ParseStatus.Succeeded;
            }

            if (this["Content-Length"] == null)
            {
                string transferEncoding = this["Transfer-Encoding"];
                if (!string.IsNullOrEmpty(transferEncoding) && transferEncoding.IndexOf("chunked", HTTP.HeaderFieldValueComparison) >= 0)
                {
                    error = "\"Chunked\" transfer-encoding is not supported";
                }
                else
                {
                    error = "\"Content-Length\" field is missing";
                }
                return HTTP.ParseStatus.Failed;
            }

            long contentLength;
            if (!long.TryParse(this["Content-Length"], out contentLength))
            {
                error = string.Format("Failed parsing \"Content-Length\" value : {0}", this["Content-Length"]);
                return HTTP.ParseStatus.Failed;
            }

            // The payload offset and count stay 0 unless a POST gets this far, so failed parses
            // copy no content.
            raw_content_offset = EndOfHeaderPos;
            raw_content_count = handshake_request_len - EndOfHeaderPos;
            BytesLeftToWrite = contentLength - raw_content_count;
            // Extra bytes such as a pipelined next request are not kept; the whole request fails.
            if (BytesLeftToWrite < 0) // may heppen if more data follows next HTTP request (for example keep-alive) ?
            {
                error = string.Format("Got more data ({0}) than expected according to the \"Content-Length\" value ({1})", raw_content_count, contentLength);
                return HTTP.ParseStatus.Failed;
            }

            string expect = this["Expect"];
            if (!string.IsNullOrEmpty(expect) && string.Equals(expect, "100-continue", HTTP.HeaderFieldValueComparison))
            {
                if (ProtocolVersion < HttpVersion.Version11)
                {
                    error = "Expect100Continue should NOT come from HTTP clients older than 1.1";
                    return HTTP.ParseStatus.Failed;
                }

                // Expect is dropped so it is not passed on when the headers are written out again.
                Headers.Remove("Expect");
                // 100-continue is only reported when no body bytes came yet; if part of the body
                // is here, the normal completeness check applies.
                if (raw_content_count == 0)
                {
                    return HTTP.ParseStatus.Expect100Continue;
                }
            }

            if (raw_content_count != contentLength)
            {
                return HTTP.ParseStatus.IncompleteData;
            }
            return HTTP.ParseStatus.Succeeded;
        }

        public override HTTP.ParseStatus Parse(byte[] handshake_request, int handshake_request_len, bool secured, out string error)
        {
            int raw_content_offset;
            int raw_content_count;

            HTTP.ParseStatus parse_status = Parse(handshake_request, handshake_request_len, secured, out error, out raw_content_offset, out raw_content_count);
            // The payload bytes are copied even when the status is IncompleteData, so callers get
            // what has arrived so far.
            if (raw_content_count > 0)
            {
                RawContent = Utils.AllocateAndFill(handshake_request, raw_content_offset, raw_content_count);
            }
            return parse_status;
        }

        public override string ToString()
        {
            // Header order follows Hashtable enumeration, which is not the received order.
            // The path was unescaped by Parse, so it is escaped again for the request line.
            string line = Method + " " + Uri.EscapeUriString(Path).Replace("?", "%3F").Replace("#", "%23") + (string.IsNullOrEmpty(Query) ? string.Empty : "?" + Query) + " HTTP/" + ProtocolVersion.ToString();
            foreach (DictionaryEntry di in Headers)
            {
                line += Environment.NewLine + di.Key + ": " + di.Value;
            }
            line += Environment.NewLine + Environment.NewLine;
            return line;
        }
    }
}
