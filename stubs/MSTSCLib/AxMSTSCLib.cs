// Stand-in for AxMSTSCLib, the Windows Forms wrapper that aximp makes on Windows from the
// Remote Desktop ActiveX control (mstscax.dll); on Windows the real interop takes its place.
// It holds only what IxleTo calls. No COM control is created and nothing reaches a server, so
// the events are never raised here.
using System;
using System.Windows.Forms;
using MSTSCLib;

#pragma warning disable CS0067 // events never raised: there is no session

namespace AxMSTSCLib
{
    public delegate AutoReconnectContinueState IMsTscAxEvents_OnAutoReconnectingEventHandler(object sender, IMsTscAxEvents_OnAutoReconnectingEvent e);
    public delegate void IMsTscAxEvents_OnAutoReconnecting2EventHandler(object sender, IMsTscAxEvents_OnAutoReconnecting2Event e);
    public delegate void IMsTscAxEvents_OnChannelReceivedDataEventHandler(object sender, IMsTscAxEvents_OnChannelReceivedDataEvent e);
    public delegate bool IMsTscAxEvents_OnConfirmCloseEventHandler(object sender, IMsTscAxEvents_OnConfirmCloseEvent e);
    public delegate void IMsTscAxEvents_OnDisconnectedEventHandler(object sender, IMsTscAxEvents_OnDisconnectedEvent e);
    public delegate void IMsTscAxEvents_OnFatalErrorEventHandler(object sender, IMsTscAxEvents_OnFatalErrorEvent e);
    public delegate void IMsTscAxEvents_OnFocusReleasedEventHandler(object sender, IMsTscAxEvents_OnFocusReleasedEvent e);
    public delegate void IMsTscAxEvents_OnLogonErrorEventHandler(object sender, IMsTscAxEvents_OnLogonErrorEvent e);
    public delegate void IMsTscAxEvents_OnMouseInputModeChangedEventHandler(object sender, IMsTscAxEvents_OnMouseInputModeChangedEvent e);
    public delegate void IMsTscAxEvents_OnNetworkStatusChangedEventHandler(object sender, IMsTscAxEvents_OnNetworkStatusChangedEvent e);
    public delegate void IMsTscAxEvents_OnRemoteDesktopSizeChangeEventHandler(object sender, IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent e);
    public delegate void IMsTscAxEvents_OnRemoteProgramDisplayedEventHandler(object sender, IMsTscAxEvents_OnRemoteProgramDisplayedEvent e);
    public delegate void IMsTscAxEvents_OnRemoteProgramResultEventHandler(object sender, IMsTscAxEvents_OnRemoteProgramResultEvent e);
    public delegate void IMsTscAxEvents_OnRemoteWindowDisplayedEventHandler(object sender, IMsTscAxEvents_OnRemoteWindowDisplayedEvent e);
    public delegate void IMsTscAxEvents_OnServiceMessageReceivedEventHandler(object sender, IMsTscAxEvents_OnServiceMessageReceivedEvent e);
    public delegate void IMsTscAxEvents_OnUserNameAcquiredEventHandler(object sender, IMsTscAxEvents_OnUserNameAcquiredEvent e);
    public delegate void IMsTscAxEvents_OnWarningEventHandler(object sender, IMsTscAxEvents_OnWarningEvent e);

    public class IMsTscAxEvents_OnAutoReconnectingEvent
    {
        public int disconnectReason;
        public int attemptCount;
    }

    public class IMsTscAxEvents_OnAutoReconnecting2Event
    {
        public int disconnectReason;
        public int attemptCount;
        public bool networkAvailable;
    }

    public class IMsTscAxEvents_OnChannelReceivedDataEvent
    {
        public string chanName;
        public string data;
    }

    public class IMsTscAxEvents_OnConfirmCloseEvent
    {
    }

    public class IMsTscAxEvents_OnDisconnectedEvent
    {
        public int discReason;
    }

    public class IMsTscAxEvents_OnFatalErrorEvent
    {
        public int errorCode;
    }

    public class IMsTscAxEvents_OnFocusReleasedEvent
    {
        public int iDirection;
    }

    public class IMsTscAxEvents_OnLogonErrorEvent
    {
        public int lError;
    }

    public class IMsTscAxEvents_OnMouseInputModeChangedEvent
    {
        public bool fMouseModeRelative;
    }

    public class IMsTscAxEvents_OnNetworkStatusChangedEvent
    {
        public int qualityLevel;
        public int bandwidth;
        public int rtt;
    }

    public class IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent
    {
        public int width;
        public int height;
    }

    public class IMsTscAxEvents_OnRemoteProgramDisplayedEvent
    {
        public bool vbDisplayed;
        public uint uDisplayInformation;
    }

    public class IMsTscAxEvents_OnRemoteProgramResultEvent
    {
        public string bstrRemoteProgram;
        public int lError;
        public bool vbIsExecutable;
    }

