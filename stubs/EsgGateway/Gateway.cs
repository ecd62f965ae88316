// A small stand-in for the gateway server (ESG), written from what IxleTo sends and expects
// (IxleTo/src/WebSocket.cs, ESGConnection.cs, Handshake.cs): the real gateway can't be had here.
// TLS, the WebSocket upgrade, the login frame and its reply, then a relay to the host the login names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace EsgGateway
{
    /// <summary>
    /// Listens on a loopback port. Each connection: TLS with the given certificate, the WebSocket
    /// upgrade, the login frame checked against the user and password or the token given at start,
    /// the reply (status 0, or non-zero with a message), then bytes relayed both ways.
    /// </summary>
    public class Gateway
    {
        const string WebSocketKeyGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        const int OpcodeText = 1, OpcodeBinary = 2, OpcodeClose = 8;
        const int StatusOk = 0, StatusLoginRefused = 1, StatusHostUnreachable = 2, StatusBadLogin = 3;

        readonly X509Certificate2 m_certificate;
        readonly string m_user;
        readonly string m_password;
        readonly string m_token;
        readonly TextWriter m_log;
        TcpListener m_listener;

        /// <summary>
        /// A null user or token accepts no login of that kind. Each login is written to log.
        /// </summary>
        public Gateway(X509Certificate2 certificate, string user, string password, string token, TextWriter log)
        {
            m_certificate = certificate;
            m_user = user;
            m_password = password;
            m_token = token;
            m_log = TextWriter.Synchronized(log);
        }

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        public void Start(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            m_listener.Stop();
        }

        async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await m_listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            TcpClient host = null;
            try
            {
                using (client)
                using (var tls = new SslStream(client.GetStream()))
                {
                    await tls.AuthenticateAsServerAsync(m_certificate, false, SslProtocols.Tls12, false);
                    if (!await AnswerUpgrade(tls))
                    {
                        return;
                    }
                    var login = await ReadFrame(tls);
                    int status;
                    string message;
                    try
                    {
                        status = CheckLogin(login.Payload, out message, out string hostName, out int port);
                        if (status == StatusOk)
                        {
                            try
                            {
                                host = new TcpClient();
                                await host.ConnectAsync(hostName, port);
                            }
                            catch (Exception e)
                            {
                                status = StatusHostUnreachable;
                                message = $"Cannot connect to {hostName}:{port}: {e.Message}";
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        status = StatusBadLogin;
                        message = "Login message not understood: " + e.Message;
                    }
                    m_log.WriteLine($"  -> status {status} {message}");
                    // The reply is what Handshake.ParseHandshakeMessage reads: protocol version 1,
                    // message id 1 (status), then parameter 7 (status code) and 8 (status message).
                    byte[] reply = Encoding.UTF8.GetBytes(Value("1") + Value("1") + Value("7") + Value(status.ToString()) + Value("8") + Value(message));
                    await WriteFrame(tls, OpcodeText, reply, reply.Length);
                    if (status == StatusOk)
                    {
                        NetworkStream hostStream = host.GetStream();
                        // One side ending ends the relay; leaving the using blocks closes both.
                        await Task.WhenAny(ClientToHost(tls, hostStream), HostToClient(hostStream, tls));
                    }
                }
            }
            catch (Exception e)
            {
                m_log.WriteLine("connection ended: " + e.Message);
            }
            finally
            {
                host?.Close();
            }
        }

        /// <summary>
        /// Reads the HTTP upgrade request and answers it in the line ending the request used
        /// (IxleTo writes Environment.NewLine). False when it is not a WebSocket upgrade.
        /// </summary>
        static async Task<bool> AnswerUpgrade(Stream tls)
        {
            var request = new StringBuilder();
            var buffer = new byte[4096];
            string newLine = null;
            while (newLine == null || request.ToString().IndexOf(newLine + newLine, StringComparison.Ordinal) < 0)
            {
                int count = await tls.ReadAsync(buffer, 0, buffer.Length);
                if (count == 0)
                {
                    return false;
                }
                request.Append(Encoding.UTF8.GetString(buffer, 0, count));
                int lineEnd = request.ToString().IndexOf('\n');
                if (lineEnd > 0)
                {
                    newLine = request[lineEnd - 1] == '\r' ? "\r\n" : "\n";
                }
            }
            var headers = request.ToString().Split(new[] { newLine }, StringSplitOptions.None).Skip(1)
                .Where(line => line.Contains(':'))
                .ToDictionary(line => line.Substring(0, line.IndexOf(':')).Trim(), line => line.Substring(line.IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
            if (!headers.TryGetValue("Sec-WebSocket-Key", out string key))
            {
                byte[] refusal = Encoding.UTF8.GetBytes("HTTP/1.1 400 Bad Request" + newLine + "Content-Length: 0" + newLine + newLine);
                await tls.WriteAsync(refusal, 0, refusal.Length);
                return false;
            }
            string accept;
            using (var sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + WebSocketKeyGuid)));
            }
            headers.TryGetValue("Sec-WebSocket-Protocol", out string protocol);
            string answer = string.Join(newLine, "HTTP/1.1 101 Switching Protocols", "Upgrade: WebSocket", "Connection: Upgrade",
                "Sec-WebSocket-Accept: " + accept, "Sec-WebSocket-Protocol: " + protocol) + newLine + newLine;
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            await tls.WriteAsync(bytes, 0, bytes.Length);
            return true;
        }

        /// <summary>
        /// Decodes the login ESGConnection.ESGHandshakeMessageBuilder writes: "BgwS", protocol
        /// version, request type, then parameter id and value pairs. Parameter 3 holds the
        /// authentication block, itself pairs: 1 = kind (1 user name, 3 token), then 1 = user and
        /// 2 = password, or 4 = token. Returns the status to answer.
        /// </summary>
        int CheckLogin(byte[] login, out string message, out string host, out int port)
        {
            if (login.Length < 4 || Encoding.ASCII.GetString(login, 0, 4) != "BgwS")
            {
                throw new FormatException("no BgwS header");
            }
            int position = 4;
            ReadValue(login, ref position); // protocol version
            ReadValue(login, ref position); // request type (1, login)
            var parameters = ReadPairs(login, position).ToDictionary(pair => pair.Key, pair => pair.Value);
            List<KeyValuePair<int, string>> authentication = ReadPairs(Encoding.UTF8.GetBytes(parameters[3]), 0);
            var credentials = authentication.Skip(1).ToDictionary(pair => pair.Key, pair => pair.Value);
            host = parameters[4];
            port = int.Parse(parameters[5]);

            bool accepted;
            string who;
            if (authentication[0].Value == "3")
            {
                who = "token=" + credentials[4];
                accepted = m_token != null && credentials[4] == m_token;
            }
            else
            {
                who = "user=" + credentials[1];
                accepted = m_user != null && credentials[1] == m_user && credentials[2] == m_password;
            }
            m_log.WriteLine($"login {who} host={host} port={port}");
            message = accepted ? string.Empty : "Login refused for " + who;
            return accepted ? StatusOk : StatusLoginRefused;
        }

        static List<KeyValuePair<int, string>> ReadPairs(byte[] data, int position)
        {
            var pairs = new List<KeyValuePair<int, string>>();
            while (position < data.Length)
            {
                int id = int.Parse(ReadValue(data, ref position));
                pairs.Add(new KeyValuePair<int, string>(id, ReadValue(data, ref position)));
            }
            return pairs;
        }

        /// <summary>
        /// One value: a digit giving how many digits the length has, the length in UTF-8 bytes, then
        /// the value ("13SSL" is "SSL", "10" the empty value).
        /// </summary>
        static string ReadValue(byte[] data, ref int position)
        {
            int digits = data[position] - '0';
            int length = int.Parse(Encoding.ASCII.GetString(data, position + 1, digits));
            string value = Encoding.UTF8.GetString(data, position + 1 + digits, length);
            position += 1 + digits + length;
            return value;
        }

        static string Value(string value)
        {
            string length = Encoding.UTF8.GetByteCount(value).ToString();
            return length.Length + length + value;
        }

        static async Task ClientToHost(Stream tls, Stream host)
        {
            while (true)
            {
                var frame = await ReadFrame(tls);
                if (frame.Opcode == OpcodeClose)
                {
                    return;
                }
                await host.WriteAsync(frame.Payload, 0, frame.Payload.Length);
            }
        }

        static async Task HostToClient(Stream host, Stream tls)
        {
            var buffer = new byte[16384];
            int count;
            while ((count = await host.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await WriteFrame(tls, OpcodeBinary, buffer, count);
            }
            await WriteFrame(tls, OpcodeClose, buffer, 0);
        }

        /// <summary>
        /// Reads one frame and unmasks its payload. The end of the stream reads as a close frame.
        /// </summary>
        static async Task<(int Opcode, byte[] Payload)> ReadFrame(Stream stream)
        {
            byte[] head = await ReadExactly(stream, 2, true);
            if (head == null)
            {
                return (OpcodeClose, new byte[0]);
            }
            long length = head[1] & 0x7F;
            if (length >= 126)
            {
                byte[] extended = await ReadExactly(stream, length == 126 ? 2 : 8, false);
                length = extended.Aggregate(0L, (sum, b) => (sum << 8) | b);
            }
            byte[] mask = (head[1] & 0x80) != 0 ? await ReadExactly(stream, 4, false) : null;
            byte[] payload = await ReadExactly(stream, (int)length, false);
            for (int i = 0; mask != null && i < payload.Length; i++)
            {
                payload[i] ^= mask[i % 4];
            }
            return (head[0] & 0x0F, payload);
        }

        static async Task<byte[]> ReadExactly(Stream stream, int count, bool endAllowed)
        {
            var data = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = await stream.ReadAsync(data, read, count - read);
                if (n == 0)
                {
                    if (read == 0 && endAllowed)
                    {
                        return null;
                    }
                    throw new EndOfStreamException();
                }
            }
            return data;
        }

        /// <summary>
        /// Writes one unmasked frame with FIN set; payloads here stay under 64 KiB.
        /// </summary>
        static Task WriteFrame(Stream stream, int opcode, byte[] data, int count)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (count < 126)
            {
                frame.WriteByte((byte)count);
            }
            else
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(count >> 8));
                frame.WriteByte((byte)count);
            }
            frame.Write(data, 0, count);
            return stream.WriteAsync(frame.GetBuffer(), 0, (int)frame.Length);
        }
    }
}
