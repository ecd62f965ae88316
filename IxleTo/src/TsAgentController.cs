/*
 * Drives an agent program on the remote session over RDP virtual channels. Start asks the server
 * to launch the agent. Incoming channel text goes through Receive to ProcessMessage, and a hello
 * from the agent triggers replies in a fixed order: hello, monitor layout, then a program start
 * when one is configured. Every outgoing message is a list of fields joined by semicolons, which
 * Send wraps in a length-and-flags header and writes to the second channel.
 */
using Lorsalia.Utilities.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;

namespace IxleTo
{
    class TsAgentController
    {
        const string ChannelA = "ERICOMA";
        const string ChannelC = "ERICOMC";

        public RdpController RdpClient { get; set; }
        /// <summary>
        /// Both channel names joined by a comma. IsValid matches either name exactly and
        /// case-sensitively.
        /// </summary>
        public string ChannelList { get {return ChannelA + "," + ChannelC;} }

        public TsAgentController(RdpController rdpController)
        {
            RdpClient = rdpController;
        }

        public bool IsValid(string channelName)
        {
            return channelName == ChannelA || channelName == ChannelC;
        }

        public void Start()
        {
            string tsagentPath = @"c:\Program Files\Lorsalia Software\Lorsalia Access Server\PtTsAgent.exe";
            string tsagentArg = "-rdp6";
            Traced.Message(String.Format("Launch {0} {1}", tsagentPath, tsagentArg));
            // Starts the agent on the server through the RDP remote-program interface, with the C
            // drive root as working directory and the single argument above.
            RdpClient.Client7.RemoteProgram.ServerStartProgram(tsagentPath, "", @"c:\", false, tsagentArg, false);
        }

        public void Receive(string unicodeMessage)
        {
            ProcessMessage(unicodeMessage.UnicodeToAscii());
        }

        /// <summary>
        /// Builds one single-chunk channel frame: a 4-byte payload length and 4-byte flags, both in
        /// the machine's byte order, then the UTF-8 payload. The buffer is decoded as UTF-16 to be
        /// sent as a string, which needs an even byte count. A quoted payload of 5 bytes is padded
        /// with one more ';' to 6, giving a 14-byte buffer with length field 6 and flags 3.
        /// </summary>
        private void Send(List<string> args)
        {
            string payload = args.Select(arg => arg.QuoteForTsagent()).ConcatenateToString(";");
            int argLenInBytes = Encoding.UTF8.GetByteCount(payload);
            if (argLenInBytes % 2 == 1) // only even size messages are allowed
            {
                payload += ';';
                argLenInBytes += 1;
            }

            // First and Last together (value 3) mark the payload as a complete message in one
            // chunk.
            int flags = (int)TsAgentVirtualChannelFlags.First | (int)TsAgentVirtualChannelFlags.Last;
            byte[] buffer = new byte[8 + argLenInBytes];
            BitConverter.GetBytes(argLenInBytes).CopyTo(buffer, 0);
            BitConverter.GetBytes(flags).CopyTo(buffer, 4);
            Encoding.UTF8.GetBytes(payload).CopyTo(buffer, 8);

            RdpClient.Client7.SendOnVirtualChannel(ChannelC, Encoding.Unicode.GetString(buffer));
        }

        // tsagent messages send in semicolon separated format
        private void ProcessMessage(string message)
        {
            // Needs at least two semicolon-separated fields. A message without a semicolon throws
            // ApplicationException out of Receive.
            string[] messageParts = message.Split(';');
            if (messageParts.Length < 2)
            {
                throw new ApplicationException("Invalid TsAgent message: " + message);
            }

            Debugging.VerboseDebugMessage(string.Format("Receive message from tsagent {0}", message));

            string msgNum = messageParts[0];
            string msgType = messageParts[1];

            // Only the message with fields g and h is acted on; any other combination is just
            // logged.
            if (msgNum == "g")
            {
                if (msgType == "h")
                {
                    SendHello(); // send hello first
                    SendMonitorMetrics();

                    // At most one program start follows: the alternate shell in remote application
                    // mode, otherwise the desktop application if set. Each command line is split
                    // into program and arguments and started as the first app, and the desktop
                    // application gets an empty start directory.
                    if (RdpClient.RemoteApplicationMode)
                    {
                        var program = CommandLineParser.CommandLineProgram(RdpClient.AlternateShell);
                        var args = CommandLineParser.CommandLineArgs(RdpClient.AlternateShell);
                        SendExecute(program, args, RdpClient.AlternateShellDir, true, RdpClient.RDP_WCConnectionName); // send startprogram
                    }
                    else if (!string.IsNullOrEmpty(RdpClient.DesktopApplication))
                    {
                        var program = CommandLineParser.CommandLineProgram(RdpClient.DesktopApplication);
                        var args = CommandLineParser.CommandLineArgs(RdpClient.DesktopApplication);
                        SendExecute(program, args, "", true, RdpClient.RDP_WCConnectionName);
                    }
                }
                else
                {
                    Traced.Message(String.Format("Unknown TsAgent message: {0}", message));
                }
            }
            else
            {
                Traced.Message(String.Format("Unknown TsAgent message: {0}", message));
            }
        }

        /// <summary>
        /// After the type, the hello fields are a status line, two fixed numbers, the edition (1,
        /// or 3 in remote application mode) and the four parts of the entry assembly version.
        /// </summary>
        private void SendHello()
        {
            // hello, capabilities, edition
            int edition = 1;
            if (RdpClient.RemoteApplicationMode)
            {
                edition = 3;
            }

            // get RDP client version
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            if (version.Major < 7) // sometimes we lose the version
            {
                version = new Version(7, 6, 1, 0);
            }

            // The status line includes the OS version and the current UTC time in the current
            // culture's format.
            string helloStatusLine = "IxleTo client for Windows on " + Environment.OSVersion.ToString() + " started successfully " + DateTime.UtcNow.ToString();
            var args = new List<string>
            {
                "h",
                helloStatusLine,
                9.ToString(),
                2.ToString(),
                edition.ToString(),
                version.Major.ToString(),
                version.Minor.ToString(),
                version.Build.ToString(),
                version.Revision.ToString()
            };

            Send(args);
        }

        /// <summary>
        /// Layout message: D, the screen count, then X, Y, width and height for each screen in
        /// Screen.AllScreens order; two screens give 10 fields.
        /// </summary>
        private void SendMonitorMetrics()
        {
            int screenCount = Screen.AllScreens.Count();
            var args = new List<string>
            {
                "D",
                screenCount.ToString()
            };

            foreach (var screen in Screen.AllScreens)
            {
                Rectangle bounds = screen.Bounds;
                args.Add(bounds.X.ToString());
                args.Add(bounds.Y.ToString());
                args.Add(bounds.Width.ToString());
                args.Add(bounds.Height.ToString());
            }

            Send(args);
        }

        /// <summary>
        /// Asks the agent to start a program. X marks the first app and x a later one, followed by
        /// program, arguments, start directory, a fixed ppid of 1 and the connection name. The
        /// controller's seamless launch handler is then invoked with the controller as sender and
        /// empty event data.
        /// </summary>
        public void SendExecute(string program, string cmdArgs, string startDir, bool isFirstApp, string connectionName)
        {
            Debugging.VerboseDebugMessage(string.Format("*** Request seamless app start {0}", program));

            string ppid = "1";

            var args = new List<string>
            {
                isFirstApp ? "X" : "x",
                program,
                cmdArgs,
                startDir,
                ppid,
                connectionName
            };
            Send(args);

            // emulate seamless start message, so we can change window border visibility and LayoutRect in parent
            RdpClient.HandleSeamlessLaunchRequested(RdpClient, new EventArgs());
        }
        /// <summary>
        /// Chunk position flags. Middle is zero, so a chunk with neither First nor Last set counts
        /// as a middle chunk.
        /// </summary>
        [Flags]
        enum TsAgentVirtualChannelFlags
        {
            First = 0x01,
            Middle = 0x0,
            Last = 0x2,
        }
    }
}
