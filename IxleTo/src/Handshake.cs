using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace IxleTo
{
    #region Handshake

    enum HandshakeErrorCode { }

    /// <summary>
    /// Parses the gateway's reply to the login handshake. It also holds the typed parameter table,
    /// keyed by numeric parameter ID.
    /// </summary>
    public class Handshake
    {
        const uint PROTOCOL_VERSION = 1;

        const uint PROTOCOL_BYTES_LEN = 4;

        const uint TIMER_FREQ_SECONDS = 15;

        const int SYNCHRONOUS_OPERATION_TIMEOUT_MS = 5000;

        // Protocols

        const string PROTOCOL_PLAINTEXT = "PLAINTEXT";

        const string PROTOCOL_SSL = "SSL";
        const string PROTOCOL_WS = "WS";
        const string PROTOCOL_WSS = "WSS";

        public const string WEBCONNECT_HOST = "<WEBCONNECT>";
        #region Fields

        HandshakeMessageId m_current_message_id;

        uint m_protocol_version;



        #region Handshake parameters
        HandshakePrimitiveParam<string> m_client_str_for_log;

        HandshakePrimitiveParam<string> m_user_name;

        HandshakePrimitiveParam<string> m_remote_host;

        HandshakePrimitiveParam<int> m_remote_port;

        HandshakePrimitiveParam<string> m_session_key;

        HandshakePrimitiveParam<string> m_local_device_name;

        HandshakePrimitiveParam<string> m_local_device_id;

        HandshakePrimitiveParam<string> m_local_user_name;

        HandshakePrimitiveParam<uint> m_handshake_status_code;

        HandshakePrimitiveParam<string> m_handshake_status_msg;

        HandshakePrimitiveParam<string> m_authentication_req;

        HandshakePrimitiveParam<string> m_client_to_gw_protocol;

        HandshakePrimitiveParam<string> m_gw_to_host_protocol;

        HandshakePrimitiveParam<uint> m_process_id;

        HandshakePrimitiveParam<string> m_channel_key;

        const string CONNECTION_BROKER_WEBCONNECT = "WEBCONNECT";

        const string CONNECTION_BROKER_VMWAREVIEW = "VMWAREVIEW";

        HandshakePrimitiveParam<string> m_connection_broker_source;

        HandshakePrimitiveParam<string> m_authentication_res;

        HandshakePrimitiveParam<bool> m_using_authentication_server;

        HandshakePrimitiveParam<bool> m_use_data_encapsulation;

        HandshakePrimitiveParam<uint> m_data_encapsulation_type;

        HandshakePrimitiveParam<string> m_gateway_version;

        HandshakePrimitiveParam<string> m_session_reconnect_key;

        HandshakePrimitiveParam<string> m_final_host;

        HandshakePrimitiveParam<int> m_final_port;

        /// <summary>
        /// Keys must be unique, because Dictionary.Add throws on a duplicate ID.
        /// </summary>
        Dictionary<uint, HandshakeParamBase> m_handshake_params =
            new Dictionary<uint, HandshakeParamBase>();


        /// <summary>
        /// Builds every known parameter and registers each one under its ID.
        /// </summary>
        void Init_handshake_params()
        {
            m_client_str_for_log =
                new HandshakePrimitiveParam<string>(
                    (1),
                    HandshakeParamRole.Client);

            m_user_name =
                new HandshakePrimitiveParam<string>(
                    (2),
                    HandshakeParamRole.Client);

            m_remote_host =
                new HandshakePrimitiveParam<string>(
                    (4),
                    HandshakeParamRole.Both);

            m_remote_port =
                new HandshakePrimitiveParam<int>(
                    (5),
                    HandshakeParamRole.Client);

            m_session_key =
                new HandshakePrimitiveParam<string>(
                    (6),
                    HandshakeParamRole.Both);

            m_handshake_status_code =
                new HandshakePrimitiveParam<uint>(
                    (7),
                    HandshakeParamRole.Server);

            m_handshake_status_msg =
                new HandshakePrimitiveParam<string>(
                    (8),
                    HandshakeParamRole.Server);

            m_local_device_name =
                new HandshakePrimitiveParam<string>(
                    (9),
                    HandshakeParamRole.Client);

            m_local_device_id =
                new HandshakePrimitiveParam<string>(
                    (10),
                    HandshakeParamRole.Client);

            m_local_user_name =
                new HandshakePrimitiveParam<string>(
                    (11),
                    HandshakeParamRole.Client);

            m_authentication_req =
                new HandshakePrimitiveParam<string>(
                    (3),
                    HandshakeParamRole.Client);

            m_client_to_gw_protocol =
                new HandshakePrimitiveParam<string>(
                    12,
                    HandshakeParamRole.Client);

            m_gw_to_host_protocol =
                new HandshakePrimitiveParam<string>(
                    (13),
                    HandshakeParamRole.Client);

            m_process_id =
                new HandshakePrimitiveParam<uint>(
                    (14),
                    HandshakeParamRole.Client);

            m_channel_key =
                new HandshakePrimitiveParam<string>(
                    (15),
                    HandshakeParamRole.Both);

            m_connection_broker_source =
                new HandshakePrimitiveParam<string>(
                    16,
                    HandshakeParamRole.Client);

            m_authentication_res =
                new HandshakePrimitiveParam<string>(
                    (17),
                    HandshakeParamRole.Server);

            m_using_authentication_server =
                new HandshakePrimitiveParam<bool>(
                    18,
                    HandshakeParamRole.Server);
            m_use_data_encapsulation =
                        new HandshakePrimitiveParam<bool>(
                            (19),
                            HandshakeParamRole.Client);

            m_data_encapsulation_type =
                        new HandshakePrimitiveParam<uint>(
                            (21),
                            HandshakeParamRole.Client);

            m_gateway_version =
                new HandshakePrimitiveParam<string>(
                    23,
                    HandshakeParamRole.Server);

            m_session_reconnect_key =
                new HandshakePrimitiveParam<string>(
                    24,
                    HandshakeParamRole.Both);


            m_final_host =
                new HandshakePrimitiveParam<string>(
                    25,
                    HandshakeParamRole.Client);

            m_final_port =
                new HandshakePrimitiveParam<int>(
                    26,
                    HandshakeParamRole.Client);

            m_handshake_params.Add(
                m_client_str_for_log.ID,
                m_client_str_for_log);

            m_handshake_params.Add(
                m_user_name.ID,
                m_user_name);

            m_handshake_params.Add(
                m_authentication_req.ID,
                m_authentication_req);

            m_handshake_params.Add(
                m_remote_host.ID,
                m_remote_host);

            m_handshake_params.Add(
                m_remote_port.ID,
                m_remote_port);

            m_handshake_params.Add(
                m_session_key.ID,
                m_session_key);

            m_handshake_params.Add(
                m_local_device_name.ID,
                m_local_device_name);

            m_handshake_params.Add(
                m_local_device_id.ID,
                m_local_device_id);

            m_handshake_params.Add(
                m_local_user_name.ID,
                m_local_user_name);

            m_handshake_params.Add(
                m_handshake_status_code.ID,
                m_handshake_status_code);

            m_handshake_params.Add(
                m_handshake_status_msg.ID,
                m_handshake_status_msg);

            m_handshake_params.Add(
                m_client_to_gw_protocol.ID,
                m_client_to_gw_protocol);

            m_handshake_params.Add(
                m_gw_to_host_protocol.ID,
                m_gw_to_host_protocol);

            m_handshake_params.Add(
                m_process_id.ID,
                m_process_id);

            m_handshake_params.Add(
                m_channel_key.ID,
                m_channel_key);

            m_handshake_params.Add(
                m_connection_broker_source.ID,
                m_connection_broker_source);
            m_handshake_params.Add(
                m_authentication_res.ID,
                m_authentication_res);

            m_handshake_params.Add(
                m_using_authentication_server.ID,
                m_using_authentication_server);

            m_handshake_params.Add(
                m_use_data_encapsulation.ID,
                m_use_data_encapsulation);

            m_handshake_params.Add(
                m_data_encapsulation_type.ID,
                m_data_encapsulation_type);

            m_handshake_params.Add(
                m_gateway_version.ID,
                m_gateway_version);

            m_handshake_params.Add(
                m_session_reconnect_key.ID,
                m_session_reconnect_key);

            m_handshake_params.Add(
                m_final_host.ID,
                m_final_host);

            m_handshake_params.Add(
                m_final_port.ID,
                m_final_port);

            // Setting Val also marks the parameter as both Supported and Got.
            m_authentication_res.Val = string.Empty;

            var assemblyVersion = new Version(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            m_gateway_version.Val = assemblyVersion.ToString(2);
        }
        #endregion

        #endregion
        /// <summary>
        /// Returns true only if status parameter 7 arrived with value 0 and the whole reply parsed.
        /// Any parse error or login error is caught below: it shows a message box and returns false.
        /// </summary>
        public bool ParseHandshakeMessage(byte []handshake_message, int offset, int count)
        {
            string errorMessage = "";
            // The first count bytes are decoded starting at index 0. The offset is then used as a
            // character position in the decoded string, not as a byte offset.
            string message = Encoding.UTF8.GetString(handshake_message,0,count);
            Lorsalia.Utilities.Generic.Debugging.VerboseDebugMessage(message);
            var handshakeOk = false;
            try
            {
                int read_position = offset;
                try
                {
                    m_protocol_version =
                        Convert.ToUInt32(
                            MsgParser.ReadParam(message, ref read_position));
                }
                catch (Exception e)
                {
                    throw (new ESGConnection.VisitorHandshakeFailureException(
                        string.Format(
                            "Failed parsing protocol version.\nReason: {0}",
                            e.FullMessage())));
                }

                // Only protocol version 1 is accepted. Any other value fails the whole handshake.
                if (m_protocol_version != (PROTOCOL_VERSION))
                {
                    throw
                        (new ESGConnection.VisitorHandshakeFailureException(
                            string.Format(
                                "Unsupported client protocol ID #{0}.",
                                m_protocol_version)));
                }

                try
                {
                    m_current_message_id =
                        (HandshakeMessageId)uint.Parse(
                            MsgParser.ReadParam(message, ref read_position));
                }
                catch (Exception e)
                {
                    throw (new ESGConnection.VisitorHandshakeFailureException(
                        string.Format(
                            "Failed parsing message ID.\nReason: {0}",
                            e.FullMessage())));
                }

                var param_id = (uint)0;

                // The body is a sequence of pairs, each a parameter ID followed by its value, read
                // until the decoded text runs out.
                while (read_position < message.Length)
                {
                    Lorsalia.Utilities.Generic.Debugging.VerboseDebugMessage(
                        "message.Length: " + message.Length +
                        " read_position: " + read_position + " count: " + count);

                    try
                    {
                        param_id = uint.Parse(
                            MsgParser.ReadParam(message, ref read_position));
                    }
                    catch (Exception e)
                    {
                        throw (new ESGConnection.VisitorHandshakeFailureException(
                            string.Format(
                                "Failed parsing param ID (last succsessfull parsed Param ID was {0}).\nReason: {1}",
                                param_id,
                                e.FullMessage())));

                    }

                    string param_val;

                    try
                    {
                        param_val =
                            MsgParser.ReadParam(message, ref read_position);
                    }
                    catch (Exception e)
                    {
                        throw (new ESGConnection.VisitorHandshakeFailureException(
                            string.Format(
                                "Failed parsing value of param ID #{0}.\nReason: {1}",
                                param_id,
                                e.FullMessage())));
                    }
                    switch (param_id)
                    {
                        // Status code 0 means the login succeeded. Any other code is added to
                        // errorMessage, and the failure is raised when message 8 arrives.
                        case 7:
                            // A status value that is not an integer throws here. That exception is
                            // caught by the outer handler, which returns false.
                            int val = int.Parse(param_val);
                            if (val == 0)
                            {
                                handshakeOk = true;
                                Lorsalia.Utilities.Generic.Debugging.VerboseDebugMessage("ESG handshake succeeded ");
                            }
                            else
                            {
                                Lorsalia.Utilities.Generic.Debugging.VerboseDebugMessage("ESG returned with error code: " + param_val);
                                errorMessage += "Remote Server login error. ESG returned Error Code: " + param_val;
                            }
                            break;
                        case 8:
                            {
                                // If 8 comes before 7, handshakeOk is still false, so this throws
                                // with only the message text.
                                if (!handshakeOk)
                                {
                                    Lorsalia.Utilities.Generic.Debugging.VerboseDebugMessage("error Message: " + param_val);
                                    errorMessage += "\nError Message: " + param_val;
                                    throw (new Exception(errorMessage));
                                }
                            }
                            break;
                    }

                    HandshakeParamBase handshakeParam;
                    if (m_handshake_params.TryGetValue(
                        param_id, out handshakeParam))
                    {
                        handshakeParam.Supported = true;

                        // An empty value still marks the parameter as Supported, but it keeps its
                        // previous or default value.
                        if (!string.IsNullOrEmpty(param_val))
                        {
                            // The value is converted to the parameter's declared type. A
                            // conversion failure, for example "abc" for a uint, ends the parse
                            // with false.
                            if (handshakeParam is HandshakePrimitiveParam<string>)
                            {
                                (handshakeParam as HandshakePrimitiveParam<string>).Val =
                                    param_val;
                            }
                            else if (handshakeParam is HandshakePrimitiveParam<uint>)
                            {
                                (handshakeParam as HandshakePrimitiveParam<uint>).Val =
                                    uint.Parse(param_val);
                            }
                            else if (handshakeParam is HandshakePrimitiveParam<int>)
                            {
                                (handshakeParam as HandshakePrimitiveParam<int>).Val =
                                    int.Parse(param_val);
                            }
                            else if (handshakeParam is HandshakePrimitiveParam<bool>)
                            {
                                (handshakeParam as HandshakePrimitiveParam<bool>).Val =
                                    bool.Parse(param_val);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Lorsalia.Utilities.Generic.Debugging.VerboseDebugMessage("Cannot connect to Remote Host" + ESGConnection.FullMessage(ex));
                MessageBox.Show(" Cannot connect to Remote Host" + '\n' + ESGConnection.FullMessage(ex), "IxleTo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;

            }
            return handshakeOk;
        }

        #region Internal Types

        /// <summary>
        /// The role values are character codes: 'C' is 67, 'S' is 83 and 'B' is 66.
        /// </summary>
        enum HandshakeParamRole { Client = 'C', Server = 'S', Both = 'B' }

        enum HandshakeMessageId
        {
            Misc = 0,
            Status = 1,
            CreateSession = 2,
            TurnOff32BitColor = 3,
            Use128BitColor = 4,
            AttachToSession = 5,
            Logoff = 6,
            TurnOn32BitColor = 7,
            SessionReconnection = 8,
            CheckSessionReconnectionSupport = 9,
            AttachToSessionForReconnection = 10,
            SessionStarted = 11
        };

        /// <summary>
        /// Common base for parameters so that parameters of different value types can share one
        /// dictionary.
        /// </summary>
        abstract class HandshakeParamBase
        {
            protected readonly uint m_param_id;

            public abstract string Serialize(HandshakeErrorCode code);

            public HandshakeParamBase(
                uint param_id,
                HandshakeParamRole role)
            {
                m_param_id = param_id;
                Role = role;
                Supported = false;
                // Supported means the ID has appeared or a value has been set. Got means a value
                // has been assigned.
                Got = false;
            }

            public bool Supported { get; set; }

            public bool Got { get; set; }

            public HandshakeParamRole Role { get; private set; }

            public uint ID { get { return m_param_id; } }
        }

        abstract class HandshakeParam<T> : HandshakeParamBase
        {
            #region Static members

            // Casting HandshakeParam to T

            public static implicit operator T(HandshakeParam<T> param) { return param.Val; }

            #endregion

            protected T m_val;

            public HandshakeParam(
                uint param_id,
                HandshakeParamRole role) :
                    base(
                        param_id,
                        role)
            {
            }

            public T Val
            {
                get { return m_val; }
                set
                {
                    m_val = value;
                    Supported = true;
                    Got = true;
                }
            }

            public override string Serialize(HandshakeErrorCode code)
            {
                string val_str = string.Empty;
                // The role values are character codes, not flags, so Both is tested by name.
                // A Client parameter serializes as an empty value.
                if (Got &&
                    (Role == HandshakeParamRole.Server ||
                        Role == HandshakeParamRole.Both))
                {
                    val_str = Val.ToString();
                }

                return (MsgParser.SerializeParam(val_str));
            }

            public override string ToString() { return Val.ToString(); }

            public string Missing
            {
                // This gives the ID followed by a comma, with a star if the parameter was seen.
                // For example, ID 7 gives "7*," when supported and "7," when not.
                get
                { return (ID.ToString() + (Supported ? "*," : ",")); }
            }
        }
        #region Params

        class HandshakePrimitiveParam<T> : HandshakeParam<T>
        {
            public HandshakePrimitiveParam(
                uint param_id,
                HandshakeParamRole role) :
                    base(
                        param_id,
                        role)
            {
                // Primitive parameters start at default(T), such as null, 0 or false, until a
                // value is parsed.
                m_val = default(T);
            }
        }


        class HandshakeNonPrimitiveParam<T> : HandshakeParam<T>
                                                    where T : new()
        {
            public HandshakeNonPrimitiveParam(
                uint param_id,
                HandshakeParamRole role) :
                    base(
                        param_id,
                        role)
            {
                m_val = new T();
            }
        }
        #endregion


        #endregion

    }


    #endregion
}
