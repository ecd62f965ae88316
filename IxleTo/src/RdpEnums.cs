namespace IxleTo
{
    /// <summary>
    /// Which monitors the session uses. Zero is the monitor under the mouse, a negative value is a
    /// given monitor (-1 the first, -2 the second, ...), and a positive value is a mode. The values
    /// of "use multimon" in a blaze file map straight onto it: 0 the current monitor, 1 all.
    /// </summary>
    public enum MonitorForRemoteSession
    {
        Current = 0,
        UseAll = 1,
        MultipleMonitors = UseAll,
        /// <summary>
        /// One monitor: the one the window is on.
        /// </summary>
        SingleMonitor = 2,
        /// <summary>
        /// One session stretched over all monitors; the controller treats it as UseAll.
        /// </summary>
        SpanAll = 3,
        SpanMonitors = SpanAll,
    }

    /// <summary>
    /// The values of "screen mode id" in a .rdp file.
    /// </summary>
    public enum MsRdpScreenModeId
    {
        WindowedMode = 1,
        Normal = WindowedMode,
        FullScreen = 2,
    }

    /// <summary>
    /// The values of "audiomode", as the control's AudioRedirectionMode takes them.
    /// </summary>
    public enum MsRdpAudioMode
    {
        PlayOnClient = 0,
        PlayOnServer = 1,
        DontPlay = 2,
    }

    /// <summary>
    /// The values of "audiocapturemode".
    /// </summary>
    public enum MsRdpAudioCaptureMode
    {
        DontRecord = 0,
        RecordLocal = 1,
    }

    /// <summary>
    /// Zero hides the connection bar; any other value shows it, Pinned also pins it.
    /// </summary>
    public enum MsRdpDisplayConnectionBar
    {
        Hidden = 0,
        Displayed = 1,
        Pinned = 2,
    }

    /// <summary>
    /// What to do when the server cannot be authenticated, as the control's AuthenticationLevel
    /// takes it.
    /// </summary>
    public enum MsRdpAuthenticationLevel
    {
        ConnectWithoutWarning = 0,
        DoNotConnect = 1,
        WarnMe = 2,
    }

    /// <summary>
    /// The values of "redirectprinters"; any non-zero value redirects the printers.
    /// </summary>
    public enum RdpRedirectPrinters
    {
        None = 0,
        Redirect = 1,
    }

    /// <summary>
    /// The control's disconnect reasons (discReason of OnDisconnected), named for the log.
    /// </summary>
    public enum DisconnectReason
    {
        LocalDisconnection = 0x1,
        RemoteDisconnectionByUser = 0x2,
        RemoteDisconnectionByServer = 0x3,
        DnsLookupFailed = 0x104,
        ConnectionTimedOut = 0x108,
        SocketConnectFailed = 0x204,
        HostNotFound = 0x208,
        SocketClosed = 0x904,
    }

    /// <summary>
    /// How the gateway (ESG) is logged in to: not at all, with the session's logon settings, or
    /// with its own credentials.
    /// </summary>
    public enum UiGatewayMode
    {
        None,
        UseLogonSettings,
        UseGatewayCredentials,
    }

    /// <summary>
    /// What the session starts: the desktop, a program in the desktop, or a remote application.
    /// </summary>
    public enum UiProgramStartType
    {
        None,
        Application,
        Seamless,
    }
}
