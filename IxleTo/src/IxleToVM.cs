using Lorsalia.Utilities.Generic;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace IxleTo
{
    /// <summary>
    /// The session behind a MainWindow: its controller and the state the window shows.
    /// </summary>
    public class IxleToVM : INotifyPropertyChanged, IDisposable
    {
        public RdpController Controller { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when the session has ended, so the window closes.
        /// </summary>
        public event EventHandler CloseApp;

        public IxleToVM(BlazeSettings settings, Rect virtualScreenPixels)
        {
            Controller = new RdpController(virtualScreenPixels);
            Controller.SetBlazeFileContent(settings);

            Controller.OnConnected += (s, e) =>
            {
                Connected = true;
                ConnectingState = "Logging on ...";
            };
            Controller.OnLoggedIn += (s, e) =>
            {
                LoggedIn = true;
                ConnectingVisibility = Visibility.Collapsed;
                SessionVisibility = Visibility.Visible;
            };
            Controller.OnDisconnect += (s, e) =>
            {
                Connected = LoggedIn = false;
                CloseApp?.Invoke(this, EventArgs.Empty);
            };
        }

        /// <summary>
        /// Puts the control into the window and connects, directly or through the gateway.
        /// </summary>
        public void Connect(MainWindow window)
        {
            Controller.Init(window);
            Controller.SetupDataConnection();
        }

        bool m_Connected;
        public bool Connected
        {
            get { return m_Connected; }
            private set { SetField(ref m_Connected, value); }
        }

        bool m_LoggedIn;
        public bool LoggedIn
        {
            get { return m_LoggedIn; }
            private set { SetField(ref m_LoggedIn, value); }
        }

        string m_ConnectingState;
        public string ConnectingState
        {
            get { return m_ConnectingState; }
            set { SetField(ref m_ConnectingState, value); }
        }

        Visibility m_ConnectingVisibility = Visibility.Visible;
        public Visibility ConnectingVisibility
        {
            get { return m_ConnectingVisibility; }
            private set { SetField(ref m_ConnectingVisibility, value); }
        }

        Visibility m_SessionVisibility = Visibility.Collapsed;
        public Visibility SessionVisibility
        {
            get { return m_SessionVisibility; }
            private set { SetField(ref m_SessionVisibility, value); }
        }

        /// <summary>
        /// Full screen needs a session of full-screen size or one that can be resized to it;
        /// otherwise maximizing only fits the window to the session.
        /// </summary>
        public bool CanFullScreen
        {
            get { return Controller.InitialScreenMode == MsRdpScreenModeId.FullScreen || Controller.AutoResizeEnabled; }
        }

        public bool UseAllMonitors
        {
            get { return Controller.UseMultiMon == MonitorForRemoteSession.UseAll; }
        }

        /// <summary>
        /// A remote application is handed to a running IxleTo with the same settings over its
        /// pipe. True when that one took it, so this one has nothing to do.
        /// </summary>
        public bool LaunchSeamlessInOtherSession()
        {
            if (!Controller.RemoteApplicationMode || string.IsNullOrEmpty(Controller.m_PipeName))
            {
                return false;
            }
            var program = CommandLineParser.CommandLineProgram(Controller.AlternateShell);
            var args = CommandLineParser.CommandLineArgs(Controller.AlternateShell);
            return new NamedPipeClient(Controller.m_PipeName).SendSeamlessDataOnNamedPipe(program, args, Controller.AlternateShellDir, Controller.RDP_WCConnectionName);
        }

        void SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        public void Dispose()
        {
            Controller?.Dispose();
            Controller = null;
        }
    }
}
