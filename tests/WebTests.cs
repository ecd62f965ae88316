using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    [ServiceContract]
    public interface IWebSite
    {
        [OperationContract, WebGet(UriTemplate = "file?name={name}")]
        Stream GetFile(string name);

        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "xml")]
        Stream EchoXml(Stream body);
    }

    /// <summary>
    /// A site the way the library's callers write one: files from one folder, XML in and out.
    /// </summary>
    public class WebSite : IWebSite
    {
        /// <summary>
        /// WebServiceHost creates WebSite instances from the type, so the folder is passed through
        /// this static field rather than a constructor.
        /// </summary>
        public static string Folder;

        public Stream GetFile(string name)
        {
            Stream error;
            // When the name is refused or the file is missing, FileToLoad returns null and sets
            // error to the stream to send back.
            var file = WcfUtilities.FileToLoad(name, Folder, out error);
            return file == null ? error : file.OpenRead();
        }

        public Stream EchoXml(Stream body)
        {
            var request = WebSiteXmlUtilities.ServerParseIncomingXmlData(body);
            // The reply is sent as UTF-16, and the test checks this through the response charset.
            return WebSiteXmlUtilities.ServerReturnXml(new XElement("Reply", request.Root.Value), Encoding.Unicode);
        }
    }

    public class WebTests
    {
        /// <summary>
        /// The cookie-keeping client with a 10 s bound on each request.
        /// </summary>
        class Client : WebClientEx
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                // The timeout is 10000 ms, so a server that never answers fails the test instead
                // of hanging it.
                request.Timeout = 10000;
                return request;
            }
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener releases it so the
            // caller can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Theory]
        [InlineData("net.pipe://localhost/Svc", typeof(NetNamedPipeBinding), "net.pipe://localhost/Svc")]
        [InlineData("net.tcp://host:8000/app/Svc", typeof(NetTcpBinding), "net.tcp://host:8000/app/Svc")]
        [InlineData("ws.http://host/app/Svc", typeof(WSHttpBinding), "http://host/app/Svc")]
        [InlineData("http://host/app/Svc", typeof(BasicHttpBinding), "http://host/app/Svc")]
        public void PseudoUrlsGiveBindingAndEndpoint(string pseudoUrl, Type bindingType, string endpoint)
        {
            var binding = WcfUtilities.CreateBinding(pseudoUrl);
            Assert.IsType(bindingType, binding);
            Assert.Equal(new Uri(endpoint), WcfUtilities.CreateEndpointAddress(pseudoUrl).Uri);
            Assert.Equal(endpoint, WcfUtilities.GetUrl(pseudoUrl));
            // The pseudo-scheme picks the binding. "ws.http" maps to WSHttpBinding, but the
            // endpoint it gives is plain http.
            Assert.Equal("Svc", WcfUtilities.GetServiceName(pseudoUrl));
            Assert.Equal(SecurityMode.None, (binding as NetTcpBinding)?.Security.Mode ?? SecurityMode.None);
        }

        [Fact]
        public void UnknownPseudoUrlIsRefused()
        {
            var e = Assert.Throws<TranslationException>(() => WcfUtilities.CreateBinding("tcp://host/Svc"));
            Assert.Equal(TranslatableMessage.Create(UtilityException.UnrecognizedPsuedoUrl, "tcp://host/Svc"), e.TranslatableMessage);
        }

        [Theory]
        [InlineData("https://host/site", WebHttpSecurityMode.Transport)]
        [InlineData("http://host/site", WebHttpSecurityMode.None)]
        public void WebBindingUsesTransportSecurityForHttps(string url, WebHttpSecurityMode mode)
        {
            Assert.Equal(mode, WebUtilities.GetWebHttpBinding(url).Security.Mode);
        }

        [Fact]
        public void WebServiceHostServesFilesOfItsFolderOnlyAndXml()
        {
            var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            WebSite.Folder = Path.Combine(root, "site");
            Directory.CreateDirectory(WebSite.Folder);
            File.WriteAllText(Path.Combine(WebSite.Folder, "page.html"), "<p>hello</p>");
            File.WriteAllText(Path.Combine(WebSite.Folder, "noextension"), "x");
            File.WriteAllText(Path.Combine(root, "secret.txt"), "secret");
            // "site2" shares the prefix "site", so serving its file would mean the folder check
            // compares only a string prefix.
            Directory.CreateDirectory(WebSite.Folder + "2");
            File.WriteAllText(Path.Combine(WebSite.Folder + "2", "secret.txt"), "secret");

            var url = "http://127.0.0.1:" + FreePort() + "/site";
            var host = new WebServiceHost(typeof(WebSite), new Uri(url));
            host.AddServiceEndpoint(typeof(IWebSite), WebUtilities.GetWebHttpBinding(url), "");
            host.Open();
            try
            {
                using (var client = new Client())
                {
                    Assert.Equal("<p>hello</p>", client.DownloadString(url + "/file?name=page.html"));
                    // Paths that leave the folder, absolute paths and files with no extension are
                    // refused with 403. Only a missing file gives 404.
                    foreach (var refused in new[] { "../secret.txt", "../site2/secret.txt", "noextension", Path.Combine(root, "secret.txt"), "missing.txt" })
                    {
                        var e = Assert.Throws<WebException>(() => client.DownloadString(url + "/file?name=" + Uri.EscapeDataString(refused)));
                        var status = ((HttpWebResponse)e.Response).StatusCode;
                        Assert.Equal(refused == "missing.txt" ? HttpStatusCode.NotFound : HttpStatusCode.Forbidden, status);
                    }

                    var reply = client.ProcessXmlRequest(url + "/xml", new XElement("Request", "grüße"));
                    Assert.Equal("utf-16", WebSiteXmlUtilities.GetEncoding(client.ResponseHeaders).WebName);
                    Assert.Equal(new XElement("Reply", "grüße").ToString(), reply.ToString());
                }
            }
            finally
            {
                // Abort closes the host without waiting, and the folder tree is deleted even when
                // an assertion fails.
                host.Abort();
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Serves each request on 127.0.0.1 with respond until the listener is closed.
        /// </summary>
        static HttpListener Listen(out string url, Action<HttpListenerContext> respond)
        {
            url = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext throws once the listener is closed, which ends the loop and
                        // the background task.
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // respond runs on the background task, and each response is closed after it so
                    // the client's request completes.
                    respond(context);
                    context.Response.Close();
                }
            });
            return listener;
        }

        static void Reply(HttpListenerContext context, string contentType, byte[] body)
        {
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        [Fact]
        public void JsonIsSentAndReceivedInUtf8WithTheSessionCookie()
        {
            string url;
            using (Listen(out url, c =>
            {
                if (c.Request.HttpMethod == "GET")
                {
                    c.Response.SetCookie(new Cookie("sid", "42"));
                    Reply(c, "application/json", Encoding.UTF8.GetBytes("{\"a\":\"é\"}"));
                }
                else if (c.Request.ContentType == "application/json; charset=utf-8;" && c.Request.Headers["Cookie"] == "sid=42")
                {
                    Reply(c, "application/json", new BinaryReader(c.Request.InputStream).ReadBytes((int)c.Request.ContentLength64));
                }
                else
                {
                    c.Response.StatusCode = 400;
                }
            }))
            using (var client = new Client())
            {
                Assert.Equal("{\"a\":\"é\"}", client.ProcessJsonRequest(url + "json"));
                Assert.Equal("{\"q\":\"ü€\"}", client.ProcessJsonRequest(url + "json", "{\"q\":\"ü€\"}"));

                // A fresh Client has no cookie, so this request is refused. The exception message
                // ends with the URL in parentheses.
                var e = Assert.Throws<WebException>(() => new Client().ProcessJsonRequest(url + "json", "{}"));
                Assert.EndsWith("(" + url + "json)", e.Message);
                Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)e.Response).StatusCode);
            }
        }

        [Theory]
        [InlineData("text/xml; charset=utf-16", "utf-16")]
        [InlineData("text/xml; charset=iso-8859-1; q=1", "iso-8859-1")]
        [InlineData("text/xml", "utf-8")]
        public void XmlReplyIsReadInTheCharsetOfItsContentType(string contentType, string charset)
        {
            string url;
            string received = null;
            using (Listen(out url, c =>
            {
                received = c.Request.ContentType + " " + XDocument.Load(c.Request.InputStream).Root;
                Reply(c, contentType, Encoding.GetEncoding(charset).GetBytes("<Reply>grüße</Reply>"));
            }))
            using (var client = new Client())
            {
                var reply = client.ProcessXmlRequest(url, new XElement("Request", "ü"));
                // The request body is always sent as UTF-8, whatever charset the reply uses.
                Assert.Equal("text/xml; charset=utf-8; <Request>ü</Request>", received);
                Assert.Equal("grüße", reply.Value);
            }
        }
    }
}