    public class IMsTscAxEvents_OnRemoteWindowDisplayedEvent
    {
        public bool vbDisplayed;
        public IntPtr hwnd;
        public int windowAttribute;
    }

    public class IMsTscAxEvents_OnServiceMessageReceivedEvent
    {
        public string serviceMessage;
    }

    public class IMsTscAxEvents_OnUserNameAcquiredEvent
    {
        public string bstrUserName;
    }

    public class IMsTscAxEvents_OnWarningEvent
    {
        public int warningCode;
    }

    /// <summary>
    /// What the three controls share: the client object GetOcx returns, and the events.
    /// </summary>
    public abstract class AxMsRdpClientNotSafeForScripting : AxHost
    {
        readonly MsRdpClient7 m_Ocx;

        private protected AxMsRdpClientNotSafeForScripting(MsRdpClient7 ocx)
            : base("3b5f18c6-171f-4e21-884b-e5f530a10296")
        {
            m_Ocx = ocx;
        }

        /// <summary>
        /// Creates no COM control.
        /// </summary>
        public new void CreateControl()
        {
        }

        /// <summary>
        /// Gives the client object passed to the constructor even though no control was created.
        /// The real AxHost gives the ActiveX object it creates.
        /// </summary>
        public new object GetOcx()
        {
            return m_Ocx;
        }

        /// <summary>
        /// Does nothing and returns nothing in this stub. The real control asks the session whether
        /// it may close and returns that status.
        /// </summary>
        public void RequestClose()
        {
        }

        /// <summary>
        /// Does nothing in this stub. The real control ends the session it is connected to.
        /// </summary>
        public void Disconnect()
        {
        }

        public event EventHandler OnConnecting;
        public event EventHandler OnConnected;
        public event EventHandler OnLoginComplete;
        public event IMsTscAxEvents_OnDisconnectedEventHandler OnDisconnected;
        public event EventHandler OnEnterFullScreenMode;
        public event EventHandler OnLeaveFullScreenMode;
        public event IMsTscAxEvents_OnChannelReceivedDataEventHandler OnChannelReceivedData;
        public event EventHandler OnRequestGoFullScreen;
        public event EventHandler OnRequestLeaveFullScreen;
        public event IMsTscAxEvents_OnFatalErrorEventHandler OnFatalError;
        public event IMsTscAxEvents_OnWarningEventHandler OnWarning;
        public event IMsTscAxEvents_OnRemoteDesktopSizeChangeEventHandler OnRemoteDesktopSizeChange;
        public event EventHandler OnIdleTimeoutNotification;
        public event EventHandler OnRequestContainerMinimize;
        public event IMsTscAxEvents_OnConfirmCloseEventHandler OnConfirmClose;
        public event IMsTscAxEvents_OnFocusReleasedEventHandler OnFocusReleased;
        public event IMsTscAxEvents_OnUserNameAcquiredEventHandler OnUserNameAcquired;
        public event IMsTscAxEvents_OnMouseInputModeChangedEventHandler OnMouseInputModeChanged;
        public event IMsTscAxEvents_OnServiceMessageReceivedEventHandler OnServiceMessageReceived;
        public event EventHandler OnConnectionBarPullDown;
        public event IMsTscAxEvents_OnNetworkStatusChangedEventHandler OnNetworkStatusChanged;
        public event EventHandler OnDevicesButtonPressed;
        public event IMsTscAxEvents_OnAutoReconnectingEventHandler OnAutoReconnecting;
        public event EventHandler OnAutoReconnected;
        public event IMsTscAxEvents_OnAutoReconnecting2EventHandler OnAutoReconnecting2;
        public event EventHandler OnAuthenticationWarningDisplayed;
        public event EventHandler OnAuthenticationWarningDismissed;
        public event IMsTscAxEvents_OnLogonErrorEventHandler OnLogonError;
        public event IMsTscAxEvents_OnRemoteProgramDisplayedEventHandler OnRemoteProgramDisplayed;
        public event IMsTscAxEvents_OnRemoteProgramResultEventHandler OnRemoteProgramResult;
        public event IMsTscAxEvents_OnRemoteWindowDisplayedEventHandler OnRemoteWindowDisplayed;
    }

    public class AxMsRdpClient7NotSafeForScripting : AxMsRdpClientNotSafeForScripting
    {
        public AxMsRdpClient7NotSafeForScripting()
            : base(new MsRdpClient7())
        {
        }
    }

    public class AxMsRdpClient8NotSafeForScripting : AxMsRdpClientNotSafeForScripting
    {
        public AxMsRdpClient8NotSafeForScripting()
            : base(new MsRdpClient8())
        {
        }
    }

    public class AxMsRdpClient9NotSafeForScripting : AxMsRdpClientNotSafeForScripting
    {
        public AxMsRdpClient9NotSafeForScripting()
            : base(new MsRdpClient9())
        {
        }
    }
}
