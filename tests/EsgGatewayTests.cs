using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace IxleTo.Tests
{
    /// <summary>
    /// Sessions through the gateway (J5): IxleTo's ESGDataTransfer logs in to the stand-in gateway
    /// (stubs/EsgGateway), which relays to an echo server the test starts. A refused login shows a
    /// message box in Handshake.ParseHandshakeMessage, so that path is not run here.
    /// </summary>
    public class EsgGatewayTests : IDisposable
    {
        readonly string m_dir = Path.Combine(Path.GetTempPath(), "EsgGatewayTests-" + Guid.NewGuid().ToString("N"));
        readonly string m_trusted;
        readonly X509Certificate2 m_certificate;

        /// <summary>
        /// WebSocket.ValidateServerCertificate accepts only a certificate without policy errors and
        /// offers no hook, so the certificate for localhost is made with openssl and put into Mono's
        /// user trust store (hashed PEM files) for the test's run.
        /// </summary>
        public EsgGatewayTests()
        {
            Directory.CreateDirectory(m_dir);
            // A subject of its own gives the trusted file a name of its own, so runs at the same
            // time do not replace each other's.
            Openssl($"req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost/O={Path.GetFileName(m_dir)} -addext subjectAltName=DNS:localhost -days 1 -keyout key.pem -out cert.pem");
            Openssl("pkcs12 -export -in cert.pem -inkey key.pem -out gateway.pfx -passout pass:pfx -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            m_certificate = new X509Certificate2(Path.Combine(m_dir, "gateway.pfx"), "pfx");
            string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            m_trusted = Path.Combine(trust, Openssl("x509 -hash -noout -in cert.pem").Trim() + ".0");
            File.Copy(Path.Combine(m_dir, "cert.pem"), m_trusted, true);
        }

        public void Dispose()
        {
            File.Delete(m_trusted);
            Directory.Delete(m_dir, true);
        }

        string Openssl(string arguments)
        {
            var start = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, WorkingDirectory = m_dir, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                Task<string> errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, errors.Result);
                return output;
            }
        }

        [Theory]
        [InlineData("alice", "secret", null, "user=alice")]
        [InlineData("alice", null, "t0ken", "token=t0ken")]
        public void SessionThroughGatewayRelaysBothWays(string user, string password, string token, string seen)
        {
            var log = new StringWriter();
            var gateway = new EsgGateway.Gateway(m_certificate, "alice", "secret", "t0ken", log);
            gateway.Start(0);
            var echo = new TcpListener(IPAddress.Loopback, 0);
            echo.Start();
            Task echoed = Task.Run(async () =>
            {
                using (TcpClient host = await echo.AcceptTcpClientAsync())
                {
                    await host.GetStream().CopyToAsync(host.GetStream());
                }
            });
            string hostPort = ((IPEndPoint)echo.LocalEndpoint).Port.ToString();
            try
            {
                // As RdpController.SetupDataConnection sets it up for a gateway address.
                var esg = new ESGDataTransfer
                {
                    esgConnectionInfo = "localhost:" + gateway.Port,
                    esgAddress = "localhost",
                    esgPort = gateway.Port.ToString(),
                    rdpServerIP = "127.0.0.1",
                    rdpServerPort = hostPort,
                    Username = user,
                    Password = password,
                    ConnectToken = token,
                };
                esg.ConnectLocalsocket();
                Task.Run(esg.ListenLocalSocket);

                using (var client = new TcpClient("127.0.0.1", int.Parse(esg.localPort)))
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    // The gateway sends at most 16 KiB per frame, so the larger message comes back
                    // in several frames.
                    foreach (int size in new[] { 5, 100000 })
                    {
                        byte[] sent = Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray();
                        stream.Write(sent, 0, size);
                        var received = new byte[size];
                        for (int got = 0, n; got < size; got += n)
                        {
                            n = stream.Read(received, got, size - got);
                            Assert.NotEqual(0, n);
                        }
                        Assert.Equal(sent, received);
                    }
                }
                // The control hanging up closes the session through the gateway to the host.
                Assert.True(echoed.Wait(10000), "the host's connection stayed open");
                Assert.Contains($"login {seen} host=127.0.0.1 port={hostPort}", log.ToString());
            }
            finally
            {
                gateway.Stop();
                echo.Stop();
            }
        }

        /// <summary>
        /// A gateway that refuses the WebSocket upgrade, or closes the connection without an
        /// answer: the upgrade fails, and a read afterwards gives the end of the stream.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpgradeNotAnsweredFailsAndReadsTheEnd(bool refuse)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task server = Task.Run(async () =>
            {
                using (TcpClient client = await listener.AcceptTcpClientAsync())
                using (var tls = new SslStream(client.GetStream()))
                {
                    await tls.AuthenticateAsServerAsync(m_certificate, false, SslProtocols.Tls12, false);
                    var request = new StringBuilder();
                    var buffer = new byte[4096];
                    while (!request.ToString().Contains(Environment.NewLine + Environment.NewLine))
                    {
                        request.Append(Encoding.UTF8.GetString(buffer, 0, await tls.ReadAsync(buffer, 0, buffer.Length)));
                    }
                    if (refuse)
                    {
                        byte[] refusal = Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, "HTTP/1.1 403 Forbidden", "Content-Length: 0", "", ""));
                        await tls.WriteAsync(refusal, 0, refusal.Length);
                    }
                }
            });
            try
            {
                var websocket = new WebSocket("localhost", ((IPEndPoint)listener.LocalEndpoint).Port);
                websocket.ESGInitConnection();
                Task upgrade = Task.Run(() => websocket.UpgradeToWebSocketProtocol());
                Assert.True(Task.WaitAny(new[] { upgrade }, 10000) == 0, "the upgrade hung");
                Assert.True(upgrade.IsFaulted, "the upgrade did not fail");
                Task<Tuple<byte[], int>> read = websocket.ReadAsync();
                Assert.True(read.Wait(10000), "the read hung");
                Assert.Equal(0, read.Result.Item2);
                websocket.Dispose();
                server.Wait();
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
