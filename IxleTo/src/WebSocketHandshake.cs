/*
 * Builds and checks the two sides of a WebSocket opening handshake. A client builds a
 * WebSocketHandshakeRequest, which sets the upgrade headers and a fresh key and is turned into
 * bytes by ToWire. The server's reply is read into a WebSocketHandshakeRespond through its Parse,
 * which checks the returned Sec-WebSocket-Accept against a value derived from that same request's
 * key. The response constructor instead builds a server's answer from a received request. Both
 * types set their protocol version to Hybi_6_AndAbove.
 */
using System.Security.Cryptography;
using System.Text;

namespace IxleTo
{
    class WebSocketHandshakeRequest : HttpRequest
    {
        public WebSocket.Version WSProtocolVersion = WebSocket.Version.Unknown;

        public WebSocketHandshakeRequest(string local_host, string remote_host, bool secured, string path, string protocol) :
            base("1.1", "GET", !string.IsNullOrEmpty(path) ? path : "/", string.Empty)
        {
            this.WSProtocolVersion = WebSocket.Version.Hybi_6_AndAbove;
            this["Upgrade"] = "WebSocket";
            this["Connection"] = "Upgrade";
            this["Host"] = remote_host;
            this["Origin"] = local_host;
            this["Sec-WebSocket-Protocol"] = protocol;
            this["Sec-WebSocket-Version"] = WebSocket.GatewayDefaultWebSocketVersion;
            // The key comes from a new GUID, so each request carries its own key. The response
            // check needs this same request object later, to rebuild the expected accept value.
            this["Sec-WebSocket-Key"] = Utils.EncodeTo64(System.Guid.NewGuid());
        }

        /// <summary>
        /// Succeeds only when WebSocket.IsSupported accepts Hybi_6_AndAbove. Otherwise error names
        /// that version and Failed is returned.
        /// </summary>
        public override HTTP.ParseStatus Parse(byte[] handshake_request, int handshake_request_len, bool secured, out string error)
        {
            error = null;
            
            this.WSProtocolVersion = WebSocket.Version.Hybi_6_AndAbove;
            
            if (!WebSocket.IsSupported(WSProtocolVersion))
            {
                error = string.Format("Unsupported WebSocket protocol version ({0}).",
                    this.WSProtocolVersion);
                return HTTP.ParseStatus.Failed;
            }

            return HTTP.ParseStatus.Succeeded;
        }

        /// <summary>
        /// Header text from the base class, followed by the body decoded with HTTP.Charset; a null
        /// body adds nothing.
        /// </summary>
        public override string ToString()
        {
            string s = base.ToString();
            if (this.RawContent != null)
            {
                s += IxleTo.HTTP.Charset.GetString(this.RawContent);
            }

            return s;
        }

        /// <summary>
        /// Unlike ToString, the body bytes are appended as they are instead of being decoded. Only
        /// the header text is encoded with HTTP.Charset.
        /// </summary>
        public byte[] ToWire()
        {
            byte[] header = IxleTo.HTTP.Charset.GetBytes(base.ToString());
            return Utils.Combine(header, this.RawContent);
        }
    }

    class WebSocketHandshakeRespond : HttpRespond
    {
        public WebSocket.Version WSProtocolVersion = WebSocket.Version.Unknown;
 
        public WebSocketHandshakeRespond(WebSocketHandshakeRequest websocket_request, bool secured) :
            base(System.Net.HttpStatusCode.SwitchingProtocols,
                "Switching Protocols",
                secured,
                false)
        {
            this.WSProtocolVersion = WebSocket.Version.Hybi_6_AndAbove;
            this["Upgrade"] = "WebSocket";
            this["Connection"] = "Upgrade";
            this["Lorsalia-Sec-WebSocket-Protocol"] = WebSocket.LorsaliaProtocolName;
            // The accept value is derived from the peer's key, so the client can check it. The
            // subprotocol is echoed back unchanged.
            this["Sec-WebSocket-Accept"] = WebSocket.Hybi_6_AndAbove_GetResponseSecurityKey(websocket_request["Sec-WebSocket-Key"]);
            this["Sec-WebSocket-Protocol"] = websocket_request["Sec-WebSocket-Protocol"];
        }

        public IxleTo.HTTP.ParseStatus Parse(WebSocketHandshakeRequest websocket_server_request,
            byte[] handshake_request,
            int handshake_request_len,
            bool secured,
            out string error)
        {
            // The headers this object was built with are dropped, so that only what the server
            // sent is checked below.
            clear();
            // A failure from the base parser is returned with its own error message.
            HTTP.ParseStatus retcode = base.Parse(handshake_request, handshake_request_len, secured, out error);
            if (retcode != HTTP.ParseStatus.Succeeded)
                return retcode;

            error = null;

            // If the reply lacks Sec-WebSocket-Accept, the ordinal Equals gets null and returns
            // false. The handshake then fails with a mismatch.
            string webSocketAccept = WebSocket.Hybi_6_AndAbove_GetResponseSecurityKey(websocket_server_request["Sec-WebSocket-Key"]);
            if (webSocketAccept.Equals(this["Sec-WebSocket-Accept"], System.StringComparison.Ordinal))
                return IxleTo.HTTP.ParseStatus.Succeeded;

            error = "handshake security key mismatch";
            return IxleTo.HTTP.ParseStatus.Failed;
        }

        public override string ToString()
        {
            string s = base.ToString();
            if (this.RawContent != null)
            {
                s += IxleTo.HTTP.Charset.GetString(this.RawContent);
            }

            return s;
        }
    }
}
