using Lorsalia.Utilities.Generic;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace IxleTo
{
    public class ESGDataTransfer
    {
        public string esgConnectionInfo;
        public string esgAddress;
        public string esgPort;
        public string rdpServerIP;
        public string Username;
        public string ConnectToken;
        public string rdpServerPort;
        public string localPort;
        public string Password;
        public WebSocket m_clientWebSocket;
        public NetworkStream m_rdpControlStream;
        TcpClient m_client_tcp;
        TcpListener listener_tcp;
        private bool m_IsClosed;
        byte[] m_RDPbuffer = new byte[1048576]; // Large size to reduce chance of overflow
        private object m_CloseLock = new object();

        public void ConnectLocalsocket()
        {
            // Create the TCP Listener step 4 of Procedure - ESG Protocol - InnerSocket PDF
            try
            {
                // Port 0 lets the OS pick a free port. Binding to loopback means only local
                // processes can connect to the relay.
                listener_tcp = new TcpListener(System.Net.IPAddress.Loopback, 0);
            }
            catch (Exception ex)
            {
                Debugging.DebugMessage($"Exception in TCP Listener creation: {ex}");
                return;
            }
            // starting listeing to the sockets
            listener_tcp.Start();
            // localPort is known only after Start has bound the socket. If creating the listener
            // threw, it stays unset and the method returns before this point.
            localPort = ((System.Net.IPEndPoint)listener_tcp.LocalEndpoint).Port.ToString();

        }
        /// <summary>
        /// This can be called more than once. The lock and m_IsClosed make sure only the first call
        /// tears anything down, and later calls return at once.
        /// </summary>
        private void Terminate(string caller)
        {
            lock (m_CloseLock)
            {
                if (m_IsClosed) return;

                m_IsClosed = true;

                try
                {
                    // Each field is nulled under the lock before its object is aborted. A pump
                    // that checks the field afterwards sees null instead of a disposed object.
                    var clientWebSocket = m_clientWebSocket;
                    m_clientWebSocket = null;
                    clientWebSocket?.Abort();
                    clientWebSocket?.Dispose();
                    Debugging.VerboseDebugMessage("Terminate: abort esgStream");
                }
                catch
                {
                }

                try
                {
                    var rdpControlStream = m_rdpControlStream;
                    m_rdpControlStream = null;
                    rdpControlStream?.Close();
                    rdpControlStream?.Dispose();
                    Debugging.VerboseDebugMessage("Terminate: close m_rdpControlStream");
                }
                catch { }
            }
        }
        public async void ListenLocalSocket()
        {
            Debugging.VerboseDebugMessage($"*** ListenLocalSocket: Enter ListenLocalSocket");
            try
            {

                while (true)
                {
                    // The flag is reset for each accepted client so that Terminate can run again
                    // for the next session.
                    m_IsClosed = false;
                    // This blocks the calling thread until a local client connects. The accept
                    // happens before any gateway connection exists.
                    m_client_tcp = listener_tcp.AcceptTcpClient();

                    m_rdpControlStream = m_client_tcp.GetStream();
                    Debugging.VerboseDebugMessage($"*** ListenLocalSocket: Before ConnectWebsocket");
                    try
                    {
                        // The gateway login must finish before either pump starts, because both
                        // pumps use m_clientWebSocket.
                        await ConnectToESGWithWebsocketandESGHandshake();
                    }
                    catch (Exception e)
                    {
                        Debugging.VerboseDebugMessage("*** Failed during initial phase: ConnectToESGWithWebsocketandESGHandshake" + e.Message);
                        throw;
                    }
                    try
                    {
                        Debugging.VerboseDebugMessage($"*** ListenLocalSocket: After ConnectWebsocket");
                        Task webSocketReadTask = Task.Run(() => ReceiveDataOnWebsocket());

                        Task rdpClientReadTask = Task.Run(() => ReceiveDataOnRDPClient());
                        // This blocks until one direction ends. When the local-client reader
                        // finishes first, the gateway side is closed and the loop goes back to
                        // accepting.
                        int res = Task.WaitAny(webSocketReadTask, rdpClientReadTask);
                        if (res == 0)
                        {
                            Debugging.VerboseDebugMessage("*** taskAwait finished: " + res.ToString());
                            // When the gateway side ends, throwing leaves the accept loop, and the
                            // finally block then runs Terminate.
                            throw new Exception(" ESG is down "); // If ESG is down we do not need that ESGdatatransfer should await !
                        }
                        Terminate("LocalClient");
                    }
                    catch (Exception e)
                    {
                        Debugging.VerboseDebugMessage("*** Failed during the data transfer" + e.Message);
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Debugging.DebugMessage($"Exception in ESG connection: {ex}");
                return;
            }
            finally
            {
                // This runs on every exit path, including a failed handshake and a normal return.
                Terminate("LocalSocket");
                Debugging.VerboseDebugMessage($"*** ListenLocalSocket: Exit ListenLocalSocket");
            }
        }
        public async Task ReceiveDataOnRDPClient() // Receives the data from the local RDP client
        {
            Debugging.VerboseDebugMessage($"*** ReceiveDataOnRDPClient: enter ReceiveDataOnRDPClient");
            int bytesRead = 0;
            int NumToShow = 5;
            while (true)
            {
                try
                {
                    Debugging.VerboseDebugMessage($"ListenLocalSocket: Before m_rdpControlStream ReadAsync from RDP");
                    // The whole buffer is offered to each read. A return of 0 means the local
                    // client closed its side, and it is turned into an exception below to stop the
                    // pump.
                    bytesRead = await m_rdpControlStream.ReadAsync(m_RDPbuffer, 0, m_RDPbuffer.Length);
                    if (Debugging.VerboseDebugging)
                    {
                        Debugging.VerboseDebugMessage($"ListenLocalSocket: After m_rdpControlStream ReadAsync from RDP {bytesRead}");
                        // Only the first five reads are dumped, and each dump shows at most 50
                        // bytes.
                        if (NumToShow-- >0)
                            Debugging.VerboseDebugMessage($"ListenLocalSocket: After m_rdpControlStream read:  {StringUtilities.ByteArrayToString(m_RDPbuffer, 50)}");
                    }
                    if (bytesRead == 0)
                        throw new Exception("0 bytes read");
                }
                catch (Exception ex)
                {
                    Debugging.DebugMessage($"*** ListenLocalSocket: Exception in sending data from RDP to ESG: {ex}");
                    break;
                }
                //  RDP data has been read, send to ESG

                try
                {
                    if (m_clientWebSocket != null) // m_stream can be successfuly read after it has been terminated
                    {
                        Debugging.VerboseDebugMessage($"ListenLocalSocket: Before SendAsync to m_clientWebSocket {bytesRead}");
                        // Only the bytesRead bytes from this read are forwarded, not the whole
                        // buffer.
                        await m_clientWebSocket.WriteAsync(m_RDPbuffer, bytesRead);
                        Debugging.VerboseDebugMessage($"ListenLocalSocket: After SendAsync to m_esgStream {bytesRead}");
                    }
                }
                catch (Exception ex)
                {
                    Debugging.VerboseDebugMessage($"ListenLocalSocket: Before SendAsync to m_clientWebSocket {bytesRead}" + ex.Message.ToString());
                    break;
                }

            }
        }
        public async Task ReceiveDataOnWebsocket()
        {
            Debugging.VerboseDebugMessage($"*** ReceiveDataOnWebsocket: enter ReceiveDataOnWebsocket");
            try
            {
                while (true)
                {
                    Tuple<byte[], int> received = await m_clientWebSocket.ReadAsync();
                    byte[] payloadData = received.Item1;
                    int size = received.Item2;
                    // A zero-length read is treated as the gateway closing. The exception is
                    // caught below and ends this pump quietly.
                    if (size == 0)
                        throw (new Exception("No Data on Websocket"));
                    Debugging.VerboseDebugMessage($"ReceiveDataOnWebsocket: Before m_rdpControlStream  WriteAsync {m_clientWebSocket.positionintoRDPClientbuffer}");
                    await m_rdpControlStream.WriteAsync(payloadData, 0, size);
    
                    Debugging.VerboseDebugMessage($"ReceiveDataOnWebsocket: Wrote to m_rdpControlStream {m_clientWebSocket.positionintoRDPClientbuffer}");
                }
            }
            catch (Exception ex)
            {
                Debugging.VerboseDebugMessage("ReceiveDataOnWebsocket: Websocket Failed " + ex.Message.ToString());
            }
        }
        public async Task ConnectToESGWithWebsocketandESGHandshake()
        {
            int esgPortInt;
            // If no port is given, ParseHostAndPort returns the default 0, which is replaced by
            // 443 just below.
            NetworkUtilities2.ParseHostAndPort(esgConnectionInfo, 0, out esgAddress, out esgPortInt);
            if (esgPortInt == 0)
                esgPortInt = 443;
            esgPort = esgPortInt.ToString();
            m_clientWebSocket = new WebSocket(esgAddress, esgPortInt);
            try
            {
                // These steps must run in this order: open the connection, upgrade to the
                // websocket protocol, then do the login handshake over it.
                m_clientWebSocket.ESGInitConnection();
                m_clientWebSocket.UpgradeToWebSocketProtocol();
                await m_clientWebSocket.ESGHandshake(rdpServerIP, rdpServerPort, Username, ConnectToken, Password);
            }
            catch (System.Net.WebSockets.WebSocketException ex)
            {
                Debugging.DebugMessage($"*** ESG Connect WebSocketException {ex}");
                throw;
            }
            catch (Exception ex)
            {
                Debugging.DebugMessage($"*** ESG Connect exception {ex}");
                throw;
            }
        }
    }
}
