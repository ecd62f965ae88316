using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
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
            Openssl("req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -addext subjectAltName=DNS:localhost -days 1 -keyout key.pem -out cert.pem");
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
            Task.Run(async () =>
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
                Assert.Contains($"login {seen} host=127.0.0.1 port={hostPort}", log.ToString());
            }
            finally
            {
                gateway.Stop();
                echo.Stop();
            }
        }
    }
}
