/*
 * Keeps a TLS-protected WebSocket client connection to a gateway and carries byte payloads over it
 * in WebSocket frames. The expected call order is the constructor (stores address and port),
 * ESGInitConnection (TCP connect plus TLS), UpgradeToWebSocketProtocol (blocking HTTP upgrade
 * exchange), ESGHandshake (one text frame out, one reply frame in), and then WriteAsync and
 * ReadAsync for binary traffic. Outgoing frames are built in place in a buffer that reserves 14
 * header bytes in front of the payload. Incoming bytes pass through a resumable parser whose
 * progress lives in fields across reads. That parser appends payloads to m_toRDPClientbuffer and
 * raises either the handshake result or the PacketReadyToBeSent flag, which ReadAsync consumes.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Lorsalia.Utilities.Generic;
using System.Net.NetworkInformation;


namespace IxleTo
{
    /// <summary>
    /// Instances are stateful and single-connection. The frame parser fields, the shared receive
    /// buffer and the flags below are reused by every read, so one instance should serve one
    /// connection and one reader at a time.
    /// </summary>
    public class WebSocket
    {
        private struct SendBlock
        {
            public int m_offset;
            public int m_count;

            public SendBlock(int offset, int count)
            {
                m_offset = offset;
                m_count = count;
            }
        }

        #region ESG WebSocket Message Format
        /// <summary>
        /// Holds a byte array of exactly the requested size. Callers use it both as the
        /// frame-building area for sends and as a copy of each received chunk.
        /// </summary>
        public class Buffer
        {
            public byte[] m_buffer;
            public int m_bytes;
            public DateTime m_send_pending;

            public Buffer(uint size) { m_buffer = new byte[(int)size]; }
        }

        public static readonly string WebSocketUriSufix = "ws";
        public static readonly string SecuredWebSocketUriSufix = "wss";
        public static readonly string LorsaliaProtocolName = "lorsalia|SGW";
        public static readonly string GatewayDefaultWebSocketVersion = "13";

        /// <summary>
        /// Header names used when building or checking the HTTP upgrade exchange and the gateway's
        /// own address headers.
        /// </summary>
        public class Constants
        {
            public const string WebSocket = "WebSocket";
            public const string Upgrade = "Upgrade";
            public const string Connection = "Connection";
            public const string Host = "Host";
            public const string Origin = "Origin";
            public const string Referer = "Referer";
            public const string Cookie = "Cookie";
            public const string SecWebSocketProtocol = "Sec-WebSocket-Protocol";
            public const string SecWebSocketKey = "Sec-WebSocket-Key";
            public const string SecWebSocketVersion = "Sec-WebSocket-Version";
            public const string SecWebSocketAccept = "Sec-WebSocket-Accept";
            public const string LorsaliaSecWebSocketProtocol = "Lorsalia-Sec-WebSocket-Protocol";
            public const string LorsaliaWebConnectClientAddress = "Lorsalia-WebConnect-Client-Address";
            public const string LorsaliaWebConnectServerAddress = "Lorsalia-WebConnect-Server-Address";
            public const string LorsaliaAccessNowClientAddress = "Lorsalia-AccessNow-Client-Address";
        }

        WebSocketHandshakeRequest m_websocket_request;
        WebSocketHandshakeRespond m_websocket_respond;
        /// <summary>
        /// Applied as the read and write timeout of the raw NetworkStream in ESGInitConnection.
        /// </summary>
        const int SYNCHRONOUS_OPERATION_TIMEOUT_MS = 5000;
        
        /// <summary>
        /// Guards Dispose so that teardown runs only once; it is read and set under a lock on this.
        /// </summary>
        private bool m_disposed = false;
        /// <summary>
        /// Derives the Sec-WebSocket-Accept value for a client key. The fixed string is appended to
        /// the key, the result is encoded with HTTP.Charset, hashed with SHA-1, and the 20-byte
        /// digest is Base64-encoded to a 28-character string.
        /// </summary>
        public static string Hybi_6_AndAbove_GetResponseSecurityKey(string secKey)
        {
            const string Hybi_6_AndAbove_WsMagicStringToAppendToSecurityKey = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"; // WebSocket version 13

            string buf = secKey + Hybi_6_AndAbove_WsMagicStringToAppendToSecurityKey;
            byte[] arr = HTTP.Charset.GetBytes(buf);

            byte[] hash;
            using (System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider())
            {
                hash = sha1.ComputeHash(arr);
            }

            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Thrown by the frame parser when a close frame arrives. A status code of -1 means none
        /// was given, which is the only form the parser in this class uses.
        /// </summary>
        private class WebSocketTerminatedException : Exception
        {
            int m_statusCode = -1;

            public WebSocketTerminatedException()
            { }

            public WebSocketTerminatedException(int statusCode)
            {
                m_statusCode = statusCode;
            }

            public override string Message
            {
                get
                {
                    if (m_statusCode == (-1))
                        return "Normal termination. (WebSocket Status code was not specified)";
                    else
                        return string.Format("Normal termination. (WebSocket Status code {0})", m_statusCode);
                }
            }
        }

        /// <summary>
        /// Set by ESGInitConnection; every later method assumes it and sslStream are already
        /// initialised.
        /// </summary>
        public System.Net.Sockets.TcpClient m_client_tcp;

        /// <summary>
        /// All WebSocket traffic, including the HTTP upgrade, goes through this TLS stream and not
        /// through m_client_stream directly.
        /// </summary>
        public System.Net.Security.SslStream sslStream;
        public System.Net.Sockets.NetworkStream m_client_stream;
        string m_esgAddress;



        /// <summary>
        /// Raw receive area for ReadAsync; each read fills it from index 0, and the bytes are
        /// copied out before being parsed.
        /// </summary>
        byte[] m_WebSocketbuffer = new byte[1024 * 1024];
        /// <summary>
        /// Accumulates the HTTP upgrade response across reads. Its fixed size is the upper bound on
        /// the response header size.
        /// </summary>
        byte[] m_http_response_buffer = new byte[HTTP.MSG_HEADER_MAX_SIZE_BYTES];
        int m_http_response_bytes_read = 0;
        /// <summary>
        /// Fixed to 14, the largest header this class writes (1 + 1 + 8 length bytes + 4 mask
        /// bytes). Payloads always start at index 14 of a send buffer, and shorter headers are
        /// written just in front of them.
        /// </summary>
        readonly int m_payload_offset = (int)GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH;
        private ParserNextState m_next_state = ParserNextState.ReadFirstByte;

        int m_parsedESGPort;
        /// <summary>
        /// Destination for decoded payload bytes. Frames that complete in the same chunk are
        /// appended one after another until ReadAsync or parseESGHandshakeResponse resets
        /// positionintoRDPClientbuffer to 0.
        /// </summary>
        public byte[] m_toRDPClientbuffer = new byte[1024 * 1024];
        /// <summary>
        /// Set by the parser when a non-handshake frame's payload is complete; ReadAsync clears it
        /// after copying the data out.
        /// </summary>
        public bool PacketReadyToBeSent = false;
        public bool processWebSocketNegotiation = false;
        /// <summary>
        /// Starts true, so the first complete frame the parser sees is treated as the gateway
        /// handshake reply. ESGHandshake therefore has to run before ReadAsync.
        /// </summary>
        public bool processESGHandshakeNegotiation = true;
        public int positionintoRDPClientbuffer = 0;

        /// <summary>
        /// Parser state carried between calls. m_got_close is not cleared at frame end, because a
        /// close frame always ends parsing with WebSocketTerminatedException.
        /// </summary>
        bool m_got_close = false;
        bool m_got_fin = false;
        byte m_opcode = 0;
        ulong m_payload_len = 0;
        ulong m_payload_bytes_read = 0;
        uint m_extended_length_num_bytes = 0;
        uint m_mask_key_buf_idx = 0;
        byte[] m_mask_key_buf = new byte[Hybi_6_AndAbove_MASK_KEY_LEN];
        /// <summary>
        /// Payload length of the frame EncapsulateDataForWebsocket is about to build. Callers must
        /// set it immediately before each call.
        /// </summary>
        public ulong m_websocket_total_count = 0;
        uint m_extended_payload_len_buf_idx = 0;
        byte[] m_extended_payload_len_buf = new byte[Hybi_6_AndAbove_MAX_PAYLOAD_LEN_BYTES];

        private static readonly int Hybi_6_AndAbove_MASK_KEY_LEN = 4;
        private static readonly int Hybi_6_AndAbove_MAX_PAYLOAD_LEN_BYTES = 8;

        public enum Hybi_6_AndAbove_1stByteFramingBits : byte
        {
            FIN_BIT = (byte)0x80,
            OPCODE_MASK = (byte)0x0f,
            OPCODE_0_CONTINUATION = (byte)0x0,
            OPCODE_1_TEXT = (byte)0x1,
            OPCODE_2_BINARY = (byte)0x2,
            OPCODE_8_CLOSE_CONNECTION = (byte)0x8,
            OPCODE_9_PING = (byte)0x9,
            OPCODE_A_PONG = (byte)0xa
        };

        public enum Hybi_6_AndAbove_2ndByteFramingBits : byte
        {
            MASK_BIT = (byte)0x80,
            PAYLOAD_LEN_MASK = (byte)0x7f
        };

        public enum Version { Unknown = -1, Hixie75 = 0, Hybi_0_To_3 = 1, Hybi_4_To_5 = 2, Hybi_6_AndAbove = 3 };
        /// <summary>
        /// Count of header bytes reserved in front of outgoing payloads; see m_payload_offset.
        /// </summary>
        public static readonly uint GATEWAY_S2C_DATA_ENCAPSULATION_LENGTH = 10;
        public static readonly uint GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH = 14;

        /// <summary>
        /// Only the Hybi_6_AndAbove framing handled by this class is reported as supported. Unknown
        /// and older versions return false.
        /// </summary>
        public static bool IsSupported(Version websocket_version)
        {
            switch (websocket_version)
            {
                case Version.Hixie75:
                case Version.Hybi_0_To_3:
                case Version.Hybi_4_To_5:
                    return false;

                case Version.Hybi_6_AndAbove:
                    return true;
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Only stores the target; no network activity happens until ESGInitConnection.
        /// </summary>
        public WebSocket(string esgAddress, int esgPort)
        {
           m_esgAddress = esgAddress;
            m_parsedESGPort = esgPort;
    }

        /// <summary>
        /// Opens the TCP connection and completes the TLS client handshake. Each failure stage
        /// reports the error (message box or console), closes the TCP client where it was already
        /// opened, and rethrows.
        /// </summary>
        public void ESGInitConnection() {

            try
            {
                // This TcpClient constructor resolves the address and connects synchronously, so
                // connection failures surface here as SocketException.
                m_client_tcp = new TcpClient(m_esgAddress, m_parsedESGPort);
            } catch (SocketException) {
                Debugging.VerboseDebugMessage("Cannot connect to ESG, is IP & Prot configured correctly ? Is ESG running ?");
                System.Windows.Forms.MessageBox.Show(" Could not connect to Lorsalia Secure Gateway\n Please Check that server is running, and correct IP and Port are configured", "IxleTo", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                throw;
            } catch (Exception ex) {
                Debugging.VerboseDebugMessage("[{0}]", ex.Message);
                System.Windows.Forms.MessageBox.Show(" Could not connect to Lorsalia Secure Gateway\n " + ex.Message.ToString(), "IxleTo", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                throw;
            }
           
            try
            {
                m_client_stream = m_client_tcp.GetStream();
                m_client_stream.WriteTimeout = SYNCHRONOUS_OPERATION_TIMEOUT_MS;
                m_client_stream.ReadTimeout = SYNCHRONOUS_OPERATION_TIMEOUT_MS;
                // Passing true for leaveInnerStreamOpen means disposing the SslStream does not
                // close the network stream. Dispose closes that separately.
                sslStream = new System.Net.Security.SslStream(m_client_tcp.GetStream(), true, new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate), null);
            } catch (Exception ex) { 
                Debugging.VerboseDebugMessage("[{0}]", ex.Message);
                System.Windows.Forms.MessageBox.Show(" SSL Error, Please contact your System Administrator");
                m_client_tcp.Close();
                throw;
            }
            try
            {
                // The gateway address is used as the target host name, so the server certificate
                // must match it for ValidateServerCertificate to accept it.
                sslStream.AuthenticateAsClient(m_esgAddress);
            } catch (System.Security.Authentication.AuthenticationException e){ 
                Console.WriteLine("Exception: {0}", e.Message);
                      if (e.InnerException != null) {
                        Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                    }
                Console.WriteLine ("Authentication failed - closing the connection.");
                m_client_tcp.Close();
                throw;
            }           
        }

             /// <summary>
             /// Reads from TLS until at least one complete frame payload has been decoded, then
             /// returns a copy of all accumulated payload bytes with their length. Reads that
             /// finish only part of a frame loop for more. Every failure path, including a
             /// zero-byte read, IOException, parser errors and unexpected exceptions, ends in
             /// (null, 0), which callers should treat as end of stream.
             /// </summary>
             public async Task<Tuple<byte[], int>> ReadAsync()
        {
            try
            {
                while ((sslStream.CanRead) ) 
                {

                    Debugging.VerboseDebugMessage("ReceiveDataOnWebsocket before m_clientWebSocket ReceiveAsync from ESG");
                    int offset = 0;
                    int count = 0;
                    try
                    {
                        // offset is always 0 here, so each read reuses the whole 1 MiB buffer from
                        // the start; earlier bytes were already handed to the parser.
                        int readCount = await sslStream.ReadAsync(m_WebSocketbuffer, offset, m_WebSocketbuffer.Length - offset);
                        Debugging.VerboseDebugMessage(string.Format("ReceiveDataOnWebsocket after m_clientWebSocket ReceiveAsync from {0}", readCount));
                        if (readCount == 0)
                            return new Tuple<byte[], int>(null, 0);
                        count += readCount; 
                        offset += readCount;
                    } catch (System.IO.IOException) {
                        // No more data to Read
                        Debugging.VerboseDebugMessage("ReceiveDataOnWebsocket: IOException");
                        return new Tuple<byte[], int>(null, 0);
                    } catch (Exception ex) { 
                        // The rethrown exception is caught by the outer handler below, so it is
                        // logged and turned into (null, 0) rather than escaping.
                        throw new Exception(ex.Message);
                    }

                    if ( count > 0) 
                    {
                        // The parser reads from index 0 of the buffer it gets, so the chunk is
                        // copied into a fresh Buffer of exactly count bytes.
                        Buffer buffer = new Buffer((uint)count);
                        System.Array.Copy(m_WebSocketbuffer, 0, buffer.m_buffer, 0, count);
                        try
                        {
                            // A WebSocketTerminatedException from a close frame also lands in this
                            // catch, ending the read with (null, 0).
                            UnencapsulateDataFromWebsocket(buffer, count);
                        }
                        catch (Exception e) {
                            Debugging.VerboseDebugMessage(string.Format("ReceiveDataOnWebsocket: Wrote to m_rdpControlStream {0}", e.Message));
                            return new Tuple<byte[], int>(null, 0);
                        }


                        try
                        {
                            if (PacketReadyToBeSent)
                            {
                                Debugging.VerboseDebugMessage(string.Format("ReceiveDataOnWebsocket: Before m_rdpControlStream  WriteAsync {0}", positionintoRDPClientbuffer)) ;
                                // The copy detaches the result from m_toRDPClientbuffer before
                                // positionintoRDPClientbuffer is reset to 0 and the buffer is
                                // reused by later frames.
                                byte[] buf = new byte[positionintoRDPClientbuffer];
                                System.Array.Copy(m_toRDPClientbuffer, buf, positionintoRDPClientbuffer);

                                Debugging.VerboseDebugMessage(string.Format("ReceiveDataOnWebsocket: Wrote to m_rdpControlStream {0}", positionintoRDPClientbuffer));
                                positionintoRDPClientbuffer = 0;
                                PacketReadyToBeSent = false;
                               
                                return new Tuple<byte[], int>(buf, buf.Length);
                            }
                            else
                            {
                                Debugging.VerboseDebugMessage("ReceiveDataOnWebsocket: Packet not long enough");
                            }

                        }
                        catch (Exception e)
                        {
                            Debugging.DebugMessage(string.Format("ReceiveDataOnWebsocket:  Exception: {0}", e));
                        }
                    }

                }

            } catch (Exception e)
            {
                Debugging.DebugMessage(string.Format("ReceiveDataOnWebsocket:  Exception: {0}", e));
            } finally
            {
                Debugging.VerboseDebugMessage("*** ReceiveDataOnWebsocket: leave ReceiveDataOnWebsocket");
            }


            return new Tuple<byte[], int>(null, 0);
         }


        /// <summary>
        /// Sends bytesRead bytes of data as one binary frame. Example: 5 bytes go into a 19-byte
        /// buffer at index 14, the header is written at indices 8 to 13, and 11 bytes are written
        /// from offset 8.
        /// </summary>
        public async Task WriteAsync(byte[] data, int bytesRead)
        {

                Buffer buffer = new Buffer((uint)bytesRead + GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH);
                System.Array.Copy(data, 0, buffer.m_buffer, (Int64)GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH, bytesRead);
                // This initial value is overwritten by the out parameter of
                // EncapsulateDataForWebsocket.
                int offset = (int)GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH;
                int tosend = bytesRead;
                // EncapsulateDataForWebsocket reads the payload length from this field, not from
                // tosend, so it must be set right before the call.
                this.m_websocket_total_count = (UInt64)tosend;
                EncapsulateDataForWebsocket(ref buffer, ref tosend, out offset, (byte)Hybi_6_AndAbove_1stByteFramingBits.OPCODE_2_BINARY);
               await sslStream.WriteAsync(buffer.m_buffer, offset, tosend);
        }

        /// <summary>
        /// Sends the gateway handshake message as one text frame, then reads until the parser has
        /// received one complete reply frame and validated it through parseESGHandshakeResponse.
        /// Failures are rethrown as a plain Exception carrying only the message.
        /// </summary>
        public async Task ESGHandshake(string rdpServerIP, string rdpServerPort, string Username, string ConnectToken, string Password)
        {
            byte[] handshakeMessage = ESGConnection.ESGHandshakeMessageBuilder(rdpServerIP, rdpServerPort, Username, ConnectToken, Username, Password );
            SocketAsyncEventArgs async = new System.Net.Sockets.SocketAsyncEventArgs();
            // Reply bytes accumulate here at growing offsets so each chunk can be copied out by
            // its position. The 100 KiB size caps how much reply data the loop can read.
            byte[] handshakeMessageResponse = new byte[102400];
            int handshakeMessageLength = handshakeMessage.Length;


            Debugging.VerboseDebugMessage(string.Format("ESG handshake message of {0} bytes", handshakeMessage.Length));
            int offset = (int)GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH; 
            Buffer buffer = new Buffer((uint)handshakeMessageLength + GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH);
            System.Array.Copy(handshakeMessage, 0, buffer.m_buffer, (Int64)GATEWAY_C2S_DATA_ENCAPSULATION_LENGTH, handshakeMessage.Length);
            int tosend = handshakeMessage.Length;
            this.m_websocket_total_count = (UInt64)tosend;
            this.EncapsulateDataForWebsocket(ref buffer, ref tosend, out offset, (byte)Hybi_6_AndAbove_1stByteFramingBits.OPCODE_1_TEXT);
 
            try
            {
                await sslStream.WriteAsync(buffer.m_buffer, offset, tosend);
            } catch (Exception ex) { Console.WriteLine(ex.Message.ToString() + " in writing handshake message to ESG server"); throw; }


            try
            {

                int totalBytesRead = 0;
                // The loop ends only when UnencapsulateDataFromWebsocket clears
                // processESGHandshakeNegotiation after a whole frame payload has arrived. A failed
                // handshake check throws instead.
                while (processESGHandshakeNegotiation)
                {

                    int readCount = await sslStream.ReadAsync(handshakeMessageResponse, totalBytesRead, handshakeMessageResponse.Length - totalBytesRead, System.Threading.CancellationToken.None);
                    if (readCount == 0)
                        throw (new Exception("Socket closed during ESG Handshake"));

                    Buffer chunk = new Buffer((uint)readCount);
                    System.Array.Copy(handshakeMessageResponse, totalBytesRead, chunk.m_buffer, 0, readCount);
                    totalBytesRead += readCount;

                    // Each chunk goes to the same stateful parser used by ReadAsync, so a reply
                    // frame split across several reads is reassembled.
                    UnencapsulateDataFromWebsocket(chunk, readCount);
                }
            }  catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            Debugging.VerboseDebugMessage("*** ConnectWebsocket Handshake complete");
 
        
        }

        /// <summary>
        /// Performs the HTTP upgrade exchange synchronously over TLS. It writes the request, then
        /// keeps reading and reparsing the whole accumulated response until the parser reports
        /// success. Any failure, including the peer closing early or an oversized header, is logged
        /// and rethrown.
        /// </summary>
        public void UpgradeToWebSocketProtocol()
        {
            // The local host name is qualified with the machine's DNS domain name. An empty domain
            // leaves a trailing dot.
            string HostName = Dns.GetHostName() + "." + IPGlobalProperties.GetIPGlobalProperties().DomainName;
            m_websocket_request = new WebSocketHandshakeRequest(HostName, m_esgAddress, true, "/lorsalia", "lorsalia");
            m_websocket_respond = new WebSocketHandshakeRespond(m_websocket_request, true);
            byte[] Wiredata = m_websocket_request.ToWire();

            try
            {
                sslStream.Write(Wiredata, 0, Wiredata.Length);
                m_http_response_bytes_read = 0; // the number of bytest we read and place into the buffer
                int bytesRead = 0;
                while (true)
                {
                    try
                    {
                        // Each read appends after the bytes already received, so the response
                        // parser always sees the complete response from its first byte.
                        bytesRead = sslStream.Read(m_http_response_buffer, m_http_response_bytes_read, m_http_response_buffer.Length - m_http_response_bytes_read);
                        Console.WriteLine("bytes Read " + bytesRead.ToString() );
                        if ( bytesRead == 0)
                        {
                            throw new Exception("Normal Termination.");
                        }
                        m_http_response_bytes_read += bytesRead; // move to the next position to read data into the buffer

                    } catch (Exception e)
                    {
                        Console.WriteLine("Exception: {0}", e.Message);
                        throw;
                    }

                    try
                    {
                        string responseBody;
                        HTTP.ParseStatus s2c_status;

                        // The parse starts from the beginning of the buffer on every pass, so
                        // header bytes split across reads are handled by simply parsing again
                        // after more data arrives.
                        s2c_status = m_websocket_respond.Parse(m_websocket_request, m_http_response_buffer, m_http_response_bytes_read, true, out responseBody);
                        switch (s2c_status)
                        {
                            case HTTP.ParseStatus.Succeeded:
                                Console.WriteLine("Succeeded");
                                return;

                            case HTTP.ParseStatus.IncompleteHeader:
                                Console.WriteLine("IncompleteHeader buffer.length mhttp_byts_red " + m_http_response_buffer.Length.ToString() + " " + m_http_response_bytes_read.ToString());
                                // the mesage is greater than our buffer
                                if (m_http_response_buffer.Length == m_http_response_bytes_read)
                                    throw new Exception(string.Format("Server WebSocket handshake respond message exceeded the size allowed ({0} bytes).", m_http_response_buffer.Length));
                                else
                                    break;

                            case HTTP.ParseStatus.IncompleteData:
                                Console.WriteLine("IncompleteData");
                                responseBody = "Internal Error.";
                                // IncompleteData is treated as a failure with a fixed reason,
                                // falling through to the Failed case.
                                goto case HTTP.ParseStatus.Failed;

                            case HTTP.ParseStatus.Failed:
                                Console.WriteLine("Failed");
                                throw new Exception(string.Concat("Failed parsing Server WebSocket handshake respond message.\nReason: ", responseBody));

                            default:
                                break;
                        }

                    } catch (Exception e)
                    {
                        Console.WriteLine("exception inner " + e.Message.ToString() );
                        throw;
                    }
                }



            }  catch (Exception ex){
                Console.WriteLine("exception outer " + ex.Message.ToString());
                throw;
            }

            }

        public void Abort()
        {
        }

        /// <summary>
        /// Idempotent teardown. The lock makes a second call return early, and each close step has
        /// its own empty catch so one failing step does not skip the rest.
        /// </summary>
        public void Dispose()
        {

            lock (this)
            {
                if (m_disposed == true)
                {
                    return;
                }

                m_disposed = true;
            }

            try
            {
                // Disposing the TLS stream leaves the network stream open (see the SslStream
                // constructor), so the socket, network stream and TcpClient are closed explicitly
                // afterwards.
                sslStream.Dispose();
            }
            catch { }

            try
            {
                // Shutting down both directions before Close signals the peer that no more data
                // will be sent or received.
                m_client_tcp.Client.Shutdown(SocketShutdown.Both);
            }
            catch { }

            try
            {
                m_client_tcp.Client.Close();
            }
            catch { }

            try
            {
                m_client_stream.Close();
            } catch { }
            try
            {
                m_client_tcp.Close();
            } catch { }
        }

        //
        // Private methods
        //

        private bool parseESGHandshakeResponse()
        {
            // Parses the accumulated handshake reply payload from index 0 to
            // positionintoRDPClientbuffer, then resets that position so later frames start at the
            // front of m_toRDPClientbuffer.
            Handshake handshake = new Handshake();

            bool result = handshake.ParseHandshakeMessage(m_toRDPClientbuffer, 0, positionintoRDPClientbuffer);
            positionintoRDPClientbuffer = 0;
            return result;

    }



/// <summary>
/// Accepts the gateway certificate only when the TLS layer reported no policy errors at all, such
/// as a name mismatch or an untrusted chain.
/// </summary>
public static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        /// <summary>
        /// Writes a final-fragment frame header in front of the payload that sits at index 14, and
        /// returns through offset and bytesRead the start and length of the finished frame. The
        /// length comes from m_websocket_total_count. The mask bit is always set, and the four
        /// masking-key bytes just before the payload are cleared.
        /// </summary>
        public void EncapsulateDataForWebsocket(ref Buffer buffer, ref int bytesRead, out int offset, byte opcode)
        {
            byte[] lengthBytes;

            // With a zero length no header is written; offset points at the payload start and
            // bytesRead is unchanged, so the caller writes nothing.
            if (m_websocket_total_count == 0)
            {
                offset = m_payload_offset;
                return;
            }

            byte firstByte = (byte)(opcode | (byte)Hybi_6_AndAbove_1stByteFramingBits.FIN_BIT);

            // Short form: a 6-byte header at indices 8 to 13. Example: a 5-byte binary payload
            // gives 0x82 at index 8 and 0x85 (5 with the mask bit) at index 9, with offset 8 and
            // bytesRead 5 + 6 = 11.
            if (m_websocket_total_count < 126)
            {
                buffer.m_buffer[m_payload_offset - 6] = firstByte;
                buffer.m_buffer[m_payload_offset - 5] = (byte)(((byte)m_websocket_total_count) | (int)Hybi_6_AndAbove_2ndByteFramingBits.MASK_BIT);
                System.Array.Clear(buffer.m_buffer, m_payload_offset - 4, Hybi_6_AndAbove_MASK_KEY_LEN);
                bytesRead = bytesRead + 6;

                offset = m_payload_offset - 6;
                return;
            }
            else if (m_websocket_total_count <= 0xffff)
            {

                // Casting through short keeps the 16-bit pattern even above 32767, and converting
                // to network order makes the two bytes big-endian. Example: 300 becomes bytes
                // 0x01, 0x2C.
                lengthBytes = BitConverter.GetBytes(
                                                                (ushort)IPAddress.HostToNetworkOrder(
                                                                                                     (short)m_websocket_total_count
                                                                                                     )
                                                             );

                // Medium form: an 8-byte header at indices 6 to 13, made of the first byte, 126
                // with the mask bit (0xFE), two length bytes at 8 and 9, and the mask key at 10 to
                // 13. Example: 300 bytes gives offset 6 and bytesRead 308.
                buffer.m_buffer[m_payload_offset - 8] = firstByte;
                buffer.m_buffer[m_payload_offset - 7] = (byte)(0x7E | (int)Hybi_6_AndAbove_2ndByteFramingBits.MASK_BIT);
                System.Buffer.BlockCopy(lengthBytes, 0, buffer.m_buffer, m_payload_offset - 6, lengthBytes.Length);
                System.Array.Clear(buffer.m_buffer, m_payload_offset - 4, Hybi_6_AndAbove_MASK_KEY_LEN);
                bytesRead = bytesRead + 8;

                offset = m_payload_offset - 8;
                return;
            }

            // Long form: the header fills all 14 reserved bytes, with 127 and the mask bit (0xFF)
            // at index 1 and an 8-byte big-endian length at indices 2 to 9. Example: 70000 bytes
            // gives offset 0 and bytesRead 70014.
            lengthBytes = BitConverter.GetBytes((ulong)IPAddress.HostToNetworkOrder((long)m_websocket_total_count));
            buffer.m_buffer[0] = firstByte;
            buffer.m_buffer[1] = 0xFF | (int)Hybi_6_AndAbove_2ndByteFramingBits.MASK_BIT;
            System.Buffer.BlockCopy(lengthBytes, 0, buffer.m_buffer, 2, lengthBytes.Length);
            System.Array.Clear(buffer.m_buffer, 10, Hybi_6_AndAbove_MASK_KEY_LEN);
            bytesRead = bytesRead + m_payload_offset;
            offset = 0;
        }

        /// <summary>
        /// Resumable frame parser. It consumes the first bytesRead bytes of buffer, advancing
        /// through header and payload states, and stores progress in fields so a frame can span any
        /// number of calls. It also loops within one call when a chunk holds several frames.
        /// Complete payloads are appended to m_toRDPClientbuffer, and the first one is checked as
        /// the handshake reply.
        /// </summary>
        public void UnencapsulateDataFromWebsocket(Buffer buffer, Int32 bytesRead)
        {
            Buffer buff = new Buffer((UInt32)bytesRead);
            Array.Copy(buffer.m_buffer, 0, buff.m_buffer, 0, bytesRead);
            byte[] dataRead = new byte[bytesRead];
            System.Array.Copy(buff.m_buffer, (Array)dataRead, bytesRead);
            UInt32 data_idx = 0;
            UInt32 bytesleft = (UInt32)bytesRead;

            // Entry resumes where the previous chunk stopped. Each state falls through to the next
            // while bytes remain, and jumps to Completed when the chunk is used up.
            switch (m_next_state)
            {
                case ParserNextState.ReadFirstByte:
                ReadFirstByte:
                    {
                        m_got_fin = ((buffer.m_buffer[data_idx] & (byte)Hybi_6_AndAbove_1stByteFramingBits.FIN_BIT) == (byte)Hybi_6_AndAbove_1stByteFramingBits.FIN_BIT);
                        m_opcode = (byte)(buffer.m_buffer[data_idx] & (byte)Hybi_6_AndAbove_1stByteFramingBits.OPCODE_MASK);

                        // Fragmented messages are not accepted; every frame must carry the FIN
                        // bit.
                        if (!m_got_fin)
                            throw new Exception("WebSocket header first byte format is incorrect. FIN bit is not set.\n");

                        // Close, text, binary and pong frames are accepted. Any other opcode,
                        // including ping and continuation, throws.
                        if (m_opcode == (byte)Hybi_6_AndAbove_1stByteFramingBits.OPCODE_8_CLOSE_CONNECTION)
                            m_got_close = true;
                        else if ((m_opcode != (byte)Hybi_6_AndAbove_1stByteFramingBits.OPCODE_1_TEXT) && (m_opcode != (byte)Hybi_6_AndAbove_1stByteFramingBits.OPCODE_2_BINARY) && (m_opcode != (byte)Hybi_6_AndAbove_1stByteFramingBits.OPCODE_A_PONG))
                            throw new Exception("Unsupported WebSocket header OPCODE '\n");

                        m_next_state = ParserNextState.ReadSecondByte;
                        bytesleft--;
                        data_idx++;

                        // bytesleft is unsigned, so this test means exactly zero: the header
                        // continues in the next chunk.
                        if (bytesleft <= 0)
                            goto Completed;
                    }
                    goto case ParserNextState.ReadSecondByte;

                case ParserNextState.ReadSecondByte:
                ReadSecondByte:
                    {
                        // Only the 7-bit length is read; the mask bit of this byte is not examined
                        // and no masking key is read, so payload bytes are copied as they arrive.
                        m_payload_len = (byte)((buffer.m_buffer[data_idx] & (byte)Hybi_6_AndAbove_2ndByteFramingBits.PAYLOAD_LEN_MASK));
                        bytesleft--;
                        data_idx++;

                        if (m_payload_len < 126)
                        {
                            // Handling connection close status_code as stated in RFC-6455 section 5.5.1: "If there is a body, the first two bytes of the body MUST be a 2-byte unsigned integer (in network byte order)"
                            if ((m_payload_len == 0) && m_got_close)
                                throw (new WebSocketTerminatedException());

                            m_next_state = ParserNextState.ReadPayloadData;

                            if (bytesleft <= 0)
                                goto Completed;

                            goto ReadPayloadData;
                        }

                        // Length codes 126 and 127 announce a 2-byte or 8-byte big-endian extended
                        // length that follows.
                        if (m_payload_len == 126)
                            m_extended_length_num_bytes = 2;
                        else // 127
                            m_extended_length_num_bytes = 8;

                        m_next_state = ParserNextState.ReadExtendedLengthBytes;

                        if (bytesleft <= 0)
                            goto Completed;
                    }
                    goto case ParserNextState.ReadExtendedLengthBytes;

                case ParserNextState.ReadExtendedLengthBytes:
                ReadExtendedLengthBytes:
                    {
                        // The extended length may be split across chunks.
                        // m_extended_payload_len_buf_idx counts the bytes already stored. Example:
                        // after the bytes 0x82 0x7E 0x01 it holds 1 byte and returns, and a next
                        // chunk starting with 0x2C completes the length 300.
                        UInt32 bytesNeeded = m_extended_length_num_bytes - m_extended_payload_len_buf_idx;
                        UInt32 bytesToCopy = Math.Min(bytesleft, bytesNeeded);

                        System.Buffer.BlockCopy(buffer.m_buffer, (Int32)data_idx, m_extended_payload_len_buf, (Int32)m_extended_payload_len_buf_idx, (Int32)bytesToCopy);

                        if (bytesToCopy == bytesNeeded)
                        {
                            if (m_extended_length_num_bytes == 2)
                                m_payload_len = (UInt64)((UInt16)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(m_extended_payload_len_buf, 0)));
                            else // 8
                                m_payload_len = (UInt64)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(m_extended_payload_len_buf, 0));

                            // The announced length is checked against the space left in
                            // m_toRDPClientbuffer (1 MiB minus bytes already held) before any
                            // payload is copied.
                            if (m_payload_len > (UInt64)(m_toRDPClientbuffer.Length - positionintoRDPClientbuffer))
                                throw new Exception(string.Format("WebSocket frame payload exceeded the size allowed ({0} bytes).\n", m_toRDPClientbuffer.Length));

                            m_next_state = ParserNextState.ReadPayloadData;

                            bytesleft = bytesleft - bytesToCopy;
                            data_idx = data_idx + bytesToCopy;

                            if (bytesleft <= 0)
                                goto Completed;
                        }
                        else
                        {
                            m_extended_payload_len_buf_idx += bytesToCopy;
                            return; // data isn't enough. i.e. there is no more data in the tcp receive buffer and we need to await for more data.
                        }
                    }
                    goto case ParserNextState.ReadPayloadData;

                case ParserNextState.ReadMaskingKey:
                    {
                        UInt32 bytesNeeded = (UInt32)(Hybi_6_AndAbove_MASK_KEY_LEN - (Int32)m_mask_key_buf_idx);
                        UInt32 bytesToCopy = Math.Min(bytesleft, bytesNeeded);

                        System.Buffer.BlockCopy(buffer.m_buffer, (Int32)data_idx, m_mask_key_buf, (Int32)m_mask_key_buf_idx, (Int32)bytesToCopy);

                        if (bytesToCopy == bytesNeeded)
                        {
                            m_next_state = ParserNextState.ReadPayloadData;

                            bytesleft = bytesleft - bytesToCopy;
                            data_idx = data_idx + bytesToCopy;

                            if (bytesleft <= 0)
                                goto Completed;

                            goto ReadPayloadData;
                        }
                        else
                        {
                            m_mask_key_buf_idx += bytesToCopy;
                            return; // data isn't enough. i.e. there is no more data in the tcp receive buffer and we need to await for more data.
                        }
                    }

                case ParserNextState.ReadPayloadData:
                ReadPayloadData:
                    {

                        // dataLen is what remains of this frame's payload. A chunk may supply part
                        // of it, exactly all of it, or all of it plus the start of the next frame.
                        UInt64 dataLen = m_payload_len - m_payload_bytes_read;
                        UInt32 bytesToCopy = (UInt32)Math.Min((UInt64)bytesleft, dataLen);

                        if (bytesToCopy > 0)
                        {
                            // A close frame that carries a body ends parsing here, so close frames
                            // never reach frame completion.
                            if (m_got_close)
                                throw (new WebSocketTerminatedException());
                            if ((UInt64)bytesToCopy > (UInt64)(m_toRDPClientbuffer.Length - positionintoRDPClientbuffer))
                                throw new Exception(string.Format("WebSocket frame payload exceeded the size allowed ({0} bytes).\n", m_toRDPClientbuffer.Length));
                            Array.Copy(buffer.m_buffer, data_idx, m_toRDPClientbuffer, positionintoRDPClientbuffer, bytesToCopy);
                            positionintoRDPClientbuffer += (Int32)bytesToCopy;
                        }

                        // Frame complete. Example: the chunk 0x82 0x03 0x41 0x42 0x43 copies 3
                        // bytes, and then this branch runs with bytesleft 0.
                        if (bytesToCopy == dataLen)
                        {
                            // The first complete frame after construction is the handshake reply.
                            // The flag is cleared before validation, so the handshake is attempted
                            // only once.
                            if (processESGHandshakeNegotiation)
                            {
                                processESGHandshakeNegotiation = false;
                                if (!parseESGHandshakeResponse())
                                    throw new Exception("ESG hanadshake has failed\n");
                            } else
                            {
                                PacketReadyToBeSent = true;
                            }


                            // All per-frame header state is cleared so the next byte is read as a
                            // new frame's first byte.
                            m_next_state = ParserNextState.ReadFirstByte;
                            m_got_fin = false;
                            m_opcode = 0x00;
                            m_payload_len = 0;
                            m_payload_bytes_read = 0;
                            m_extended_length_num_bytes = 0;
                            m_extended_payload_len_buf_idx = 0;
                            m_mask_key_buf_idx = 0;

                            bytesleft = bytesleft - bytesToCopy;
                            if (bytesleft <= 0)
                                goto Completed;
                            else
                            {
                                // Extra bytes after this frame belong to the next frame; data_idx
                                // moves past the payload and parsing restarts at the first-byte
                                // state within the same call.
                                data_idx = data_idx + bytesToCopy;
                                goto ReadFirstByte;
                            }
                        }
                        else
                        {
                            // Partial payload: the count of bytes taken so far lets the next chunk
                            // continue the copy at the right point.
                            m_payload_bytes_read += bytesToCopy;
                            goto Completed;
                        }
                    }
            }

            return;

        Completed:
            return;
        }

        /// <summary>
        /// Parser position kept in m_next_state between calls to UnencapsulateDataFromWebsocket.
        /// </summary>
        private enum ParserNextState
        {
            ReadFirstByte,
            ReadSecondByte,
            ReadExtendedLengthBytes,
            ReadMaskingKey,
            ReadPayloadData
        };

        #endregion
    }
}
