/*
 * Hosts a remote desktop ActiveX control in a WPF window and keeps the window, its container and
 * the remote session size in step through connect, login, reconnect, maximize and full-screen
 * changes. Window_Loaded hooks a window-message handler, puts the control in a WindowsFormsHost,
 * subscribes to the controller's session events and only then asks the view model to connect.
 * Entering full screen goes through SetToFullScreen, and leaving it goes through DoExitFullScreen,
 * which restores the geometry that OnMaximize saved in m_RestoreToRect. Sizes move between WPF
 * units and physical pixels through WpfToPixel and PixelToWpf. Resizes made by code run inside
 * WithMainWindowSizeChangedDisabled, so the SizeChanged handler ignores them.
 */
using AxMSTSCLib;
using IxleTo.Properties;
using Lorsalia.Utilities.Generic;
using System;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Windows;
using System.Xml.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Forms.Integration;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Automation;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;
using WinFormsControl = System.Windows.Forms.Control;
using SystemInformation = System.Windows.Forms.SystemInformation;

namespace IxleTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 window-style index and bit flags, read and changed through GetWindowLong and
        /// SetWindowLong on this window's handle.
        /// </summary>
        const int GWL_STYLE = -16;
        const int WS_THICKFRAME = 0x40000;
        const int WS_SYSMENU = 0x80000;
        const int WS_MAXIMIZEBOX = 0x10000;

        /// <summary>
        /// Bound in the constructor to close the window, and it can always execute.
        /// </summary>
        public static RoutedCommand CloseConnecting = new RoutedCommand();

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        enum ResizeOption { NoResize, ResizeWindowToFitRdp, ResizeRdpToFitWindow };

        /// <summary>
        /// Static, so it is computed once when the class is first used; later monitor changes do
        /// not update it.
        /// </summary>
        internal static Rect VirtualScreenPixels { get; } = new Rect(SystemInformation.VirtualScreen.Left,
    SystemInformation.VirtualScreen.Top,
    SystemInformation.VirtualScreen.Width,
    SystemInformation.VirtualScreen.Height);

        /// <summary>
        /// The same virtual screen rectangle in WPF units, used by SetToFullScreen when the session
        /// spans all monitors.
        /// </summary>
        internal static Rect VirtualScreenWpf { get; } = new Rect(PixelToWpf(SystemInformation.VirtualScreen.Left),
    PixelToWpf(SystemInformation.VirtualScreen.Top),
    PixelToWpf(SystemInformation.VirtualScreen.Width),
    PixelToWpf(SystemInformation.VirtualScreen.Height));


        /// <summary>
        /// The window geometry to return to when full screen ends. OnMaximize fills it,
        /// DisplaySettingsChanged shrinks it, and DoExitFullScreen supplies a default if it is
        /// still empty.
        /// </summary>
        private Rect m_RestoreToRect = Rect.Empty;

        /// <summary>
        /// Sets m_MainWindowSizeChangedDisabled while it is alive and clears it on Dispose, so
        /// SizeChanged events raised by code inside a using block do nothing.
        /// </summary>
        internal class MainWindowSizeDisabledHelper : IDisposable
        {
            MainWindow m_Mw;
            bool m_Saved;
            internal MainWindowSizeDisabledHelper(MainWindow mw)
            {
                m_Mw = mw;
                m_Saved = mw.m_MainWindowSizeChangedDisabled;
                m_Mw.m_MainWindowSizeChangedDisabled = true;
            }
            public void Dispose()
            {
                m_Mw.m_MainWindowSizeChangedDisabled = false;
            }
        }

        /// <summary>
        /// When true, MainWindowSizeChanged returns at once.
        /// </summary>
        bool m_MainWindowSizeChangedDisabled;


        public MainWindow()
        {
            InitializeComponent();
        }

        public MainWindow(IxleToVM vm)
        {
            InitializeComponent();
            // Lets the view model close the window; the closing then runs Window_Closed.
            vm.CloseApp += (s, e) => Close();
            DataContext = vm;
            this.Title = vm.Controller.WindowTitle;
            // A static system event, so the handler keeps this window reachable until
            // Window_Closed removes it.
            SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
            // Only ConnectingVisibility changes matter here; every other property change is
            // ignored.
            vm.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(IxleToVM.ConnectingVisibility))
                {
                    HandleConnectingVisibilityChanged();
                }
            };

            ViewModel.ConnectingState = "Connecting ...";

            this.CommandBindings.Add(new CommandBinding(CloseConnecting,
                (s, e) => Close(),
                (s, e) =>
                {
                    e.CanExecute = true;
                }
                ));
        }


        private void Window_Closed(object sender, EventArgs e)
        {
            // Unsubscribes before the view model is disposed and DataContext is cleared, so no
            // later display change runs against a closed window.
            SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged;
            ViewModel?.Dispose();
            DataContext = null;
        }

        private IxleToVM ViewModel => (IxleToVM)DataContext;

        private void DisableMaximizeBox() {
            IntPtr winHandle = new WindowInteropHelper(this).Handle;
            int winStyle = GetWindowLong(winHandle, GWL_STYLE);
            SetWindowLong(winHandle, GWL_STYLE, winStyle & ~WS_MAXIMIZEBOX);
        }

        private void DisableCloseBox() {
            IntPtr winHandle = new WindowInteropHelper(this).Handle;
            int winStyle = GetWindowLong(winHandle, GWL_STYLE);
            SetWindowLong(winHandle, GWL_STYLE, winStyle & ~WS_SYSMENU);
        }

        /// <summary>
        /// Clears the given style bits, the opposite of SetWindowLong(int), which sets them with a
        /// bitwise OR.
        /// </summary>
        private void DisableWindowLong(int val) {
            IntPtr winHandle = new WindowInteropHelper(this).Handle;
            int winStyle = GetWindowLong(winHandle, GWL_STYLE);
            SetWindowLong(winHandle, GWL_STYLE, winStyle & ~val);
        }

        private void SetWindowLong(int val) {
            IntPtr winHandle = new WindowInteropHelper(this).Handle;
            int winStyle = GetWindowLong(winHandle, GWL_STYLE);
            SetWindowLong(winHandle, GWL_STYLE, winStyle | val);
        }

        internal bool UseTopMost => false;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // WndProc sees every message sent to this window before WPF handles it.
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(WndProc);

            if (ViewModel.Controller.DisableMenuBarIcons) {
                DisableCloseBox();
            }

            // The ActiveX control is a Windows Forms control, so it needs a WindowsFormsHost to
            // live inside the WPF AxContainer.
            var host = new WindowsFormsHost();
            host.Child = ViewModel.Controller.RdpAxControl;
            AxContainer.Children.Add(host);

            ViewModel.Controller.OnConnected += RdpSessionConnected;
            ViewModel.Controller.OnAutoReconnected += RdpSessionAutoReconnected;
            ViewModel.Controller.OnLoggedIn += RdpSessionLoggedIn;
            ViewModel.Controller.OnLoggedInError += RdpSessionLoggedInError;
            ViewModel.Controller.OnRemoteProgramDisplayed += RdpRemoteProgramDisplayed;
            ViewModel.Controller.OnSeamlessLaunchRequest += RdpSeamlessLaunchRequest;
            ViewModel.Controller.OnRequestLeaveFullScreenMode += RdpExitFullScreen;
            ViewModel.Controller.OnConnectionBarPullDown += RdpConnectionBarPullDown;
            ViewModel.Controller.OnRequestMinimize += (s, ev) => { WindowState = WindowState.Minimized; };
            ViewModel.Controller.OnAuthenticationWarningDisplayed += RdpAuthenticationWindowDisplayed;
            ViewModel.Controller.OnAuthenticationWarningDismissed += RdpAuthenticationWindowDismissed;

            // Registered here rather than in the constructor, so no size changes before load reach
            // MainWindowSizeChanged.
            this.SizeChanged += (s, ee) => { MainWindowSizeChanged(); };

            // Centres the window on the initial monitor. For example, a 1920-wide screen at Left 0
            // and a 1000-wide window give Left = 0 + (1920 - 1000) / 2 = 460.
            Rect screen = InitialScreenBoundsWpf();
            Left = screen.Left + (screen.Width - Width) / 2;
            Top = screen.Top + (screen.Height - Height) / 2;

            // Runs last, so every handler above is already attached before any session event can
            // be raised.
            ViewModel.Connect(this);
        }

        private IDisposable WithMainWindowSizeChangedDisabled()
        {
            return new MainWindowSizeDisabledHelper(this);
        }

        private void AxControlSizeChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// If both sizes are given, the control is set in pixels and the container in WPF units. If
        /// either is null, only the container changes, to match the control's current pixel size.
        /// </summary>
        private void SetAxContainerSize(double? widthWpf = null, double? heightWpf = null) {
            using (Traced.Block($"SetAxContainerSize (request) New={widthWpf}/{heightWpf} Current={ViewModel.Controller.RdpAxControl.Width}/{ViewModel.Controller.RdpAxControl.Height}")) {
                if (widthWpf != null && heightWpf != null) {
                    ViewModel.Controller.RdpAxControl.Width = WpfToPixel((double)widthWpf);
                    ViewModel.Controller.RdpAxControl.Height = WpfToPixel((double)heightWpf);
                    AxContainer.Width = (double)widthWpf;
                    AxContainer.Height = (double)heightWpf;
                }
                else {
                    AxContainer.Width = PixelToWpf(ViewModel.Controller.RdpAxControl.Width);
                    AxContainer.Height = PixelToWpf(ViewModel.Controller.RdpAxControl.Height);
                }
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Messages stay unhandled unless a branch below sets handled, and the return value is
            // always zero.
            handled = false;
            WindowMessage wm = (WindowMessage)msg;
            // Only the low 32 bits of wParam are kept, because the system-command code is compared
            // as a 32-bit value.
            WindowSubCommands scWparam = (WindowSubCommands)(UInt32)wParam.ToInt64();
            // A double-click on the title bar, like the maximize command below, goes to OnMaximize
            // and is marked handled, so the normal Windows maximize never happens.
            if (wm == WindowMessage.NCLBUTTONDBLCLK) {
                OnMaximize();
                handled = true;
            }
            else if (wm == WindowMessage.EXITSIZEMOVE) {
                // Sent once when a user drag or resize ends, so the remote session is resized one
                // time per drag instead of on every SizeChanged event.
                MainWindowSizeChanged(true);
            }
            else if (wm == WindowMessage.SYSCOMMAND && scWparam == WindowSubCommands.SC_MAXIMIZE) {
                OnMaximize();
                handled = true;
            }
            else if (wm == WindowMessage.MOUSEACTIVATE)   //HACK to fix the can't-focus MSTSC after leaving full screen bug
            {
                // Gives keyboard focus back to the remote control when a click activates the
                // window but the control does not hold focus.
                if (ViewModel?.Controller?.RdpAxControl.ContainsFocus == false) {
                    ViewModel.Controller.RdpAxControl.Focus();
                }
            }
            return IntPtr.Zero;
        }

        private void FocusOnIxleTo() {
            Activate();                     //for alt-tab (in maximized state)
            this.Topmost = true;            //for alt-tab (in non-maximized state)
            this.Topmost = false;           //for alt-tab (in non-maximized state)
            this.Focus();                   //for allowing keboard intput to mstsc
        }

        private System.Windows.Forms.Screen FindCurrentScreen() {
            // Picks the monitor containing a point on the window's top edge, at its horizontal
            // centre.
            return System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(WpfToPixel((Int32)Left + (Int32)Width / 2), WpfToPixel(Top)));
        }

        public System.Drawing.Rectangle CurrentScreenBoundsPixels()
        {
            return FindCurrentScreen().Bounds;
        }

        public System.Drawing.Rectangle InitialScreenBoundsPixels()
        {
            // Negative values choose a monitor by index and Current chooses the monitor under the
            // mouse. Any other value, or an index with no matching monitor, falls back to the
            // window's current monitor.
            MonitorForRemoteSession monitorToUse = ViewModel.Controller.UseMultiMon;

            Screen initialScreen = null;
            if (monitorToUse < 0)
            {
                // Maps -1 to index 0 and -2 to index 1.
                int screenIndex = -(int)monitorToUse - 1;
                initialScreen = screenIndex < Screen.AllScreens.Length ? Screen.AllScreens[screenIndex] : null;
            }
            else if (monitorToUse == MonitorForRemoteSession.Current)
            {
                initialScreen = Screen.FromPoint(System.Windows.Forms.Control.MousePosition);
            }

            if (initialScreen != null)
            {
                return initialScreen.Bounds;
            }
            return CurrentScreenBoundsPixels();
        }

        private Rect InitialScreenBoundsWpf() {
            System.Drawing.Rectangle rectPix = InitialScreenBoundsPixels();
            return new Rect(PixelToWpf(rectPix.Left), PixelToWpf(rectPix.Top), PixelToWpf(rectPix.Width), PixelToWpf(rectPix.Height));
        }

        private Rect CurrentScreenBoundsWpf() {
            Screen curScreen = FindCurrentScreen();
            return new Rect(PixelToWpf(curScreen.Bounds.Left), PixelToWpf(curScreen.Bounds.Top), PixelToWpf(curScreen.Bounds.Width), PixelToWpf(curScreen.Bounds.Height));
        }

        private Rect CurrentScreenWorkAreaWpf()
        {
            Screen curScreen = FindCurrentScreen();
            return new Rect(PixelToWpf(curScreen.WorkingArea.Left), 
                PixelToWpf(curScreen.WorkingArea.Top), 
                PixelToWpf(curScreen.WorkingArea.Width),
                PixelToWpf(curScreen.WorkingArea.Height));
        }

        void DisplaySettingsChanged(object sender, EventArgs args) {
            // Acts only for a logged-in, visible window that is in full screen or borderless. It
            // leaves full screen and then enters it again on the current monitor, so the new
            // display layout is picked up.
            if ((ViewModel?.LoggedIn ?? false) && WindowState != WindowState.Minimized) {
                if (ViewModel.Controller.Client7.FullScreen || WindowStyle == WindowStyle.None) {
                    if (!m_RestoreToRect.IsEmpty) {
                        Debugging.DebugMessage($"Display settings changed {m_RestoreToRect} {Width} {Height}");
                        // Keeps the restore size within the current window size. For example,
                        // Width 1280 and a restore width of 1600 give max(1230, 200) = 1230.
                        if (m_RestoreToRect.Width > Width) {
                            m_RestoreToRect.Width = Math.Max(Width - 50, 200);
                        }
                        if (m_RestoreToRect.Height > Height) {
                            m_RestoreToRect.Height = Math.Max(Height - 50, 200);
                        }
                    }
                    // Forced, because the controller may no longer report full-screen mode at this
                    // point.
                    DoExitFullScreen(ExitFullScreenType.ExitFullScreen, true);
                    SetToFullScreen(false);
                }
            }
        }

        private void HandleConnectingVisibilityChanged()
        {
            if (ViewModel.ConnectingVisibility == Visibility.Visible)
            {
                DoExitFullScreen(ExitFullScreenType.ExitFullScreen);
                UpdateLayout();
                // Lowers the minimum sizes so the window can shrink to fit the connecting panel.
                // RdpSessionConnected raises them again later.
                AxContainer.MinHeight = AxContainer.MinWidth = MinHeight = MinWidth = 10;
                AxContainer.Height = ConnectingGrid.MinHeight;
                AxContainer.Width = ConnectingGrid.MinWidth;
                // NaN clears the fixed size, so SizeToContent.WidthAndHeight lets the window wrap
                // the connecting panel.
                Width = Double.NaN;
                Height = Double.NaN;
                SizeToContent = SizeToContent.WidthAndHeight;
                UpdateLayout();
            }
        }

        private void RdpAuthenticationWindowDisplayed(object sender, EventArgs e) {
        }

        private void RdpAuthenticationWindowDismissed(object sender, EventArgs e) {
        }


        private void RdpSessionLoggedInError(object sender, AxMSTSCLib.IMsTscAxEvents_OnLogonErrorEvent e) {
            if (ViewModel.Controller.RemoteApplicationMode) {
                UpdateLayout();
                // In remote-application mode, a logon error still shows the window full screen on
                // the initial monitor.
                SetToFullScreen(true);
            }
        }

        private void RdpSessionConnected(object sender, EventArgs e) {
            if (ViewModel.Controller.RemoteApplicationMode) {
                return;
            }
            Debugging.VerboseDebugMessage("RdpSessionConnected");
            UpdateLayout();
            MinWidth = 220;
            MinHeight = 240;
            // Follows the screen mode the controller was configured with at connect time.
            if (ViewModel.Controller.InitialScreenMode == MsRdpScreenModeId.FullScreen) {
                SetToFullScreen(true);
            }
            else {
                SetToNonFullScreen(ResizeOption.ResizeWindowToFitRdp);
                Rect screen = InitialScreenBoundsWpf();
                // Caps the window at the remote desktop size it was just fitted to.
                // RdpSessionLoggedIn lifts the cap when auto-resize is on.
                MaxWidth = Width;
                MaxHeight = Height;
                Left = screen.Left + (screen.Width - Width) / 2;
                Top = screen.Top + (screen.Height - Height) / 2;
            }
        }

        private void RdpSessionAutoReconnected(object sender, EventArgs args)
        {
            // A full-screen session is switched out of full screen and back in after reconnecting;
            // a windowed one is refitted only when auto-resize is on.
            if (ViewModel.Controller.CurrentScreenMode == MsRdpScreenModeId.FullScreen)
            {
                ViewModel.Controller.GoNonFullScreen(false);
                ViewModel.Controller.GoFullScreen();
            }
            else if (ViewModel.Controller.AutoResizeEnabled)
            {
                SetToNonFullScreen(ResizeOption.ResizeWindowToFitRdp);
            }
        }

        private void RdpSessionLoggedIn(object sender, EventArgs e) {
            if (ViewModel.Controller.RemoteApplicationMode) {
                return;
            }
            Debugging.VerboseDebugMessage("RdpSessionLoggedIn");

            if(ViewModel.Controller?.AutoResizeEnabled ?? false) {
                MaxWidth = MaxHeight = double.PositiveInfinity;
            }
            if ((ViewModel.Controller?.AutoResizeEnabled ?? false) && ViewModel.Controller.CurrentScreenMode == MsRdpScreenModeId.Normal) {
                // Waits one second on a background thread and then resizes on the UI thread
                // through the Dispatcher, so the UI thread is not blocked. IsBackground stops this
                // thread from keeping the process alive.
                new System.Threading.Thread(() => {
                    ThreadUtilities.GuaranteedSleep(1000);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetToNonFullScreen(ResizeOption.ResizeRdpToFitWindow);
                    }));
                })
                { IsBackground = true }.Start();
            }

            FocusOnIxleTo();
        }

        private void MainWindowSizeChanged(bool exitSizeMove = false)
        {
            // Skips resizes made by code inside WithMainWindowSizeChangedDisabled, and any resize
            // before a connection exists.
            if(m_MainWindowSizeChangedDisabled) 
                return;
            if (ViewModel?.Connected != true) {
                return;
            }

            ShowSizes($"MainWindowSizeChanged");
            // Without auto-resize, or before login, only the container follows the window. With
            // auto-resize, the session is resized only when a drag ends, so the many SizeChanged
            // events during a drag do nothing here.
            if(!(ViewModel.Controller?.AutoResizeEnabled == true && ViewModel.LoggedIn)) {
                SetToNonFullScreen(ResizeOption.NoResize);
            }
            else if (exitSizeMove) {
                SetToNonFullScreen(ResizeOption.ResizeRdpToFitWindow);
            }
        }

        private void OnMaximize()
        {
            if (!ViewModel.Connected)
            {
                return;
            }

            // Saves the current geometry before changing it, so DoExitFullScreen can return to it.
            m_RestoreToRect = new Rect(Left, Top, Width, Height);
            // If full screen is not allowed or login has not happened, maximize fits the window to
            // the remote desktop size instead.
            if (!ViewModel.CanFullScreen || !ViewModel.LoggedIn) {
                SizeToContent = SizeToContent.WidthAndHeight;
                SetToNonFullScreen(ResizeOption.ResizeWindowToFitRdp);
            }
            else {
                SetToFullScreen(false);
            }
        }

        private void RdpSeamlessLaunchRequest(object sender, EventArgs e) {
            Debugging.VerboseDebugMessage("RdpRemoteProgramDisplayed");
            if (ViewModel.Controller.RemoteApplicationMode) {
                Hide();
            }
        }

        private void RdpRemoteProgramDisplayed(object sender, IMsTscAxEvents_OnRemoteProgramDisplayedEvent e)
        {
        }

        private void RdpConnectionBarPullDown(object sender, EventArgs args) {
            DoExitFullScreen(ExitFullScreenType.ConnectionBarPullDown);
        }

        private void RdpExitFullScreen(object sender, EventArgs args) {
            DoExitFullScreen(ExitFullScreenType.ExitFullScreen);
        }

        enum ExitFullScreenType { ExitFullScreen, ConnectionBarPullDown };

        private void DoExitFullScreen(ExitFullScreenType exitMode, bool force = false) {
            // Does nothing unless the controller reports full screen, or the caller forces it.
            if (!force && ViewModel.Controller.CurrentScreenMode != MsRdpScreenModeId.FullScreen) {
                return;
            }
            using (Traced.Block("DoExitFullScreen")) {
                using (WithMainWindowSizeChangedDisabled()) {
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    WindowState = WindowState.Normal;
                    // Puts back the resizable border that SetToFullScreen removed.
                    SetWindowLong(WS_THICKFRAME);
                    SizeToContent = SizeToContent.Manual;
                    // Falls back to an 800x600 window centred in the current monitor's work area.
                    if (m_RestoreToRect.IsEmpty)  //this shoudln't happen
                    {
                        Rect screen = CurrentScreenWorkAreaWpf();
                        double width = 800;
                        double height = 600;
                        m_RestoreToRect = new Rect(screen.Left + (screen.Width - width) / 2, screen.Top + (screen.Height - height) / 2, width, height);
                    }
                    Width = m_RestoreToRect.Width;
                    Height = m_RestoreToRect.Height;
                    if (exitMode == ExitFullScreenType.ExitFullScreen)
                    {
                        Left = m_RestoreToRect.Left;
                        Top = m_RestoreToRect.Top;
                    }
                    else
                    {
                        // When the connection bar is pulled down, the window is centred
                        // horizontally on the mouse, with the cursor about half a caption height
                        // below its top edge.
                        System.Drawing.Point pos = WinFormsControl.MousePosition;
                        Left = PixelToWpf(pos.X) - Width / 2;
                        Top = PixelToWpf(pos.Y - System.Windows.Forms.SystemInformation.ToolWindowCaptionHeight / 2);
                    }


                    // The force flag is passed on, so GoNonFullScreen runs even when the
                    // controller no longer reports full screen.
                    SetToNonFullScreen(ViewModel.Controller.AutoResizeEnabled ? ResizeOption.ResizeRdpToFitWindow : ResizeOption.NoResize, force);
                }
            }
        }

        private void ShowSizes(string msg) {
            FrameworkElement child = AxContainer;
            string prefix = "AxContainer";
            Debugging.VerboseDebugMessage($"**** Sizes {msg}");
            Debugging.VerboseDebugMessage($"RdpAxControl {ViewModel.Controller.RdpAxControl.Width} {ViewModel.Controller.RdpAxControl.Height}");
            // Logs AxContainer, then each parent up to the window. Only the first line is
            // labelled, because prefix is cleared after it.
            while (child != null) {
                Debugging.VerboseDebugMessage($"{prefix} {child.Width} {child.Height} - {child.ActualWidth} {child.ActualHeight}");
                child = child.Parent as FrameworkElement;
                prefix = "";
            }
        }


        private void SetToFullScreen(bool isInitialConnect) {
            Rect screen = new Rect();
            // Covers the whole virtual screen when all monitors are used. Otherwise it uses the
            // initial monitor on first connect and the window's current monitor afterwards.
            if (!ViewModel.UseAllMonitors) {
                if (isInitialConnect) {
                    screen = InitialScreenBoundsWpf();
                }
                else {
                    screen = CurrentScreenBoundsWpf();
                }
            }
            else {
                screen = VirtualScreenWpf;
            }
            using (WithMainWindowSizeChangedDisabled()) {
                SizeToContent = SizeToContent.Manual;
                // The session is sized in pixels and the container in WPF units, and both cover
                // the same screen area.
                ViewModel.Controller.ResizeRdpSession(
                    WpfToPixel(screen.Width),
                    WpfToPixel(screen.Height));
                SetAxContainerSize(screen.Width, screen.Height);
                // Removes the title bar and the resizable frame before the window is moved over
                // the whole screen.
                WindowStyle = WindowStyle.None;
                DisableWindowLong(WS_THICKFRAME);
                Left = screen.Left;
                Top = screen.Top;
                Width = screen.Width;
                Height = screen.Height;
                ViewModel.Controller.GoFullScreen();
            }
            FocusOnIxleTo();
        }

        private static int WpfToPixel(double p) {
            // Scales by the ratio of the primary working area in pixels to its width in WPF units.
            // For example, 1920 pixels over 1280 units turns 100 units into 150 pixels.
            return (int)Math.Round(p * Screen.PrimaryScreen.WorkingArea.Width / SystemParameters.WorkArea.Width);
        }

        private static double PixelToWpf(double p) {
            // The reverse of WpfToPixel, rounded to a whole number. For example, 150 pixels at a
            // 1920/1280 ratio becomes 100 units.
            return (int)Math.Round(p * SystemParameters.WorkArea.Width / Screen.PrimaryScreen.WorkingArea.Width);
        }

        private void SetToNonFullScreen(ResizeOption resizeOption, bool force = false) {
            using (WithMainWindowSizeChangedDisabled()) {
                // Takes the window content's rendered size, rounded down to whole WPF units.
                int width = (int)((UIElement)Content).RenderSize.Width;
                int height = (int)((UIElement)Content).RenderSize.Height;
                if (resizeOption == ResizeOption.ResizeRdpToFitWindow) {
                    // Falls back to NoResize before login or while reconnecting, so the session is
                    // not resized then.
                    if (!ViewModel.LoggedIn || ViewModel.Controller.Reconnecting) {
                        resizeOption = ResizeOption.NoResize;
                    }
                }
                if (resizeOption == ResizeOption.ResizeRdpToFitWindow) {
                    //use RenderSize and NOT ActualSize
                    //ActualSize returns the witdth of the Window when it was opened and not the new size of the resized window
                    Debugging.DebugMessage("Resize MainWindow => RdpSession Resize");
                    SizeToContent = SizeToContent.Manual;
                    // The session size comes from TruncateToRdpSessionIncrement. For example, if
                    // 1003 pixels becomes 1000 at a 1:1 ratio, the window shrinks by 3 units, so
                    // the container matches the session exactly.
                    int rdpWidth = RdpController.TruncateToRdpSessionIncrement(WpfToPixel(width));
                    int rdpHeight = RdpController.TruncateToRdpSessionIncrement(WpfToPixel(height));
                    double actualRdpWidth = PixelToWpf(rdpWidth);
                    double actualRdpHeight = PixelToWpf(rdpHeight);
                    Width -= (width - actualRdpWidth);
                    Height -= (height - actualRdpHeight);
                    UpdateLayout();
                    ViewModel.Controller.ResizeRdpSession(rdpWidth, rdpHeight);
                    SetAxContainerSize(actualRdpWidth, actualRdpHeight);
                }
                else if (resizeOption == ResizeOption.NoResize) {
                    // The container follows the window content, and the session keeps its current
                    // size.
                    SetAxContainerSize(width, height);
                }
                else {
                    // ResizeWindowToFitRdp sizes the container to the remote desktop, and the
                    // window follows it wherever SizeToContent is set.
                    SetAxContainerSize(PixelToWpf(ViewModel.Controller.DesktopWidth), PixelToWpf(ViewModel.Controller.DesktopHeight));
                }
                UpdateLayout();
                ViewModel.Controller.GoNonFullScreen(force);
                FocusOnIxleTo();
            }
        }

    }
}
