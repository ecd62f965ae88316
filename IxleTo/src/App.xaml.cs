/*
 * Starts the RDP client from command-line options, a blaze file, or an interactive configuration
 * loop. DoStartup parses the options into the private fields. It then builds a BlazeSettings by
 * loading the blaze file given as the single positional argument, or from the host name and
 * display options; when neither is given, it hands control to RunViaUi. The settings feed an
 * IxleToVM, which may launch the session elsewhere before a MainWindow is shown. Startup failures
 * and unhandled dispatcher or AppDomain exceptions all go through ShowException and end the
 * process with exit code 1.
 */
using Lorsalia.Utilities.Generic;
using System;
using System.IO;
using System.Windows;
using System.ServiceModel;
using System.Windows.Threading;
using System.Threading;
using System.Linq;
using AxMSTSCLib;
using MSTSCLib;

namespace IxleTo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Runs at application startup. Any exception thrown in the body, including a failed parse,
        /// is shown and ends the process with code 1, so the app never continues with partial
        /// settings.
        /// </summary>
        void DoStartup(object sender, StartupEventArgs args)
        {
            try
            {
                // An unset variable counts as "0". Only the exact value "99" shows the raw
                // arguments here; any other value except "0" just turns on m_DebugMode.
                if ((EnvironmentVariableUtils.GetSystemEnvironmentVariable(ERDP_DEBUG_MODE_ENV, null) ?? "0") == "99")
                {
                    WpfUtilities.MessageBoxForSplashScreen($"IxleTo: {args.Args.CslString()}");
                }

                // Hooked before anything else can fail, so exceptions raised after DoStartup
                // returns, such as those from window event handlers, still reach ShowException.
                DispatcherUnhandledException += UnhandledExceptionHandlerDispatcher;
                AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandlerAppDomain;

                //////////////////////////////////////////////////////////////////////////////////////////
                // parse the command line

                var commandLine = new CommandDescription
                {
                    Options = CommandLineParser.Options(
                        CommandLineOption.Create(this, () => m_HostName, "server:port", "v"),
                        CommandLineOption.Create(this, () => m_Span, "Not supported.  Use /MultiMon instead"),
                        CommandLineOption.Create(this, () => m_MultiMon, "Use all the monitors"),
                        CommandLineOption.Create(this, () => m_FullScreen, "Start in full-screen mode"),
                        CommandLineOption.Create(this, () => m_Width, "RDP session width (for single monitor, non-fullscreen)"),
                        CommandLineOption.Create(this, () => m_Height, "RDP session height (for single monitor, non-fullscreen)"),
                        CommandLineOption.Create(this, () => m_AutoResize, "Resize the RDP session when the window is resized"),
                        CommandLineOption.Create(this, () => m_CheckEvent, "If the blaze file is supported set the event. Otherwise exit with code 99."),
                        CommandLineOption.Create(this, () => m_DebugMode, "Include additional debugging information in error messages"),
                        CommandLineOption.Create(this, () => m_ProxyMode, "proxy mode", "proxy-mode", CommandOptionFlag.Hidden),
                        CommandLineOption.Create(this, () => m_ProxyServer, "Proxy server:port", "proxy-server", CommandOptionFlag.Hidden),
                        CommandLineOption.Create(this, () => m_ProxyUser, "Proxy User", "proxy-user", CommandOptionFlag.Hidden),
                        CommandLineOption.Create(this, () => m_ProxyPassword, "Proxy Password", "proxy-password", CommandOptionFlag.Hidden),
                        CommandLineOption.Create(this, () => m_Kerberos, "Enable Kerberos", null, CommandOptionFlag.Hidden)
                    ),
                    MinArgs = 0,
                    MaxArgs = 1,
                    Description = "[options]* [blazeFile]"
                };

                // Execute writes its messages to Output, so a StringWriter is attached first and
                // its text becomes the exception message when parsing fails.
                var parser = new CommandLineParser(null, commandLine);
                using (var output = new StringWriter())
                {
                    parser.Output = output;
                    if (!parser.Execute(args.Args))
                    {
                        // This exception type makes ShowException skip the temp log file, so the
                        // user sees only the parser's text.
                        throw new ApplicationExceptionNoTranslateNoStack(output.ToString());
                    }
                }
                // Detached because the writer is disposed when the using block ends.
                parser.Output = null;
                // Applied after parsing, so a parsed debug option replaces the default taken from
                // the environment variable.
                Debugging.VerboseDebugging = m_DebugMode;


                //////////////////////////////////////////////////////////////////////////////////////////
                // load settings from command line or load from the .blaze file

                string blazeFile = null;
                BlazeSettings settings;

                // MaxArgs is 1, so when this branch runs, the only argument is the blaze file
                // path.
                if (parser.CurrentArguments.Any())
                {
                    // A host name and a blaze file cannot be combined; passing both is a startup
                    // error.
                    if (!string.IsNullOrEmpty(m_HostName))
                    {
                        throw new ApplicationExceptionNoTranslateNoStack("Cannot specify /v when a blaze file is supplied");
                    }

                    blazeFile = parser.CurrentArguments[0];
                    if (!File.Exists(blazeFile))
                    {
                        throw new ApplicationExceptionNoTranslateNoStack($"\"{blazeFile}\" not found");
                    }

                    settings = new BlazeSettings();
                    SetDefaultsForBlazeFile(settings);
                    settings.LoadBlazeFile(blazeFile);

                    // Kerberos mode always comes from the command line and is set after the file
                    // is loaded.
                    settings.KerberosMode = m_Kerberos;

                    // Without a check event, a WcClient blaze file is deleted right after it is
                    // read. In check mode, deletion waits until the event has been signalled
                    // below.
                    if (settings.WcClient && string.IsNullOrEmpty(m_CheckEvent) && blazeFile != null)
                    {
                        FileUtilities.DeleteFileIfPossible(blazeFile);
                    }
                }
                else
                {
                    //////////////////////////////////////////////////////////////////////////////////////////
                    // command line mode, no .blaze file.  computer name is required.

                    if (string.IsNullOrEmpty(m_HostName))
                    {
                        // no computer name?  show the UI
                        RunViaUi();
                        return;
                    }

                    settings = new BlazeSettings();
                    SetDefaultsForCommandLine(settings);

                    // MultiMon outranks Span: both set gives MultipleMonitors, Span alone gives
                    // SpanMonitors, and neither gives SingleMonitor.
                    var multiMon = m_MultiMon ? MonitorForRemoteSession.MultipleMonitors : (m_Span ? MonitorForRemoteSession.SpanMonitors : MonitorForRemoteSession.SingleMonitor);
                    // Any one of the three display flags forces full screen; otherwise the session
                    // is windowed at the requested size.
                    var screenMode = (m_FullScreen || m_Span || m_MultiMon) ? MsRdpScreenModeId.FullScreen : MsRdpScreenModeId.WindowedMode;

                    settings.FullAddress = m_HostName;
                    settings.ScreenMode = screenMode;
                    settings.UseMultiMon = multiMon;
                    settings.AutoResizeEnabled = m_AutoResize;
                    // Without explicit values the size stays at the field defaults of 800 by 600.
                    settings.DesktopHeight = m_Height;
                    settings.DesktopWidth = m_Width;
                    settings.KerberosMode = m_Kerberos;
                }

                var vm = new IxleToVM(settings, IxleTo.MainWindow.VirtualScreenPixels);

                //////////////////////////////////////////////////////////////////////////////////////////
                // check blaze file support and proxy mode

                var proxyMode = (ProxyModeType)m_ProxyMode;
                // In check mode, a caller waits on a named event. Exit code 99 reports that the
                // blaze file is unsupported or that a proxy mode was requested; otherwise the
                // event is set and startup continues to a normal launch.
                if (!string.IsNullOrEmpty(m_CheckEvent))
                {
                    if (!vm.Controller.BlazeFileSupported() || proxyMode != ProxyModeType.Off)
                    {
                        Environment.Exit(99);
                    }
                    // OpenExisting throws when no event has that name, which lands in the catch
                    // and exits with code 1.
                    using (var wh = EventWaitHandle.OpenExisting(m_CheckEvent))
                    {
                        wh.Set();
                    }

                    if (settings.WcClient)
                    {
                        FileUtilities.DeleteFileIfPossible(blazeFile);
                    }
                }
                DebuggingNoTranslate.AlwaysAssert(proxyMode == ProxyModeType.Off, $"Proxy mode: {proxyMode}  is not supported");

                //////////////////////////////////////////////////////////////////////////////////////////
                // launch seamless in another session

                if (vm.LaunchSeamlessInOtherSession())
                {
                    // The session was launched elsewhere, so the process ends with success and
                    // shows no window.
                    Environment.Exit(0);
                }

                //////////////////////////////////////////////////////////////////////////////////////////
                // launch the app

                var w = new MainWindow(vm);
                w.Show();
            }
            catch (Exception ex)
            {
                ShowException(ex);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// m_ProxyMode is cast straight to this enum, so 0 means Off, 1 Auto and 2 Manual.
        /// </summary>
        private enum ProxyModeType
        {
            Off,
            Auto,
            Manual
        }

        /// <summary>
        /// When the saved settings have no current entry, a new BlazeSettings with UI defaults is
        /// added and made current, so callers always receive a non-null Current.
        /// </summary>
        private SavedSettings LoadSettings()
        {
            var settings = new SavedSettings();
            settings.Load();
            if (settings.Current == null)
            {
                var bs = new BlazeSettings();
                SetDefaultsForUi(bs);
                settings.Settings.Add(bs);
                settings.Current = bs;
            }
            return settings;
        }

        /// <summary>
        /// Loops over the configuration dialog. Cancelling exits with code 0. A remote-application
        /// choice opens a non-modal main window and returns. Any other choice runs the main window
        /// modally and then reopens the dialog.
        /// </summary>
        private void RunViaUi()
        {
            // -1 marks that no dialog has been shown yet; only the width is tested before the
            // saved geometry is restored.
            double prevWindowHeight = -1;
            double prevWindowWidth = -1;
            double prevWindowTop = -1;
            double prevWindowLeft = -1;
            // Without explicit shutdown, closing the first dialog while no other window is open
            // would end the application before the main window appears.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            while (true)
            {
                // launch the configuration window
                var settings = LoadSettings();
                var configWindow = new ConfigurationWindow(settings);
                if (prevWindowWidth > 0)
                {
                    configWindow.Height = prevWindowHeight;
                    configWindow.Top = prevWindowTop;
                    configWindow.Left = prevWindowLeft;
                    configWindow.Width = prevWindowWidth;
                }
                // A false result, such as closing the dialog without confirming, ends the process
                // with code 0.
                if (configWindow.ShowDialog() == false)
                {
                    Environment.Exit(0);
                    return;
                }

                // Settings are reloaded from storage and only the chosen entry is carried over
                // before it is saved as current.
                var chosenSettings = settings.Current;
                settings = LoadSettings();
                settings.Current = chosenSettings;
                settings.Save();

                // Kerberos mode comes from the command line and is set only after Save has run.
                settings.Current.KerberosMode = m_Kerberos;

                // remember the previous window size for the next blaze file
                prevWindowHeight = configWindow.Height;
                // The dialog's position and size are restored the next time the loop opens it.
                prevWindowTop = configWindow.Top;
                prevWindowLeft = configWindow.Left;
                prevWindowWidth = configWindow.Width;
                var vm = new IxleToVM(settings.Current, IxleTo.MainWindow.VirtualScreenPixels);

                if (settings.Current.RemoteApplicationMode)
                {
                    if (vm.LaunchSeamlessInOtherSession())
                    {
                        Environment.Exit(0);
                    }
                    var w = new MainWindow(vm);
                    w.Show();
                    // Making this the main window lets OnMainWindowClose end the application when
                    // it closes, replacing explicit shutdown.
                    Application.Current.MainWindow = w;
                    Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    return;
                }
                else
                {
                    var w = new MainWindow(vm);
                    // Blocks until the session window closes; the loop then reopens the
                    // configuration dialog.
                    w.ShowDialog();
                }
            }
        }

        void UnhandledExceptionHandlerAppDomain(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so any other value is wrapped to give
            // ShowException something to render.
            var ex = e.ExceptionObject as Exception;
            if (ex == null)
            {
                ex = new ApplicationException($"Critical error: {e.ExceptionObject}");
            }
            ShowException(ex);
            Environment.Exit(1);
        }

        void UnhandledExceptionHandlerDispatcher(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ShowException(e.Exception);
            // Marking the exception handled stops the dispatcher from treating it as unhandled
            // before the process exits with code 1.
            e.Handled = true;
            Environment.Exit(1);
        }

        /// <summary>
        /// Renders the exception in "en-us" for a message box. For exceptions other than the two
        /// no-stack types, a second rendering with the extra true argument is written to a log in
        /// the temp folder, and the log path is added to the message.
        /// </summary>
        void ShowException(Exception ex)
        {
            string text = TranslationDatabase.Render(ex, null, "en-us").Chomp();

            if (!(ex is ApplicationExceptionNoStack) && !(ex is ApplicationExceptionNoTranslateNoStack))
            {
                // Tick-based names keep logs from repeated failures distinct, for example
                // "IxleTo-638000000000000000.log".
                var logFile = "IxleTo-" + DateTime.UtcNow.Ticks + ".log";
                // If the log cannot be written, the path is not appended and the message box still
                // appears.
                try
                {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), logFile), "EricmRDP: Error at " + DateTime.Now + "\r\n" + TranslationDatabase.Render(ex, null, "en-us", true));
                    text += "\r\n\r\nSee %TEMP%\\" + logFile;

                }
                catch { }
            }

            WpfUtilities.MessageBoxForSplashScreen(text, "IxleTo", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Returns the current user's principal name, rewriting the domain for one specific domain
        /// while keeping the user-name part. Any failure yields null, which then becomes the
        /// default Username.
        /// </summary>
        private string CurrentUserDqn()
        {
            string ret = null;
            try
            {
                ret = System.DirectoryServices.AccountManagement.UserPrincipal.Current.UserPrincipalName;
                if (StringUtilities.EqualsInvariantIgnoreCase(ActiveDirectoryHelper.GetDomainName(ret), "corp.example"))
                {
                    ret = ActiveDirectoryHelper.GetUserName(ret) + "@corp-ad.example";
                }
            }
            catch { }
            return ret;
        }

        private void SetDefaultsForBlazeFile(BlazeSettings settings)
        {
        }

        /// <summary>
        /// Read both by the startup check and by the m_DebugMode initializer.
        /// </summary>
        static string ERDP_DEBUG_MODE_ENV = "ERDP_DEBUG_MODE";

        /// <summary>
        /// Screen mode and monitor choice are left out here because DoStartup sets them from the
        /// command-line flags.
        /// </summary>
        internal  void SetDefaultsForCommandLine(BlazeSettings settings)
        {
            settings.Username = CurrentUserDqn();
            settings.RedirectClipboard = true;
            settings.DisplayConnectionBar = MsRdpDisplayConnectionBar.Pinned;
            settings.AudioMode = MsRdpAudioMode.PlayOnClient;
            settings.AudioCaptureMode = MsRdpAudioCaptureMode.DontRecord;
        }

        /// <summary>
        /// Unlike the command-line defaults, these also start full screen on the current monitor.
        /// </summary>
        internal void SetDefaultsForUi(BlazeSettings settings)
        {
            settings.Username = CurrentUserDqn();
            settings.RedirectClipboard = true;
            settings.DisplayConnectionBar = MsRdpDisplayConnectionBar.Pinned;
            settings.AudioMode = MsRdpAudioMode.PlayOnClient;
            settings.AudioCaptureMode = MsRdpAudioCaptureMode.DontRecord;
            settings.ScreenMode = MsRdpScreenModeId.FullScreen;
            settings.UseMultiMon = MonitorForRemoteSession.Current;
        }

        /// <summary>
        /// Any value other than "0", including "99", turns debug mode on; an unset variable counts
        /// as "0".
        /// </summary>
        private bool m_DebugMode = (EnvironmentVariableUtils.GetSystemEnvironmentVariable(ERDP_DEBUG_MODE_ENV, null) ?? "0") != "0";

        private int m_Width = 800;
        private int m_Height = 600;
        /// <summary>
        /// Name of an existing event that check mode opens and sets.
        /// </summary>
        private string m_CheckEvent;
        private string m_HostName;
        private bool m_MultiMon;
        private bool m_Span;
        private bool m_FullScreen;
        private bool m_AutoResize;
        private string m_ProxyServer;
        private string m_ProxyUser;
        private string m_ProxyPassword;
        /// <summary>
        /// Kept as an int and cast to ProxyModeType in DoStartup.
        /// </summary>
        private int m_ProxyMode;
        private bool m_Kerberos = false;
    }
}
