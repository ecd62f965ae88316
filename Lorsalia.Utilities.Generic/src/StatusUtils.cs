/*
 * Reads processor idle percentage and remote logon session counts through WMI, on the local
 * machine or on a named remote host. It also defines a hidden window that relays terminal-server
 * session changes, and a serializable record for one RDP session. The query methods build a scope
 * for the cimv2 namespace, adding credentials only when a user name is given. They then hand a
 * searcher to WmiUtils.WithManagementCollection, which walks the results and disposes them. The
 * notifier tries to register for session notifications while its window is created, then signals a
 * caller-supplied event.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;
using Lorsalia.Utilities.Generic;

namespace Lorsalia.Utilities.Generic
{
    public static class SystemStatus
    {
        /// <summary>
        /// An empty host, or one recognised as local, uses the default path so no remote connection
        /// is made; ConnectionOptions is attached only when a user name is given, so a password
        /// without a user is ignored.
        /// </summary>
        private static ManagementObjectSearcher GetManagementSearcher(string query, string host = null, string user = null, string password = null)
        {
            ManagementPath path;
            if (!string.IsNullOrEmpty(host) && !NetworkUtilities2.IsLocalHost(host, true))
                path = new ManagementPath(string.Format(@"\\{0}\root\cimv2", host));
            else
                path = ManagementPath.DefaultPath;

            ManagementScope mScope;
            if (string.IsNullOrEmpty(user))
                mScope = new ManagementScope(path);
            else
                mScope = new ManagementScope(path,
                    new ConnectionOptions { Username = user, Password = password });

            var objQuery = new ObjectQuery(query);
            return new ManagementObjectSearcher(mScope, objQuery);
        }

        /// <summary>
        /// Applies the same path and credential rules as GetManagementSearcher but returns the
        /// scope itself, so callers can run their own queries against it.
        /// </summary>
        internal static ManagementScope GetManagementScope(string host = null, string user = null, string password = null)
        {
            ManagementPath path;
            if (!string.IsNullOrEmpty(host) && !NetworkUtilities2.IsLocalHost(host, true))
                path = new ManagementPath(string.Format(@"\\{0}\root\cimv2", host));
            else
                path = ManagementPath.DefaultPath;

            if (string.IsNullOrEmpty(user))
                return new ManagementScope(path);
            else
                return new ManagementScope(path, new ConnectionOptions { Username = user, Password = password });
        }

        public static int IdlePercent(string host, string user = null, string password = null)
        {
            return GetIdlePercent(GetManagementScope(host, user, password));
        }

        internal static int GetIdlePercent(ManagementScope scope)
        {
            using (Timed.Block("SystemInformation.GetIdlePercent"))
            {
                var objQuery = new ObjectQuery("select * from Win32_PerfFormattedData_PerfOS_Processor");
                using (var searcher = new ManagementObjectSearcher(scope, objQuery))
                    return GetIdlePercent(searcher);
            }
        }

        /// <summary>
        /// Prefers the _Total instance whenever the query returns one, wherever it appears in the
        /// enumeration; otherwise it averages the busy time of every per-processor instance and
        /// subtracts the average from 100. Example without _Total: two processors at 30 and 50 give
        /// a sum of 80 and an average of 40, so the result is 60.
        /// </summary>
        internal static int GetIdlePercent(ManagementObjectSearcher searcher)
        {
            var numberProcessors = 0;
            var sum = 0;
            int? total = null;

            WmiUtils.WithManagementCollection(searcher, m =>
            {
                // PercentProcessorTime arrives boxed as UInt64, so it must be unboxed to that
                // exact type before it is narrowed to int.
                if ((string)m["Name"] == "_Total")
                    total = 100 - (int)(UInt64)m["PercentProcessorTime"];
                else
                {
                    sum += (int)(UInt64)m["PercentProcessorTime"];
                    numberProcessors++;
                }
            });

            return total ?? (int)Math.Round((100 - (double)sum / numberProcessors));
        }

        /// <summary>
        /// Returns the collection's Count; with take 0 the empty action is never called, so the
        /// walk only disposes each instance.
        /// </summary>
        public static int NumberRemoteSessions(string host, string user = null, string password = null)
        {
            // LogonType 10 is a remote interactive logon. The collection and its instances are
            // disposed once counted.
            using (var searcher = GetManagementSearcher("select * from Win32_LogonSession where LogonType = 10", host, user, password))
                return WmiUtils.WithManagementCollection(searcher, m => { }, 0);
        }
    }

    internal class SessionChangeNotifier : Form
    {
        private ManualResetEvent m_creationEvent;

        private TerminalServerInfo m_ts;
        internal Exception m_RegistrationException;

        private SessionChangeNotifier mInstance;

        public SessionChangeNotifier(TerminalServerInfo ts, ManualResetEvent creationEvent)
        {
            m_creationEvent = creationEvent;
            m_ts = ts;
        }

        /// <summary>
        /// The first call forces handle creation, which raises WM_CREATE and so triggers
        /// registration; value is then overridden so the form never becomes visible, and mInstance
        /// records that the handle already exists.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (mInstance == null) CreateHandle();

            mInstance = this;
            value = false;
            base.SetVisibleCore(value);
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_CREATE = 0x0001;
            const int WM_WTSSESSION_CHANGE = 0x02B1;

            // Registration runs only once, because the event is cleared after it is signalled; a
            // failure is stored in m_RegistrationException rather than propagating, and the event
            // is set whether or not registration succeeded.
            if (m.Msg == WM_CREATE && m_creationEvent != null)
            {
                try
                {
                    m_ts.WTSRegisterSessionNotificationEx(Handle);
                }
                catch (Exception e)
                {
                    m_RegistrationException = e;
                }
                m_creationEvent.Set();
                m_creationEvent = null;
            }
            else if (m.Msg == WM_WTSSESSION_CHANGE)
            {
                m_ts.OnNotify(
                    (SessionChangeEvents)m.WParam.ToInt32(), // WTSSESSION_NOTIFICATION.dwSessionChangeEvent
                    m.LParam.ToInt32()); // WTSSESSION_NOTIFICATION.dwSessionId;
            }
            base.WndProc(ref m);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unregisters using the same handle that was registered when the window was created,
            // before the base close logic runs.
            m_ts.WTSUnRegisterSessionNotificationEx(Handle);
            base.OnClosed(e);
        }
    }

    /// <summary>
    /// A default-constructed instance has SessionId 0 and therefore counts as valid; Invalidate
    /// sets it to -1, which makes IsValid false.
    /// </summary>
    [Serializable]
    [RequiresBackwardCompatibility(true)]
    [CppJsonQt]
    public class RdpSessionInfo
    {
        public RdpSessionInfo()
        {
        }

        public RdpSessionInfo(int sessionId)
        {
            SessionId = sessionId;
        }

        public int SessionId { get; set; }

        public string Host { get; set; }

        public string User { get; set; }

        public string StationName { get; set; }

        public WTS_PROTOCOL_TYPE ProtocolType { get; set; }

        public WTS_CONNECTSTATE_CLASS Status { get; set; }

        public DateTime ConnectTime { get; set; }

        public string ClientName { get; set; }

        public int ClientBuild { get; set; }

        /// <summary>
        /// Includes only the id, host, user, status and connect time; the station name, protocol
        /// type and client fields are left out.
        /// </summary>
        public string ToStringContent()
        {
            return string.Format("'{0}' '{1}' '{2}' '{3}' '{4}'", SessionId, Host, User, Status, ConnectTime);
        }

        public override string ToString()
        {
            return string.Format("<RdSessionInfo {0}>", ToStringContent());
        }

        public bool IsValid { get { return SessionId >= 0; } }

        internal void Invalidate()
        {
            SessionId = -1;
        }
    }
}
