/*
 * Client and server helpers for exchanging JSON and XML over HTTP. The client methods encode
 * requests as UTF-8, send them with WebClient and decode the reply bytes. A WebException is
 * rethrown with the URL appended to its message and with its status and response kept. On the
 * server, inside a WCF web operation, the request body is read with the charset named in the
 * request Content-Type, and XML is serialized into a rewound stream that the caller takes over.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using System.ServiceModel.Web;
using System.Text;
using System.Net;

namespace Lorsalia.Utilities.Generic
{
    public static class WebSiteXmlUtilities
    {
        public static string ProcessJsonRequest(this WebClient client, string url, string request)
        {
            return System.Text.Encoding.UTF8.GetString(ClientUploadJsonData(client, url, request));
        }

        public static string ProcessJsonRequest(this WebClient client, string url)
        {
            return System.Text.Encoding.UTF8.GetString(ClientDownloadJsonData(client, url));
        }

        /// <summary>
        /// The charset is read from ResponseHeaders after UploadData returns, so it describes this
        /// reply.
        /// </summary>
        public static XElement ProcessXmlRequest(this WebClient client, string url, XElement request)
        {
            byte[] byteArray = ClientUploadXmlData(client, url, request);

            Encoding encoding = GetEncoding(client.ResponseHeaders);
            return XDocumentUtilities.DeserializeXElement(byteArray, encoding);
        }

        public static Encoding GetEncoding(WebHeaderCollection headers)
        {
            return GetEncoding(headers["Content-type"]);
        }
        /// <summary>
        /// "text/xml; charset=utf-16" captures "utf-16". A missing header or charset gives UTF-8.
        /// The match is case-sensitive, so "Charset=" is not recognized. An unknown name makes
        /// Encoding.GetEncoding throw.
        /// </summary>
        public static Encoding GetEncoding(string contenttype)
        {
            var encoding = Encoding.UTF8;
            if (!string.IsNullOrEmpty(contenttype))
            {
                var match = Regex.Match(contenttype, @"charset=([^;]+)");
                if (match.Success)
                {
                    encoding = Encoding.GetEncoding(match.Groups[1].Value);
                }
            }
            return encoding;
        }

        private static byte[] ClientUploadJsonData(WebClient wc, string url, string json)
        {
            Encoding encoding = Encoding.UTF8;

            wc.Headers.Add("Content-Type", "application/json; charset=" + encoding.WebName + ";");
            using (MemoryStream byteStream = new MemoryStream())
            {
                try
                {
                    return wc.UploadData(url, encoding.GetBytes(json));
                }
                catch (WebException webException)
                {
                    // The new exception keeps the original as its inner exception, along with its
                    // status and response.
                    throw new WebException(webException.Message + " (" + url + ")", webException, webException.Status, webException.Response);
                }
            }
        }

        private static byte[] ClientDownloadJsonData(WebClient wc, string url)
        {
 
            {
                using (MemoryStream byteStream = new MemoryStream())
                {
                    try
                    {
                        return wc.DownloadData(url);
                    }
                    catch (WebException webException)
                    {
                        throw new WebException(webException.Message + " (" + url + ")", webException, webException.Status, webException.Response);
                    }
                }
            }

        }

        private static byte[] ClientUploadXmlData(WebClient wc, string url, XElement elt)
        {
            Encoding encoding = Encoding.UTF8;

            wc.Headers.Add("Content-Type", "text/xml; charset=" + encoding.WebName + ";");
            using (MemoryStream byteStream = new MemoryStream())
            {
                    XDocumentUtilities.SerializeXElement(byteStream, elt, encoding);

                try
                {
                    return wc.UploadData(url, byteStream.ToArray());
                }
                catch (WebException webException)
                {
                    throw new WebException(webException.Message + " (" + url + ")", webException, webException.Status, webException.Response);
                }
            }
        }


        public static XDocument ServerParseIncomingXmlData(System.IO.Stream strm)
        {
            // Decodes with the request's declared charset, or UTF-8 when there is none.
            Encoding encoding = GetEncoding(WebOperationContext.Current.IncomingRequest.ContentType);

            using (XmlReader reader = XmlReader.Create(new StreamReader(strm, encoding)))
            {
                return XDocument.Load(reader);
            }
        }

        /// <summary>
        /// byteStream is set to null once the stream is ready to return, so the finally disposes it
        /// only if serialization fails. On success the caller owns the open stream, positioned at 0
        /// so it is read from the start.
        /// </summary>
        public static Stream ServerReturnXml(XElement elt, Encoding encoding)
        {
            WebOperationContext.Current.OutgoingResponse.ContentType = "text/xml; charset=" + encoding.WebName + ";";
            MemoryStream byteStream = null;
            try
            {
                byteStream = new MemoryStream();

                XDocumentUtilities.SerializeXElement(byteStream, elt, encoding);

                byteStream.Seek(0, SeekOrigin.Begin);
                Stream res = byteStream;
                byteStream = null;
                return res;
            }
            finally
            {
                if (byteStream != null)
                {
                    byteStream.Dispose();
                }
            }
        }
    }
}
