namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// wtsapi32's WTS_CONNECTSTATE_CLASS: the connection state of a session. It stays int-sized,
    /// as it is the first field of WTSINFO and the last of WTS_SESSION_INFO.
    /// </summary>
    public enum WTS_CONNECTSTATE_CLASS : int
    {
        WTSActive = 0,
        WTSConnected = 1,
        WTSConnectQuery = 2,
        WTSShadow = 3,
        WTSDisconnected = 4,
        WTSIdle = 5,
        WTSListen = 6,
        WTSReset = 7,
        WTSDown = 8,
        WTSInit = 9
    }

    /// <summary>
    /// The USHORT that WTSQuerySessionInformation returns for WTSClientProtocolType: 0 the
    /// console, 1 kept for legacy use, 2 RDP. WTSUnknown marks a session whose query failed.
    /// </summary>
    public enum WTS_PROTOCOL_TYPE : int
    {
        WTSUnknown = -1,
        WTSConsole = 0,
        WTSLegacy = 1,
        WTSRdp = 2
    }

    /// <summary>
    /// The wParam of WM_WTSSESSION_CHANGE: the WTS_* session change codes of winuser.h.
    /// </summary>
    public enum SessionChangeEvents : int
    {
        WTS_CONSOLE_CONNECT = 0x1,
        WTS_CONSOLE_DISCONNECT = 0x2,
        WTS_REMOTE_CONNECT = 0x3,
        WTS_REMOTE_DISCONNECT = 0x4,
        WTS_SESSION_LOGON = 0x5,
        WTS_SESSION_LOGOFF = 0x6,
        WTS_SESSION_LOCK = 0x7,
        WTS_SESSION_UNLOCK = 0x8,
        WTS_SESSION_REMOTE_CONTROL = 0x9,
        WTS_SESSION_CREATE = 0xA,
        WTS_SESSION_TERMINATE = 0xB
    }
}
