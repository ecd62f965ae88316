/*
 * Hosts the Remote Desktop ActiveX control and drives one remote session. It picks the newest
 * control version the local OS supports, configures it from a BlazeSettings object, and connects
 * either directly or through a loopback socket relayed to the ESG gateway. Control events become
 * the controller's own events. Callers construct it, call SetBlazeFileContent, then Init with the
 * host window, then SetupDataConnection, because Init and the settings properties read
 * m_BlazeSettings. m_Ocx and the Client7/8/9 and ClientNs views all wrap one control object.
 * Capability flags learned from the client OS, the server handshake and earlier failures decide
 * how ResizeRdpSession changes the session size.
 */
using AxMSTSCLib;
using Lorsalia.Utilities.Generic;
using Microsoft.Win32;
using MSTSCLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Xml.Linq;

namespace IxleTo
{
	public partial class RdpController : IDisposable
	{
		/// <summary>
		/// Name of the virtual channel used for the version handshake in
		/// HandleOnChannelReceivedData. Init appends it to the channel list, so it exists before
		/// Connect is called.
		/// </summary>
		const string RemoteAgentChannel = "ERICOMZ";

		/// <summary>
		/// Holds the settings most properties below read through. It is null until
		/// SetBlazeFileContent runs, so those properties must not be read before that call.
		/// </summary>
		BlazeSettings m_BlazeSettings;
        internal const int RDP_SESSION_ROUND_TO_SIZE_MULTIPLE = 4; // hardcoded in mstsc as per spec

		internal TsAgentController TsController { get; set; }
		internal SsoAuthenticationController SsoController { get; set; }

		/// <summary>
		/// Override for FullAddress. SetBlazeFileContent clears it and sets it again only when an
		/// explicit RdpPort is present.
		/// </summary>
		string m_OverrideFullAddress;
		internal string FullAddress
		{
			get { return m_OverrideFullAddress ?? m_BlazeSettings.FullAddress; }
			set { m_OverrideFullAddress = value; }
		}

		internal bool DisableMenuBarIcons { get { return m_BlazeSettings.DisableMenuBarIcons; } }

		internal bool UseESG { get { return m_BlazeSettings.UseESG; } }
		internal string ESGFullAddress { get { return m_BlazeSettings.ESGFullAddress; } }
		internal string ConnectToken { get { return m_BlazeSettings.ConnectToken; } }

		internal int DesktopWidth { get { return m_BlazeSettings.DesktopWidth; } }
		internal int DesktopHeight { get { return m_BlazeSettings.DesktopHeight; } }

		/// <summary>
		/// Auto-resize needs the setting, a usable Reconnect, and, for gateway sessions,
		/// UpdateSessionDisplaySettings. ResizeRdpSession never uses Reconnect through the gateway,
		/// so ESG sessions need the live update to resize at all. The value can turn false during a
		/// session once a resize attempt fails.
		/// </summary>
		internal bool AutoResizeEnabled { get { return m_BlazeSettings.AutoResizeEnabled && ReconnectCanBeUsed && (!UseESG || UpdateDisplaySettingsCanBeUsed); } }
		internal MsRdpAudioMode AudioMode { get { return m_BlazeSettings.AudioMode; } }
		internal MsRdpAudioCaptureMode AudioCaptureMode { get { return m_BlazeSettings.AudioCaptureMode; } }
		internal string Username { get { return m_BlazeSettings.Username; } }
		internal string XPassword { get { return m_BlazeSettings.XPassword; } }
		internal string BlazePassword { get { return m_BlazeSettings.BlazePassword; } }
		internal bool SuppressDialogs { get { return m_BlazeSettings.SuppressDialogs; } }
		internal string HtmlPassword { get { return m_BlazeSettings.HtmlPassword; } }
		internal string DrivesToRedirect { get { return m_BlazeSettings.DrivesToRedirect; } }
		internal int SessionBpp { get { return m_BlazeSettings.SessionBpp; } }
		internal int? ClientBuild { get { return m_BlazeSettings.ClientBuild; } }
		internal int? TeamId { get { return m_BlazeSettings.TeamId; } }
		internal bool RedirectSmartCards { get { return m_BlazeSettings.RedirectSmartCards; } }
		internal bool RedirectClipboard { get { return m_BlazeSettings.RedirectClipboard; } }
		internal string AddinsFromServer { get { return m_BlazeSettings.AddinsFromServer; } }
		internal bool EnableCredSspSupport { get { return m_BlazeSettings.EnableCredSspSupport; } }
		internal string DesktopApplication { get { return m_BlazeSettings.DesktopApplication; } }
		internal MsRdpDisplayConnectionBar DisplayConnectionBar { get { return m_BlazeSettings.DisplayConnectionBar; } }
		internal RdpRedirectPrinters RedirectPrinters { get { return m_BlazeSettings.RedirectPrinters; } }
		internal bool RedirectPorts { get { return m_BlazeSettings.RedirectPorts; } }
		internal int? RdpPort { get { return m_BlazeSettings.RdpPort; } }
		internal bool WcClient { get { return m_BlazeSettings.WcClient; } }
		internal bool RedirectDevices { get { return m_BlazeSettings.RedirectDevices; } }
		internal bool ConnectToConsole { get { return m_BlazeSettings.ConnectToConsole; } }
        public bool RemoteApplicationMode { get { return m_BlazeSettings.RemoteApplicationMode; } }
        public string AlternateShell { get { return m_BlazeSettings.AlternateShell; } }
        public string RDP_WCConnectionName { get { return m_BlazeSettings.RDP_WCConnectionName; } }
        public string AlternateShellDir { get { return m_BlazeSettings.AlternateShellDir; } }
        public string SsoKerberosSPN { get { return m_BlazeSettings.SsoKerberosSPN; } }
        public string SsoKerberosT1 { get { return m_BlazeSettings.SsoKerberosT1; } }
        public string SsoKerberosT2 { get { return m_BlazeSettings.SsoKerberosT2; } }
        public string SsoOAuthT1 { get { return m_BlazeSettings.SsoOAuthT1; } }
        public string SsoSamlT1 { get { return m_BlazeSettings.SsoSamlT1; } }
        public bool KerberosMode { get { return m_BlazeSettings.KerberosMode; } }
		/// <summary>
		/// Applied only to direct connections; Init forces ConnectWithoutWarning when UseESG is
		/// set.
		/// </summary>
		MsRdpAuthenticationLevel AuthenticationLevel { get { return m_BlazeSettings.AuthenticationLevel; } }

        /// <summary>
        /// Named-pipe host created on each login in remote application mode and shut down on
        /// disconnect, on re-login and in Dispose.
        /// </summary>
        public NamedPipeHost m_serviceHost;
        /// <summary>
        /// Built in SetBlazeFileContent from the session id and connection parameters, so two
        /// connections that share these values get the same pipe name.
        /// </summary>
        public string m_PipeName;

		/// <summary>
		/// Chooses the control class from m_ClientSide, which is built from OsVersion when the
		/// field is initialized, so the choice is fixed for this instance. The preference order is
		/// version 9, then 8, then 7. Only the selected m_MsClient field is non-null, and Init and
		/// SetEventHandlers branch on that.
		/// </summary>
		public RdpController(Rect virtualScreen)
        {
			VirtualScreenPixels = virtualScreen;

            // ServicePointManager is process-wide, so this callback applies to every
            // ServicePointManager-based HTTPS connection in the process, not only those opened
            // here.
            ServicePointManager.ServerCertificateValidationCallback += ServicePointCertificateValidationCallback;
			ServicePointManager.CheckCertificateRevocationList = false;

			if (m_ClientSide.SupportsClient9)
			{
				Debugging.VerboseDebugMessage("Using AxMsRdpClient9NotSafeForScripting");
				m_MsClient9 = new AxMsRdpClient9NotSafeForScripting();
				RdpAxControl = m_MsClient9;
			}			
			else if (m_ClientSide.SupportsClient8)
			{
				Debugging.VerboseDebugMessage("Using AxMsRdpClient8NotSafeForScripting");
				m_MsClient8 = new AxMsRdpClient8NotSafeForScripting();
				RdpAxControl = m_MsClient8;
			}
			else if (m_ClientSide.SupportsClient7)
			{
				Debugging.VerboseDebugMessage("Using AxMsRdpClient7NotSafeForScripting");
				m_MsClient7 = new AxMsRdpClient7NotSafeForScripting();
				RdpAxControl = m_MsClient7;				
			}
			else 			
			{
				DebuggingNoTranslate.AlwaysAssert(false, "No supported AxMsRdpClient");
			}

			// Ties the pipe host's lifetime to the session: each completed login starts it, and
			// each disconnect event stops it.
			OnLoggedIn += (s, e) =>
			{
				StartSessionSharingListener();
			};

			OnDisconnect += (s, e) =>
			{
				StopSessionSharingListener();
			};
		}

		/// <summary>
		/// Accepts a certificate only when the chain reports no SSL policy errors at all.
		/// </summary>
		static bool ServicePointCertificateValidationCallback(
		   object sender,
		   X509Certificate certificate,
		   X509Chain chain,
		   SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Same rule as the callback above; exposed as internal for use outside this class.
		/// </summary>
		internal static bool TrustValidCertificatesCallback(Object sender, X509Certificate cert, X509Chain
			chain, SslPolicyErrors errors)
		{
			return errors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Also accepts only error-free chains; sm_ServerCertificateValidationCallback keeps a
		/// delegate to it.
		/// </summary>
		static bool ServerCertificateValidationCallback(
		   object sender,
		   X509Certificate certificate,
		   X509Chain chain,
		   SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Computed once per process; ClientSupportsESG, ClientSupportsResize, BlazeFileSupported
		/// and m_ClientSide all compare against it.
		/// </summary>
		internal static System.Version OsVersion = Lorsalia.Utilities.Generic.SystemInformation.OsVersion(false);
		public static System.Version Windows7 = new System.Version("6.1");

		/// <summary>
		/// True on OS version 6.0 or later.
		/// </summary>
		public static bool ClientSupportsESG
		{
			get
			{
				return OsVersion >= new Version("6.0");
			}
		}

		/// <summary>
		/// True on OS version 6.2 or later.
		/// </summary>
		public static bool ClientSupportsResize
		{
			get
			{
				return OsVersion >= new Version("6.2");
			}
		}

		static RemoteCertificateValidationCallback sm_ServerCertificateValidationCallback = ServerCertificateValidationCallback;
		/// <summary>
		/// When set, replaces the settings-derived value returned by UseMultiMon.
		/// SetBlazeFileContent resets it to null.
		/// </summary>
		private MonitorForRemoteSession? m_OverrideUseMultiMon;

		/// <summary>
		/// Adds the DLL path from the "Name" value of each matching subkey under rk. A path is
		/// added only if the file exists and its lower-case form is not already listed. A null rk,
		/// meaning the key is absent, adds nothing.
		/// </summary>
		private void ProcessAddins(RegistryKey rk, List<string> addinDllsToUse)
		{
			if (rk != null)
			{
				// keywords: "*" for all addins
				string[] addinsFromServer = AddinsFromServer.Split(',').Select(x => x.Trim().ToLowerInvariant()).ToArray();

				// Matching is case-insensitive on subkey names. For example, AddinsFromServer "
				// Foo ,bar" becomes ["foo","bar"] and matches subkey "FOO". A "*" entry matches
				// every subkey.
				foreach (var keyName in rk.GetSubKeyNames().Where(subKeyName => addinsFromServer.Contains("*") || addinsFromServer.Contains(subKeyName.ToLowerInvariant())))
				{
					using (var addinKey = rk.OpenSubKey(keyName))
					{
						if (addinKey != null)
						{
							var name = (string)addinKey.GetValue("Name");
							if (!string.IsNullOrEmpty(name) && File.Exists(name))
							{
								// Paths are compared and stored in lower case, so the same DLL
								// listed under both hives is kept once.
								if (!addinDllsToUse.Contains(name.ToLower()))
								{
									addinDllsToUse.Add(name.ToLower());
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the LocalMachine hive first, then CurrentUser, so machine entries come first in
		/// the comma-joined result. Returns an empty string when no add-in qualifies.
		/// </summary>
		public string GetAddinsList()
		{
			var addinDllsToUse = new List<string>();
			var keyName = @"Software\Microsoft\Terminal Server Client\Default\Addins";

			using (var rkLm = Registry.LocalMachine.OpenSubKey(keyName))
				ProcessAddins(rkLm, addinDllsToUse);

			using (var rkCu = Registry.CurrentUser.OpenSubKey(keyName))
				ProcessAddins(rkCu, addinDllsToUse);


			return addinDllsToUse.ConcatenateToString(",");
		}

		public string WindowTitle
		{
			get
			{
				string connectionBarText = m_BlazeSettings.ConnectionBarText;
				if (!String.IsNullOrWhiteSpace(connectionBarText))
					return connectionBarText;

				// Connection bar text from the settings wins. Otherwise a leading "+" marks a
				// gateway connection, as in "+host:3390 - IxleTo".
				return (UseESG ? "+" : "") + FullAddress + " - IxleTo";
			}
		}

        /// <summary>
        /// Set in the constructor to whichever control class was chosen, and replaced when
        /// OnAutoReconnecting2 recreates the control. Dispose releases it and nulls it.
        /// </summary>
        public AxHost RdpAxControl
        {
            get;
            set;
        }

		/// <summary>
		/// Each view casts m_Ocx, which is null until Init runs. Client9 and Client8 use "as", so
		/// they return null when the control does not implement that interface.
		/// </summary>
		private IMsRdpClient9 Client9
		{
			get { return m_Ocx as IMsRdpClient9; }
		}
		private IMsRdpClient8 Client8
		{
			get { return m_Ocx as IMsRdpClient8; }
		}
		public IMsRdpClient7 Client7
		{
			get { return m_Ocx as IMsRdpClient7; }
		}
		/// <summary>
		/// These two views use a hard cast, so they throw instead of returning null if the control
		/// lacks the interface.
		/// </summary>
		private IMsRdpClientNonScriptable5 ClientNs5
		{
			get { return (IMsRdpClientNonScriptable5)m_Ocx; }
		}
		private IMsRdpClientNonScriptable3 ClientNs3
		{
			get { return (IMsRdpClientNonScriptable3)m_Ocx; }
		}

		/// <summary>
		/// Set by SetBlazeFileContent to the settings size rounded down to a multiple of 4; Init
		/// sizes both the host control and the remote desktop from these values.
		/// </summary>
		public int InitialSessionWidth { get; set; }
		public int InitialSessionHeight { get; set; }

		/// <summary>
		/// Falls back to the settings' screen mode unless an override was set. SetBlazeFileContent
		/// sets FullScreen when multi-monitor use applies.
		/// </summary>
		public MsRdpScreenModeId InitialScreenMode
		{
			get { return m_OverrideScreenMode??m_BlazeSettings.ScreenMode; }
			set { m_OverrideScreenMode = value; }
		}

		/// <summary>
		/// Set to true by the authentication-warning handlers and never reset here.
		/// </summary>
		public bool HadAuthenticationWarningDisplayed { get; set; }
		public bool HadAuthenticationWarningDismissed { get; set; }

		/// <summary>
		/// Rounds down, never up. For example, 1366 becomes 341 * 4 = 1364, and 1023 becomes 1020.
		/// Inputs below 4 become 0.
		/// </summary>
		internal static int TruncateToRdpSessionIncrement(int sz)
		{
			return sz / RDP_SESSION_ROUND_TO_SIZE_MULTIPLE * RDP_SESSION_ROUND_TO_SIZE_MULTIPLE;
		}

		/// <summary>
		/// Resets all three overrides first, so nothing from a previous settings object carries
		/// over. It then derives the initial size, the effective address and the pipe name. It must
		/// run before Init.
		/// </summary>
		internal void SetBlazeFileContent(BlazeSettings content)
		{
			m_BlazeSettings = content;
			m_OverrideFullAddress = null;
			m_OverrideUseMultiMon = null;
			m_OverrideScreenMode = null;

			// Reads through the FullAddress property. Because the override was just cleared, this
			// checks the settings value.
			DebuggingNoTranslate.AlwaysAssertNoStack(FullAddress != null, "'full address' must be present in the blaze file");

			InitialSessionWidth = TruncateToRdpSessionIncrement(m_BlazeSettings.DesktopWidth);
			InitialSessionHeight = TruncateToRdpSessionIncrement(m_BlazeSettings.DesktopHeight);

			// When an explicit RDP port is given, the address becomes the parsed host combined
			// with that port, so the port in the settings address is dropped.
			if (m_BlazeSettings.RdpPort.HasValue)
			{
				FullAddress = NetworkUtilities2.CombineHostAndPort(NetworkUtilities2.ParseHost(m_BlazeSettings.FullAddress), m_BlazeSettings.RdpPort.Value);
			}

			// The UseMultiMon getter maps SpanAll to UseAll and returns UseAll in remote
			// application mode. Those cases therefore start in full-screen mode.
			if (UseMultiMon == MonitorForRemoteSession.SpanAll || UseMultiMon == MonitorForRemoteSession.UseAll)
			{
				InitialScreenMode = MsRdpScreenModeId.FullScreen;
			}

			// string.Concat skips null parts. For example, session 2, "Host:3390", no gateway,
			// user "user1" and drives "C:" give "2host:3390user1C:".
			m_PipeName = string.Concat(Process.GetCurrentProcess().SessionId, FullAddress?.ToLowerInvariant(), ESGFullAddress?.ToLowerInvariant(), Username?.ToLowerInvariant(), DrivesToRedirect);
		}

		/// <summary>
		/// Creates the ActiveX control, copies every setting onto it and registers the virtual
		/// channels. On first use for a control instance, it also attaches event handlers. It is
		/// called with null from the gateway reconnect paths, which skips reparenting. It relies on
		/// the constructor having set RdpAxControl and on SetBlazeFileContent having run.
		/// </summary>
		public void Init(MainWindow parent)
		{
            RdpAxControl.Width = InitialSessionWidth;
            RdpAxControl.Height = InitialSessionHeight;

			using (Traced.Block("Init"))
			{

				// CreateControl must run before GetOcx so that m_Ocx refers to a live control. The
				// Client7 and ClientNs views used below all read m_Ocx.
				if (m_MsClient9 != null)

				{
					m_MsClient9.CreateControl();
					m_Ocx = m_MsClient9.GetOcx();

				}
				else if (m_MsClient8 != null)
				{
					m_MsClient8.CreateControl();
					m_Ocx = m_MsClient8.GetOcx();
				}

				else if (m_MsClient7 != null)
				{
					m_MsClient7.CreateControl();
					m_Ocx = m_MsClient7.GetOcx();
				}
				else
					DebuggingNoTranslate.AlwaysAssert(false, "no MsClient");

				if (parent != null)
				{
					SetParentWin(parent);
				}
                // The size is applied again after the control has been created and parented.
                RdpAxControl.Width = InitialSessionWidth;
                RdpAxControl.Height = InitialSessionHeight;

				// Credentials are set only when a user name is present.
				if (Username != null)
				{
					Client7.UserName = Username;
					// XPassword wins when present; otherwise BlazePassword, then HtmlPassword, and
					// finally an empty string.
					if (XPassword != null)
					{
						Client7.AdvancedSettings2.ClearTextPassword = Lorsalia.Utilities.Generic.RdpDataProvider.RdpData(XPassword);
					}
					else
						Client7.AdvancedSettings2.ClearTextPassword = BlazePassword != null ? BlazePassword : HtmlPassword != null ? HtmlPassword : "";
				}

				// These only log the control's current defaults; nothing here changes them.
				Debugging.VerboseDebugMessage(string.Format("EnableWindowsKey {0}", Client7.AdvancedSettings8.EnableWindowsKey));
				Debugging.VerboseDebugMessage(string.Format("allowBackgroundInput {0}", Client7.AdvancedSettings8.allowBackgroundInput));
				Debugging.VerboseDebugMessage(string.Format("AcceleratorPassthrough {0}", Client7.AdvancedSettings8.AcceleratorPassthrough));
				Debugging.VerboseDebugMessage(string.Format("Compress {0}", Client7.AdvancedSettings.Compress));

				Client7.AdvancedSettings2.RedirectSmartCards = RedirectSmartCards;
				// Any printer redirection mode other than None turns printer redirection on.
				Client7.AdvancedSettings2.RedirectPrinters = RedirectPrinters != RdpRedirectPrinters.None;
				Client7.AdvancedSettings2.RedirectPorts = RedirectPorts;
				Client7.AdvancedSettings2.SmartSizing = false;
				Client7.AdvancedSettings6.RedirectClipboard = RedirectClipboard;
				Client7.AdvancedSettings6.AudioRedirectionMode = (uint)AudioMode;
				// Audio capture is enabled only for the RecordLocal mode.
				Client7.AdvancedSettings8.AudioCaptureRedirectionMode = AudioCaptureMode == MsRdpAudioCaptureMode.RecordLocal;
				Client7.AdvancedSettings6.RedirectDevices = RedirectDevices;
				// Automatic reconnect is off for gateway sessions; the gateway path goes through
				// ReconnectESG instead.
				Client7.AdvancedSettings6.EnableAutoReconnect = !UseESG;

				// ProcessDriveRedirection reads the drive collection through ClientNs5, so it
				// needs m_Ocx, which is assigned earlier in this method.
				ProcessDriveRedirection();

				Client7.ColorDepth = SessionBpp;
				// Tells the control the host window handles full-screen itself. GoFullScreen,
				// GoNonFullScreen and the leave-full-screen and minimize events depend on this.
				Client7.AdvancedSettings2.ContainerHandledFullScreen = 1;
				Client7.AdvancedSettings7.ConnectToAdministerServer = ConnectToConsole;
				Client7.FullScreenTitle = "Lorsalia";
				// Add-ins are passed to the control only when the server lists some and at least
				// one resolves to an existing DLL.
				if (!AddinsFromServer.IsNullOrEmpty())
				{
					var addinList = GetAddinsList();
					if (!string.IsNullOrWhiteSpace(addinList))
					{
						Client7.AdvancedSettings.PluginDlls = addinList;
						Debugging.DebugMessage($"Setting addins: ---{addinList}---");
					}
				}

				ClientNs5.ConnectionBarText = WindowTitle;
				// Hidden turns the connection bar off; Pinned also pins it; any other value shows
				// it unpinned.
				Client7.AdvancedSettings6.DisplayConnectionBar = DisplayConnectionBar != MsRdpDisplayConnectionBar.Hidden;
				Client7.AdvancedSettings6.PinConnectionBar = DisplayConnectionBar == MsRdpDisplayConnectionBar.Pinned;
				(Client7 as IMsRdpClientNonScriptable5).UseMultimon = UseMultiMon == MonitorForRemoteSession.UseAll;

				// Remote application mode sizes the session to the whole local virtual screen.
				// Otherwise the session uses the rounded settings size and may start an alternate
				// shell, with a working directory only when one is given.
				if (RemoteApplicationMode)
				{
					Client7.RemoteProgram.RemoteProgramMode = RemoteApplicationMode;
					Client7.DesktopWidth = (int)VirtualScreenPixels.Width;
					Client7.DesktopHeight = (int)VirtualScreenPixels.Height;
				}
				else
				{
					Client7.DesktopWidth = InitialSessionWidth;
					Client7.DesktopHeight = InitialSessionHeight;
					if (!string.IsNullOrWhiteSpace(AlternateShell))
					{					
						Client7.SecuredSettings.StartProgram = AlternateShell;
						if (!string.IsNullOrEmpty(AlternateShellDir))
						{
							Client7.SecuredSettings.WorkDir = AlternateShellDir;
						}
					}
				}

				// DISABLING THE USE OF NLA FOR ESG ACCESS.  MARKED AS DEPRECATED in API
				if (UseESG)
				{
					Client7.AdvancedSettings7.AuthenticationLevel = (uint)MsRdpAuthenticationLevel.ConnectWithoutWarning;
				}
				else
				{
					Client7.AdvancedSettings7.AuthenticationLevel = (uint)AuthenticationLevel;
				}

				// CredSSP is only turned on here, never turned off, so the control default stays
				// in place when the setting is false.
				if (EnableCredSspSupport)
				{
					Client7.AdvancedSettings7.EnableCredSspSupport = true;
				}

				// New controllers are created on every Init, including gateway retries, so their
				// channel lists are rebuilt each time.
				TsController = new TsAgentController(this);
				SsoController = new SsoAuthenticationController(this);

				// Channels must be created before Connect. The list joins both controllers' lists
				// and the handshake channel with commas.
				var allChannels = $"{TsController.ChannelList},{SsoController.ChannelList},{RemoteAgentChannel}";

				Client7.CreateVirtualChannels(allChannels);



				// Client8 is null on a version 7 control, so bandwidth detection is set only on
				// newer controls.
				if (Client8 != null)
				{
					Client8.AdvancedSettings9.BandwidthDetection = true;
				}

				// A gateway retry runs Init again on the same control, whose handlers are attached
				// already.
				if (m_ControlWithHandlers == RdpAxControl)
					return;
				// Handlers are tracked per control instance. A control newly created in
				// OnAutoReconnecting2 is a new reference, so it gets its own handlers.
				m_ControlWithHandlers = RdpAxControl;

				if (m_MsClient9 != null)
				{
					SetEventHandlers(m_MsClient9);
				}
				else if (m_MsClient8 != null)
				{
					SetEventHandlers(m_MsClient8);
				}
				else if (m_MsClient7 != null)
				{
					SetEventHandlers(m_MsClient7);
				}
				else
#pragma warning disable S1848 // Objects should not be created to be dropped immediately without being used
					DebuggingNoTranslate.AlwaysAssert(false, "no client set");
#pragma warning restore S1848 // Objects should not be created to be dropped immediately without being used
			}
		}

		/// <summary>
		/// "*" turns on all drives at once. Otherwise the letters come from DrivesToRedirect plus
		/// any drives whose mapping matches the redirected Desktop or My Documents folder. When no
		/// letter is found, drive redirection is switched off.
		/// </summary>
		private void ProcessDriveRedirection()
		{
			if (DrivesToRedirect == "*")
			{
				Client7.AdvancedSettings2.RedirectDrives = true;
				return;
			}

			// Each comma- or semicolon-separated entry contributes the first letter followed by a
			// colon, in either case, stored in upper case. For example, "c:,D:\data;E" gives C and
			// D; "E" has no colon and is skipped.
			var letters = new List<char>();
			if (!string.IsNullOrEmpty(DrivesToRedirect))
			{
				foreach (var dr in DrivesToRedirect.Split(new[] { ',', ';' }))
				{
					var match = Regex.Match(dr, "([A-Z]):", RegexOptions.IgnoreCase);
					if (match.Success)
					{
						letters.Add(match.Groups[1].Value.ToUpper()[0]);
					}
				}
			}

			string desktopDir, documentsDir;
			char desktopDriveLetter, documentsDriveLetter;
			// Adds the letters of drives mapped to the Desktop or Documents folder; a result of 0
			// means no such drive.
			AnalyzeDirectoriesToRedirect(m_BlazeSettings.DirectoriesToRedirect, out desktopDir, out desktopDriveLetter, out documentsDir, out documentsDriveLetter);
			if (desktopDriveLetter != 0)
				letters.Add(desktopDriveLetter);
			if (documentsDriveLetter != 0)
				letters.Add(documentsDriveLetter);

			if (letters.Any())
			{
				Debugging.VerboseDebugMessage($"Drives to redirect = {letters.CslString()}");
				// Each drive the control lists is switched on or off, so drives not named are
				// explicitly excluded, not left at their defaults.
				for (uint i = 0; i < ClientNs5.DriveCollection.DriveCount; i++)
				{
					IMsRdpDrive curDrive = ClientNs5.DriveCollection[i];
					string thisName = curDrive.Name;
					char letter = '\0';
					// Names such as "C:" take the leading letter, and names such as "Local Disk
					// (D:)" take the letter in parentheses. Both patterns are case-sensitive, so
					// only upper-case letters are recognized.
					if (Regex.IsMatch(thisName, @"^[A-Z]:"))
					{
						letter = thisName[0];
					}
					else
					{
						var match = Regex.Match(thisName, @"[(]([A-Z]):[)]");
						if (match.Success)
						{
							letter = match.Groups[1].Value[0];
						}
					}

					// A drive whose letter cannot be found keeps its current redirection state.
					if (letter == '\0')
					{
						Debugging.VerboseDebugMessage($"Cannot identify drive letter in {thisName}");
					}
					else if (letters.Contains(letter))
					{
						Debugging.VerboseDebugMessage($"Redirect {thisName} ({letter})");
						curDrive.RedirectionState = true;
					}
					else
					{
						Debugging.VerboseDebugMessage($"Do not redirect {thisName}  ({letter})");
						curDrive.RedirectionState = false;
					}
				}
			}
			else
			{
				Client7.AdvancedSettings2.RedirectDrives = false;
			}
		}

		/// <summary>
		/// Resolves the "desktop" and "my documents" entries, which are case-insensitive and
		/// separated by commas or semicolons, to the current user's folder paths. It then scans
		/// drive letters A to Z for one whose mapping equals each path, ignoring case. Outputs stay
		/// null or 0 when an entry is absent or nothing matches. If several letters match, the last
		/// in alphabetical order wins.
		/// </summary>
		internal static void AnalyzeDirectoriesToRedirect(string directoriesToRedirect, out string myDesktopDir, out char myDesktopDrive, out string myDocumentsDir, out char myDocumentsDrive)
		{
			myDesktopDir = myDocumentsDir = null;
			myDesktopDrive = myDocumentsDrive = (char)0;
			var toRedirect = (directoriesToRedirect ?? "").Split(new[] { ',', ';' }).Select(x=>x.ToLower().Trim()).ToArray();
			if (toRedirect.Contains("my documents"))
			{
				myDocumentsDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			}
			if (toRedirect.Contains("desktop"))
			{
				myDesktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			}

			// Skips the 26-letter scan when neither folder was requested.
			if (myDesktopDir == null && myDocumentsDir == null)
				return;

			for (char c = 'A'; c <= 'Z'; c++)
			{
				var map = SubstDrive.GetDriveMapping(c);
				if (map.EqualsInvariantIgnoreCase(myDesktopDir))
				{
					myDesktopDrive = c;
				}
				if (map.EqualsInvariantIgnoreCase(myDocumentsDir))
				{
					myDocumentsDrive = c;
				}
			}
		}

		/// <summary>
		/// True from the first automatic-reconnect attempt until OnAutoReconnected;
		/// ResizeRdpSession refuses to resize while it is true.
		/// </summary>
		public bool Reconnecting { get; set; }

		/// <summary>
		/// Each ActiveX wrapper class declares its own events, so the same wiring is repeated for
		/// the version 9, 8 and 7 classes. The first group of handlers only logs. The second tracks
		/// Reconnecting and routes events to the Handle methods below.
		/// </summary>
		void SetEventHandlers(AxMsRdpClient9NotSafeForScripting client)
		{
			client.OnAutoReconnected += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnAutoReconnected");
			};

			client.OnAutoReconnecting += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnAutoReconnecting {e.attemptCount} {(DisconnectReason)e.disconnectReason}");
				// Both OnAutoReconnecting handlers return the same value; a multicast delegate
				// yields the last handler's result, which is autoReconnectContinueAutomatic either
				// way.
				return AutoReconnectContinueState.autoReconnectContinueAutomatic;
			};

			client.OnAutoReconnecting2 += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnAutoReconnecting2 {e.attemptCount} {(DisconnectReason)e.disconnectReason} {e.networkAvailable}");
			};

			client.OnChannelReceivedData += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnChannelReceivedData");
			};

			client.OnConfirmClose += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConfirmClose");
				// Returning true lets the control close without further confirmation.
				return true;
			};

			client.OnConnected += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConnected");
			};

			client.OnConnecting += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConnecting");
			};

			client.OnConnectionBarPullDown += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConnectionBarPullDown");
			};

			client.OnDevicesButtonPressed += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnDevicesButtonPressed");
			};

			client.OnDisconnected += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnDisconnected {e.discReason}");
			};

			client.OnEnterFullScreenMode += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnEnterFullScreenMode");
			};

			client.OnFatalError += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnFatalError {e.errorCode}");
			};

			client.OnFocusReleased += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnFocusReleased {e.iDirection}");
			};

			client.OnIdleTimeoutNotification += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnIdleTimeoutNotification");
			};

			client.OnLeaveFullScreenMode += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnLeaveFullScreenMode");
			};

			client.OnLoginComplete += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnLoginComplete");
			};

			client.OnLogonError += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnLogonError {e.lError}");
			};

			client.OnMouseInputModeChanged += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnMouseInputModeChanged {e.fMouseModeRelative}");
			};

			client.OnNetworkStatusChanged += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnNetworkStatusChanged bandwidth={e.bandwidth} quality={e.qualityLevel} latency={e.rtt}");
			};

			client.OnRemoteDesktopSizeChange += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteDesktopSizeChange {e.width} {e.height}");
			};

			client.OnRemoteProgramDisplayed += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteProgramDisplayed {e.vbDisplayed} {e.uDisplayInformation}");
			};

			client.OnRemoteProgramResult += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteProgramResult {e.bstrRemoteProgram} {e.lError} {e.vbIsExecutable}");
			};

			client.OnRemoteWindowDisplayed += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteWindowDisplayed {e.hwnd} {e.vbDisplayed} {e.windowAttribute}");
			};

			client.OnRequestContainerMinimize += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnRequestContainerMinimize");
			};

			client.OnRequestGoFullScreen += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnRequestGoFullScreen");
			};

			client.OnRequestLeaveFullScreen += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnRequestLeaveFullScreen");
			};

			client.OnServiceMessageReceived += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnServiceMessageReceived {e.serviceMessage}");
			};

			client.OnUserNameAcquired += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnUserNameAcquired {e.bstrUserName}");
			};

			client.OnWarning += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnWarning {e.warningCode}");
			};

			client.OnAutoReconnected += (s, e) => 
			{
				Reconnecting = false;				
			};

			client.OnAutoReconnecting += (s, e) => 
			{
				Reconnecting = true;
				return AutoReconnectContinueState.autoReconnectContinueAutomatic;
			};

			client.OnAutoReconnecting2 += (s, e) => 
			{
				Reconnecting = true;				
			};

			// These route control events to the controller's handlers, which update state and
			// raise this class's public events.
			client.OnLoginComplete += HandleOnLoginComplete;
			client.OnLogonError += HandleOnLogonError;			
			client.OnFatalError += HandleOnFatalError;
			client.OnRemoteDesktopSizeChange += HandleOnRemoteDesktopSizeChange;
			client.OnRequestLeaveFullScreen += HandleOnRequestLeaveFullScreen;
			client.OnRequestContainerMinimize += HandleOnRequestContainerMinimizeMode;
			client.OnConnectionBarPullDown += HandleOnRequestConnectionBarPullDown;
			client.OnConnected += HandleOnConnected;
			client.OnAutoReconnected += HandleOnAutoReconnected;
			client.OnWarning += HandleOnWarning;
			client.OnDisconnected += HandleDisconnect;
			client.OnChannelReceivedData += HandleOnChannelReceivedData;
			client.OnRemoteProgramDisplayed += HandleOnRemoteProgramDisplayed;
			client.OnRemoteProgramResult += HandleOnRemoteProgramResult;
			client.OnAuthenticationWarningDismissed += HandleOnAuthenticationWarningDismissed;
			client.OnAuthenticationWarningDisplayed += HandleOnAuthenticationWarningDisplayed;
		}

		/// <summary>
		/// Same wiring as the version 9 overload, for the version 8 wrapper class.
		/// </summary>
		void SetEventHandlers(AxMsRdpClient8NotSafeForScripting client)
		{
			client.OnAutoReconnected += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnAutoReconnected");
			};

			client.OnAutoReconnecting += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnAutoReconnecting {e.attemptCount} {(DisconnectReason)e.disconnectReason}");
				return AutoReconnectContinueState.autoReconnectContinueAutomatic;
			};

			client.OnAutoReconnecting2 += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnAutoReconnecting2 {e.attemptCount} {(DisconnectReason)e.disconnectReason} {e.networkAvailable}");
			};

			client.OnChannelReceivedData += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnChannelReceivedData");
			};

			client.OnConfirmClose += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConfirmClose");
				return true;
			};

			client.OnConnected += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConnected");
			};

			client.OnConnecting += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConnecting");
			};

			client.OnConnectionBarPullDown += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConnectionBarPullDown");
			};

			client.OnDevicesButtonPressed += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnDevicesButtonPressed");
			};

			client.OnDisconnected += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnDisconnected {e.discReason}");
			};

			client.OnEnterFullScreenMode += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnEnterFullScreenMode");
			};

			client.OnFatalError += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnFatalError {e.errorCode}");
			};

			client.OnFocusReleased += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnFocusReleased {e.iDirection}");
			};

			client.OnIdleTimeoutNotification += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnIdleTimeoutNotification");
			};

			client.OnLeaveFullScreenMode += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnLeaveFullScreenMode");
			};

			client.OnLoginComplete += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnLoginComplete");
			};

			client.OnLogonError += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnLogonError {e.lError}");
			};

			client.OnMouseInputModeChanged += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnMouseInputModeChanged {e.fMouseModeRelative}");
			};

			client.OnNetworkStatusChanged += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnNetworkStatusChanged {e.bandwidth} {e.rtt} {e.qualityLevel}");
			};

			client.OnRemoteDesktopSizeChange += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteDesktopSizeChange {e.width} {e.height}");
			};

			client.OnRemoteProgramDisplayed += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteProgramDisplayed {e.vbDisplayed} {e.uDisplayInformation}");
			};

			client.OnRemoteProgramResult += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteProgramResult {e.bstrRemoteProgram} {e.lError} {e.vbIsExecutable}");
			};

			client.OnRemoteWindowDisplayed += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteWindowDisplayed {e.hwnd} {e.vbDisplayed} {e.windowAttribute}");
			};

			client.OnRequestContainerMinimize += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnRequestContainerMinimize");
			};

			client.OnRequestGoFullScreen += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnRequestGoFullScreen");
			};

			client.OnRequestLeaveFullScreen += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnRequestLeaveFullScreen");
			};

			client.OnServiceMessageReceived += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnServiceMessageReceived {e.serviceMessage}");
			};

			client.OnUserNameAcquired += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnUserNameAcquired {e.bstrUserName}");
			};

			client.OnWarning += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnWarning {e.warningCode}");
			};

			client.OnAutoReconnected += (s, e) =>
			{
				Reconnecting = false;				
			};

			client.OnAutoReconnecting += (s, e) =>
			{
				Reconnecting = true;
				return AutoReconnectContinueState.autoReconnectContinueAutomatic;
			};

			client.OnAutoReconnecting2 += (s, e) =>
			{
				Reconnecting = true;
			};

			client.OnLoginComplete += HandleOnLoginComplete;
			client.OnLogonError += HandleOnLogonError;
			client.OnFatalError += HandleOnFatalError;
			client.OnRemoteDesktopSizeChange += HandleOnRemoteDesktopSizeChange;
			client.OnRequestLeaveFullScreen += HandleOnRequestLeaveFullScreen;
			client.OnRequestContainerMinimize += HandleOnRequestContainerMinimizeMode;
			client.OnConnectionBarPullDown += HandleOnRequestConnectionBarPullDown;
			client.OnConnected += HandleOnConnected;
			client.OnAutoReconnected += HandleOnAutoReconnected;
			client.OnWarning += HandleOnWarning;
			client.OnDisconnected += HandleDisconnect;
			client.OnChannelReceivedData += HandleOnChannelReceivedData;
			client.OnRemoteProgramDisplayed += HandleOnRemoteProgramDisplayed;
			client.OnRemoteProgramResult += HandleOnRemoteProgramResult;
			client.OnAuthenticationWarningDismissed += HandleOnAuthenticationWarningDismissed;
			client.OnAuthenticationWarningDisplayed += HandleOnAuthenticationWarningDisplayed;
		}

		/// <summary>
		/// Same wiring again, for the version 7 wrapper class.
		/// </summary>
		void SetEventHandlers(AxMsRdpClient7NotSafeForScripting client)
		{
			client.OnAutoReconnected += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnAutoReconnected");
			};

			client.OnAutoReconnecting += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnAutoReconnecting {e.attemptCount} {(DisconnectReason)e.disconnectReason}");
				return AutoReconnectContinueState.autoReconnectContinueAutomatic;
			};

			client.OnAutoReconnecting2 += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnAutoReconnecting2 {e.attemptCount} {(DisconnectReason)e.disconnectReason} {e.networkAvailable}");
			};

			client.OnChannelReceivedData += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnChannelReceivedData");
			};

			client.OnConfirmClose += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConfirmClose");
				return true;
			};

			client.OnConnected += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConnected");
			};

			client.OnConnecting += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConnecting");
			};

			client.OnConnectionBarPullDown += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnConnectionBarPullDown");
			};

			client.OnDevicesButtonPressed += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnDevicesButtonPressed");
			};

			client.OnDisconnected += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnDisconnected {e.discReason}");
			};

			client.OnEnterFullScreenMode += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnEnterFullScreenMode");
			};

			client.OnFatalError += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnFatalError {e.errorCode}");
			};

			client.OnFocusReleased += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnFocusReleased {e.iDirection}");
			};

			client.OnIdleTimeoutNotification += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnIdleTimeoutNotification");
			};

			client.OnLeaveFullScreenMode += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnLeaveFullScreenMode");
			};

			client.OnLoginComplete += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnLoginComplete");
			};

			client.OnLogonError += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnLogonError {e.lError}");
			};

			client.OnMouseInputModeChanged += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnMouseInputModeChanged {e.fMouseModeRelative}");
			};

			client.OnNetworkStatusChanged += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnNetworkStatusChanged {e.bandwidth} {e.rtt} {e.qualityLevel}");
			};

			client.OnRemoteDesktopSizeChange += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteDesktopSizeChange {e.width} {e.height}");
			};

			client.OnRemoteProgramDisplayed += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteProgramDisplayed {e.vbDisplayed} {e.uDisplayInformation}");
			};

			client.OnRemoteProgramResult += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteProgramResult {e.bstrRemoteProgram} {e.lError} {e.vbIsExecutable}");
			};

			client.OnRemoteWindowDisplayed += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnRemoteWindowDisplayed {e.hwnd} {e.vbDisplayed} {e.windowAttribute}");
			};

			client.OnRequestContainerMinimize += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnRequestContainerMinimize");
			};

			client.OnRequestGoFullScreen += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnRequestGoFullScreen");
			};

			client.OnRequestLeaveFullScreen += (s, e) =>
			{
				Debugging.VerboseDebugMessage("OnRequestLeaveFullScreen");
			};

			client.OnServiceMessageReceived += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnServiceMessageReceived {e.serviceMessage}");
			};

			client.OnUserNameAcquired += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnUserNameAcquired {e.bstrUserName}");
			};

			client.OnWarning += (s, e) =>
			{
				Debugging.VerboseDebugMessage($"OnWarning {e.warningCode}");
			};

			client.OnAutoReconnected += (s, e) =>
			{
				Reconnecting = false;				
			};

			client.OnAutoReconnecting += (s, e) =>
			{
				Reconnecting = true;
				return AutoReconnectContinueState.autoReconnectContinueAutomatic;
			};

			client.OnAutoReconnecting2 += (s, e) =>
			{
				Reconnecting = true;				
			};

			client.OnLoginComplete += HandleOnLoginComplete;
			client.OnLogonError += HandleOnLogonError;
			client.OnFatalError += HandleOnFatalError;
			client.OnRemoteDesktopSizeChange += HandleOnRemoteDesktopSizeChange;
			client.OnRequestLeaveFullScreen += HandleOnRequestLeaveFullScreen;
			client.OnRequestContainerMinimize += HandleOnRequestContainerMinimizeMode;
			client.OnConnectionBarPullDown += HandleOnRequestConnectionBarPullDown;
			client.OnConnected += HandleOnConnected;
			client.OnAutoReconnected += HandleOnAutoReconnected;
			client.OnWarning += HandleOnWarning;
			client.OnDisconnected += HandleDisconnect;
			client.OnChannelReceivedData += HandleOnChannelReceivedData;
			client.OnRemoteProgramDisplayed += HandleOnRemoteProgramDisplayed;
			client.OnRemoteProgramResult += HandleOnRemoteProgramResult;
			client.OnAuthenticationWarningDismissed += HandleOnAuthenticationWarningDismissed;
			client.OnAuthenticationWarningDisplayed += HandleOnAuthenticationWarningDisplayed;
		}

		/// <summary>
		/// Only ensures the WPF window owning win has a native handle.
		/// </summary>
		internal void SetParentWin(MainWindow win)
		{
			var helper = new WindowInteropHelper(Window.GetWindow(win));
			helper.EnsureHandle();
		}

		/// <summary>
		/// Acts only for gateway sessions. It closes and disconnects the version 9 control,
		/// replaces it with a new instance when version 9 is supported, reinitializes and
		/// reconnects through the gateway.
		/// </summary>
		void OnAutoReconnecting2()
		{
			Debugging.VerboseDebugMessage("OnAutoReconnecting2");

			if (UseESG)
			{
				m_MsClient9.RequestClose();
				m_MsClient9.Disconnect();

				// the ActiveX client is recreated from scratch before reconnecting through the gateway
				if (m_ClientSide.SupportsClient9)
				{
					m_MsClient9 = null;
					m_MsClient9 = new AxMsRdpClient9NotSafeForScripting();
					RdpAxControl = m_MsClient9;
				}
				// Init sees a new control reference here and attaches handlers. ReconnectESG then
				// calls Init again on the same control, and that second call returns before
				// reattaching them.
				Init(null);
				ReconnectESG();
			}
		}

		/// <summary>
		/// Null until the server answers the handshake on RemoteAgentChannel. While it is null,
		/// UpdateDisplaySettingsCanBeUsed and ReconnectCanBeUsed assume the server supports both.
		/// </summary>
		SupportedApis m_ServerSide;
		SupportedApis m_ClientSide = new SupportedApis(OsVersion);

		internal AxMsRdpClient9NotSafeForScripting m_MsClient9;
		internal AxMsRdpClient8NotSafeForScripting m_MsClient8;
		internal AxMsRdpClient7NotSafeForScripting m_MsClient7;
		/// <summary>
		/// Underlying OCX object of the current control; all Client views cast it.
		/// </summary>
		object m_Ocx;
		/// <summary>
		/// Control instance whose events are already wired; compared by reference in Init.
		/// </summary>
		object m_ControlWithHandlers;
		/// <summary>
		/// True only while the single gateway retry in SetupDataConnection runs, so a second
		/// failure is rethrown rather than retried again.
		/// </summary>
		bool m_RetryingESG;

        /// <summary>
        /// Cleared when UpdateSessionDisplaySettings throws; nothing here sets it back, so later
        /// resizes skip that call.
        /// </summary>
        bool m_CurrentSessionSupportsUpdateDisplaySettings = true;
		/// <summary>
		/// Requires client support. Once the server has reported, it also requires server support.
		/// It also requires that the call has not failed in this session.
		/// </summary>
		bool UpdateDisplaySettingsCanBeUsed
		{
			get
			{
				return 
					(m_ClientSide.ClientSupportsUpdateSessionDisplaySettings &&
						((m_ServerSide != null && m_ServerSide.ServerSupportsUpdateSessionDisplaySettings && m_CurrentSessionSupportsUpdateDisplaySettings) ||
						(m_ServerSide == null && m_CurrentSessionSupportsUpdateDisplaySettings)));
			}
		}
        /// <summary>
        /// Cleared when Reconnect throws; like the flag above, it is never restored here.
        /// </summary>
        bool m_CurrentSessionSupportsReconnect = true;
		/// <summary>
		/// Requires client support and no earlier failure, plus server support once the server has
		/// reported its version.
		/// </summary>
		bool ReconnectCanBeUsed
		{
			get
			{
				return ((m_ClientSide.ClientSupportsReconnect && m_CurrentSessionSupportsReconnect) &&
					((m_ServerSide != null && m_ServerSide.ServerSupportsReconnect) ||
					(m_ServerSide == null)));
			}
		}

		internal Rect VirtualScreenPixels
		{
			get;
			set;
		}

		/// <summary>
		/// Order of precedence: the explicit override, then UseAll in remote application mode, then
		/// the settings value, with SpanAll mapped to UseAll. For example, settings SpanAll with no
		/// override give UseAll.
		/// </summary>
		internal MonitorForRemoteSession UseMultiMon
		{
			get
			{
				if (m_OverrideUseMultiMon != null)
					return m_OverrideUseMultiMon.Value;

				if (RemoteApplicationMode)
				{
					return MonitorForRemoteSession.UseAll;
				}

				if (m_BlazeSettings.UseMultiMon != MonitorForRemoteSession.SpanAll)
					return m_BlazeSettings.UseMultiMon;

				return MonitorForRemoteSession.UseAll;
			}
			set
			{
				m_OverrideUseMultiMon = value;
			}
		}

		
		MsRdpScreenModeId? m_OverrideScreenMode;

		/// <summary>
		/// Tracks the mode the host window believes it is in; GoFullScreen and GoNonFullScreen
		/// change it only from the opposite state.
		/// </summary>
		public MsRdpScreenModeId CurrentScreenMode { get; set; } = MsRdpScreenModeId.Normal;

		/// <summary>
		/// Direct sessions set the server and port, then connect. Gateway sessions build an
		/// ESGDataTransfer and open its local socket. They point the control at the loopback
		/// address on that socket's port, connect, and then run the socket listener on the thread
		/// pool.
		/// </summary>
		internal async void SetupDataConnection()
		{
			if (!UseESG)
			{
				ConnectionSettings();
				Connect();
			}
			else
			{
				var esgContext = new ESGDataTransfer();
				esgContext.esgConnectionInfo = ESGFullAddress;

				int port;
				// Port 0 from parsing means none was given, so the gateway defaults to 443 and the
				// RDP server to 3389.
				NetworkUtilities2.ParseHostAndPort(ESGFullAddress, 0, out esgContext.esgAddress, out port);
				if (port == 0)
					port = 443;

				esgContext.esgPort = port.ToString();

				String rdpServer;
				int rdpPort;
				NetworkUtilities2.ParseHostAndPort(FullAddress, 0, out rdpServer, out rdpPort);
				if (rdpPort == 0)
					rdpPort = 3389;
				esgContext.rdpServerIP = rdpServer;
				esgContext.rdpServerPort = rdpPort.ToString();
				// Gateway credentials come from the gateway fields or from the logon fields. In
				// any other mode, the user name and connect token are sent instead of a password.
				if (m_BlazeSettings.GatewayMode == UiGatewayMode.UseGatewayCredentials)
				{
					esgContext.Username = StringUtilities.EmptyAsNull(m_BlazeSettings.GatewayUser);
					esgContext.Password = StringUtilities.EmptyAsNull(m_BlazeSettings.GatewayPassword);
				}
				else if (m_BlazeSettings.GatewayMode == UiGatewayMode.UseLogonSettings)
				{
					esgContext.Username = StringUtilities.EmptyAsNull(m_BlazeSettings.Username);
					esgContext.Password = StringUtilities.EmptyAsNull(m_BlazeSettings.BlazePassword);
				}
				else
				{
					esgContext.Username = Username;
					esgContext.ConnectToken = ConnectToken;
				}

				try
				{
					// The local socket must be open before ConnectionSettingsESG, since the
					// control is pointed at esgContext.localPort.
					esgContext.ConnectLocalsocket();// ESG connection
					ConnectionSettingsESG(esgContext.localPort);
					Connect();
				}
				catch (Exception ee)
				{
					Debugging.DebugMessage(String.Format("ESG connection has been terminated top level {0}", ee));
					// ReconnectESG sets the control up again and runs this method once more; a
					// failure on that second try is raised.
					if (m_RetryingESG)
						throw;
					m_RetryingESG = true;
					ReconnectESG();
					m_RetryingESG = false;
				}

				Task.Run(esgContext.ListenLocalSocket);
			}
		}

		/// <summary>
		/// CallerMemberName lets OnPropertyChanged report the calling property's name without
		/// passing it.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		void OnPropertyChanged([CallerMemberName] string name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// Returns true when the session already has the requested size or was resized. It tries
		/// UpdateSessionDisplaySettings first, then, for direct sessions only, Reconnect with the
		/// new size. Each method that throws is disabled for the rest of the session, and the next
		/// one is tried.
		/// </summary>
		public bool ResizeRdpSession(int width, int height)
		{
			using (Traced.Block($"UpdateSessionDisplaySettings (request) New={width}/{height} Current={Client7.DesktopWidth}/{Client7.DesktopHeight} {UpdateDisplaySettingsCanBeUsed} {ReconnectCanBeUsed} {m_CurrentSessionSupportsUpdateDisplaySettings} {m_CurrentSessionSupportsReconnect}"))
			{
				// Nothing can be resized before login or during an automatic reconnect.
				if (!m_LoggedIn || this.Reconnecting)
				{
					return false;
				}
				// When the remote size already matches, only the host control is resized.
				if (Client7.DesktopWidth == width && Client7.DesktopHeight == height)
				{
					RdpAxControl.Width = width;
					RdpAxControl.Height = height;
					return true;
				}
				if (UpdateDisplaySettingsCanBeUsed)
				{
					using (Traced.Block($"********* UpdateSessionDisplaySettings (change session) {width} {height}"))
					{
						try
						{
							// Width and height are passed as both the desktop and the physical
							// size. The host control is resized only after the call succeeds.
							Client9.UpdateSessionDisplaySettings((uint)width, (uint)height, (uint)width, (uint)height, 0, 1, 1);
							RdpAxControl.Width = width;
							RdpAxControl.Height = height;
							return true;
						}
						catch (Exception ee)
						{
							Traced.Message($"**** UpdateSessionDisplaySettings error {ee.Message}");
							m_CurrentSessionSupportsUpdateDisplaySettings = false;
						}
					}
				} 
				Debugging.DebugMessage("eee");
				// Gateway sessions never fall back to Reconnect, so a failed live update ends here
				// with false.
				if (UseESG)
				{
					return false;
				}
				if (ReconnectCanBeUsed)
				{
					using (Traced.Block($"********* UpdateSessionDisplaySettings (change session -reconnect) {width} {height}"))
					{
						try
						{
							Client8.Reconnect((uint)width, (uint)height);
							RdpAxControl.Width = width;
							RdpAxControl.Height = height;
							return true;
						}
						catch (Exception ee)
						{
							m_CurrentSessionSupportsReconnect = false;
							Traced.Message($"UpdateSessionDisplaySettings error {ee.Message}");
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Splits FullAddress into host and port. A non-default port is set only when one was
		/// given; 0 and 3389 leave the control's port setting alone.
		/// </summary>
		public void ConnectionSettings()
		{
			String server;
			int port;


			NetworkUtilities2.ParseHostAndPort(FullAddress, 0, out server, out port);


			Client7.Server = server;



			if (port != 3389 && port != 0)
			{
				Client7.AdvancedSettings2.RDPPort = port;
			}
		}

		/// <summary>
		/// Reinitializes the control and runs SetupDataConnection again; called for the gateway
		/// retry and after the control is recreated.
		/// </summary>
		public void ReconnectESG()
		{
			//removing client componnet and reseting it
			Debugging.VerboseDebugMessage("alex implement");
			Init(null);
			SetupDataConnection();
		}

		/// <summary>
		/// The gateway path connects the control to the loopback address; port is the local
		/// socket's port as a string.
		/// </summary>
		public void ConnectionSettingsESG(String port)
		{
			Client7.Server = IPAddress.Loopback.ToString();
			Client7.AdvancedSettings2.RDPPort = System.Convert.ToInt32(port);
		}

		public void Connect()
		{
			using (Traced.Block("Connect"))
			{
				Debugging.VerboseDebugMessage("*** Start RDP Connect");
				Client7.Connect();
			}
		}

		public void Disconnect()
		{
			using (Traced.Block("Disconnect"))
			{
				Client7.Disconnect();
			}
		}

		/// <summary>
		/// Raised from HandleDisconnect; the constructor subscribes to it to stop the pipe host.
		/// </summary>
		internal event AxMSTSCLib.IMsTscAxEvents_OnDisconnectedEventHandler OnDisconnect;


		/// <summary>
		/// Logs the reason as a DisconnectReason value, then forwards the control's event arguments
		/// unchanged.
		/// </summary>
		void HandleDisconnect(object s, AxMSTSCLib.IMsTscAxEvents_OnDisconnectedEvent e)
		{
			DisconnectReason discReason = (DisconnectReason)e.discReason;

			Traced.Message($"Event OnDisconnected {discReason}");


			OnDisconnect?.Invoke(this, e);
		}

		internal MSTSCLib.ExtendedDisconnectReasonCode ExtendedDisconnectReason()
		{
			return Client7.ExtendedDisconnectReason;
		}

		/// <summary>
		/// Lets the control produce the text for a reason and extended reason pair, such as one
		/// obtained from ExtendedDisconnectReason.
		/// </summary>
		internal string GetDisconnectReason(DisconnectReason reason, ExtendedDisconnectReasonCode ext)
		{
			return Client7.GetErrorDescription((uint)reason, (uint)ext);
		}

		public event EventHandler OnSeamlessLaunchRequest;

		/// <summary>
		/// Forwards a seamless launch request to subscribers with this controller as sender.
		/// </summary>
		internal void HandleSeamlessLaunchRequested(object s, EventArgs e)
		{
			Traced.Message("Event OnSeamlessLaunchRequest");

			OnSeamlessLaunchRequest?.Invoke(this, e);
		}

		#region logon events

		void HandleOnLogonError(object sender, AxMSTSCLib.IMsTscAxEvents_OnLogonErrorEvent e)
		{
			using (Traced.Block("HandleOnLogonError"))
			{
				var err = (LogonErrorId)e.lError;

				Traced.Message($"HandleOnLogonError {err}");


                // CONTINUE_LOGON is reported while logon continues and is not an error, so it is
                // not forwarded.
                if (err != LogonErrorId.ARBITRATION_CODE_CONTINUE_LOGON)
                {
                    OnLoggedInError?.Invoke(sender, e);
                }

			}
		}

		void HandleOnLoginComplete(object sender, System.EventArgs e)
		{
			using (Traced.Block("HandleOnLoginComplete"))
			{
				// m_LoggedIn must be set before OnLoggedIn fires, since ResizeRdpSession checks it
				// and subscribers may resize at once. It is never cleared here.
				m_LoggedIn = true;
                OnLoggedIn?.Invoke(sender, e);
			}
		}

		bool m_LoggedIn;

		public event EventHandler OnLoggedIn;

		public event AxMSTSCLib.IMsTscAxEvents_OnLogonErrorEventHandler OnLoggedInError;

		#endregion

		#region window events

		public event EventHandler OnRequestLeaveFullScreenMode;

		/// <summary>
		/// Acts only from Normal mode, so a repeated call does not set FullScreen again.
		/// </summary>
		public void GoFullScreen()
		{
			var client = Client7;
			var client5 = client as IMsRdpClientNonScriptable5;

			using (Traced.Block($"GoFullScreen: was {client.FullScreen} {client5.UseMultimon}"))
			{
				if (CurrentScreenMode == MsRdpScreenModeId.Normal)
				{
					CurrentScreenMode = MsRdpScreenModeId.FullScreen;
					client.FullScreen = true;
				}
			}
		}

		/// <summary>
		/// force sets Normal and turns full screen off even when CurrentScreenMode is not
		/// FullScreen.
		/// </summary>
		public void GoNonFullScreen(bool force = false)
		{
			var client = Client7;
			var client5 = client as IMsRdpClientNonScriptable5;

			using (Traced.Block($"GoFullScreen: was {client.FullScreen} {client5.UseMultimon}"))
			{
				if (force || CurrentScreenMode == MsRdpScreenModeId.FullScreen)
				{
					CurrentScreenMode = MsRdpScreenModeId.Normal;
					client.FullScreen = false;
				}
			}
		}

		public event System.EventHandler OnRequestMinimize;
		
        /// <summary>
        /// Forwarded only while the controller tracks full-screen mode, so a request in windowed
        /// mode is ignored.
        /// </summary>
        public void HandleOnRequestLeaveFullScreen(object sender, EventArgs e)
		{
			using (Traced.Block("HandleOnRequestLeaveFullScreen"))
			{

				if (CurrentScreenMode == MsRdpScreenModeId.FullScreen)
				{
					OnRequestLeaveFullScreenMode?.Invoke(this, e);
				}
			}
		}

		public event EventHandler OnConnectionBarPullDown;

		/// <summary>
		/// The connection-bar pull-down is likewise forwarded only in full-screen mode.
		/// </summary>
		public void HandleOnRequestConnectionBarPullDown(object sender, EventArgs e)
		{
			using (Traced.Block("HandleOnRequestConnectionBarPullDown"))
			{
                if (CurrentScreenMode == MsRdpScreenModeId.FullScreen)
                {
                    OnConnectionBarPullDown?.Invoke(this, e);
                }
			}
		}

		/// <summary>
		/// With ContainerHandledFullScreen set, the host window performs the minimize when this
		/// event reaches it.
		/// </summary>
		void HandleOnRequestContainerMinimizeMode(object sender, EventArgs e)
		{
			using (Traced.Block("HandleOnRequestContainerMinimizeMode"))
			{
				OnRequestMinimize?.Invoke(this, e);
			}
		}

		#endregion

		#region other events

		/// <summary>
		/// Returns false only below Windows 7 (6.1). The service-pack check only feeds the log
		/// message.
		/// </summary>
		internal bool BlazeFileSupported()
		{
			var servicePackVersion = Lorsalia.Utilities.Generic.SystemInformation.ServicePackVersion();

			var isWin7Pre1 = OsVersion < Windows7 || servicePackVersion < new Version("1.0");
			Debugging.DebugMessage($"Client OS={OsVersion}; ServicePack={servicePackVersion}.  Pre Win7 Sp1={isWin7Pre1}. Is Windows7={OsVersion == Windows7}");


			if (OsVersion < Windows7)
				return false;

			return true;
		}

		public event EventHandler OnConnected;
		public event AxMSTSCLib.IMsTscAxEvents_OnRemoteProgramDisplayedEventHandler OnRemoteProgramDisplayed;
		public event AxMSTSCLib.IMsTscAxEvents_OnRemoteProgramResultEventHandler OnRemoteProgramResult;

		void HandleOnRemoteProgramResult(object sender, AxMSTSCLib.IMsTscAxEvents_OnRemoteProgramResultEvent e)
		{
			using (Traced.Block("HandleOnRemoteProgramResult"))
			{
				OnRemoteProgramResult?.Invoke(sender, e);
			}
		}

		void HandleOnRemoteProgramDisplayed(object sender, AxMSTSCLib.IMsTscAxEvents_OnRemoteProgramDisplayedEvent e)
		{
			using (Traced.Block("HandleOnRemoteProgramDisplayed"))
			{
				OnRemoteProgramDisplayed?.Invoke(sender, e);
			}
		}

		void HandleOnWarning(object sender, AxMSTSCLib.IMsTscAxEvents_OnWarningEvent e)
		{
			using (Traced.Block("HandleOnWarning"))
			{

			}
		}

		/// <summary>
		/// Remote application mode starts TsController on each connect and automatic reconnect. Its
		/// channels were created in Init.
		/// </summary>
		void HandleOnConnected(object sender, System.EventArgs e)
		{
			using (Traced.Block("HandleOnConnected"))
			{
			
				OnConnected?.Invoke(this,null);
				if (RemoteApplicationMode)
				{
					TsController.Start();
				}
			}
		}

		public event EventHandler OnAutoReconnected;

		/// <summary>
		/// Subscribers receive a null EventArgs here as well as from HandleOnConnected.
		/// </summary>
		void HandleOnAutoReconnected(object sender, System.EventArgs e)
		{
			using (Traced.Block("HandleOnAutoReconnected"))
			{
				OnAutoReconnected?.Invoke(this, null);

				if (RemoteApplicationMode)
				{
					TsController.Start();
				}

			}
		}

		/// <summary>
		/// Only logs the old and new remote desktop size; it does not resize anything.
		/// </summary>
		void HandleOnRemoteDesktopSizeChange(object sender, AxMSTSCLib.IMsTscAxEvents_OnRemoteDesktopSizeChangeEvent e)
		{
			using (Traced.Block("HandleOnRemoteDesktopSizeChange"))
			{
				Traced.Message($"DesktopSizeChange {Client7.DesktopWidth}  {Client7.DesktopHeight} => {e.width} {e.height}");
			}
		}

		void HandleOnFatalError(object sender, AxMSTSCLib.IMsTscAxEvents_OnFatalErrorEvent e)
		{
			using (Traced.Block("HandleOnFatalError"))
			{
			}
		}

		#endregion



		#region logon error types

		/// <summary>
		/// Values the control reports in OnLogonError's lError; HandleOnLogonError treats only
		/// CONTINUE_LOGON specially.
		/// </summary>
		enum LogonErrorId
		{
			ARBITRATION_CODE_BUMP_OPTIONS = -5,	// bump reasons overide resons to connect logged on sessions
			ARBITRATION_CODE_CONTINUE_LOGON = -2,	// continues the logon process
			ARBITRATION_CODE_CONTINUE_TERMINATE = -3,	// continue termination process
			ARBITRATION_CODE_NOPERM_DIALOG = -6,   //Has permission
			ARBITRATION_CODE_REFUSED_DIALOG = -7,  //Terminate because of policy
			ARBITRATION_CODE_RECONN_OPTIONS = -4,  //Try to reconnect elsewhere,

			ERROR_CODE_ACCESS_DENIED = -1,	// failure - still display settings - userName / pwd to be input by user 
			LOGON_FAILED_BAD_PASSWORD = 0,    // logon failed  - wrong password - userName / pwd to be input by user 
			LOGON_FAILED_OTHER = 2,    // logon failed  unknown reason ---- continue with logon
			LOGON_FAILED_UPDATE_PASSWORD = 1,    // logon failed – password expired – show Change password dialog box then connect
			LOGON_WARNING = 3,    // logon warning – ignore – warn for password aboot to expire? Just to notify logon succeeded

			STATUS_ACCOUNT_RESTRICTION = -1073741714,
			STATUS_LOGON_FAILURE = -1073741715,    //Bad username or password
			STATUS_PASSWORD_MUST_CHANGE = -1073741276,    //The user’s password must be changed
		}
		#endregion


		/// <summary>
		/// Routes channel data by channel name: the handshake channel first, then TsController,
		/// then SsoController. Unknown names are only logged.
		/// </summary>
		void HandleOnChannelReceivedData(object sender, AxMSTSCLib.IMsTscAxEvents_OnChannelReceivedDataEvent e)
		{
			using (Traced.Block($"HandleOnChannelReceivedData {e.chanName}"))
			{

				if (e.chanName == RemoteAgentChannel)
				{
					try
					{
						// The reply is sent before the request is parsed, so the server gets it
						// even when the request is malformed. A missing ClientBuild is sent as -1
						// and a missing TeamId as 0.
						var reply			= new XDocument(
														new XElement("IxleTo",
															new XElement("Version", "1.0"),
															new XElement("ClientBuild", ClientBuild ?? -1),
															new XElement("TeamId", TeamId ?? 0)
														)
													);
						Client7.SendOnVirtualChannel(RemoteAgentChannel, reply.ToString());

						// Takes the first OSVersion element in the request. A missing element or a
						// bad version string throws, and the catch below only logs it, so
						// m_ServerSide stays as it was.
						var requestDoc = XDocument.Parse(e.data);
						var osversion = requestDoc.Descendants("OSVersion").First();
						// From here on, UpdateDisplaySettingsCanBeUsed and ReconnectCanBeUsed use
						// the server's capabilities.
						m_ServerSide = new SupportedApis(new System.Version(osversion.Value));
					}
					catch (Exception ee)
					{
						Traced.Message($"Error in HandleOnChannelReceivedData {ee.Message} {e.data}");
					}
				}
				else if (TsController.IsValid(e.chanName))
				{
					// Channel data is passed on as received; TsController interprets it.
					TsController.Receive(e.data);
				}
				else if (SsoController.IsValid(e.chanName))
				{
					SsoController.Receive(e.data);
				}
				else
				{
					Traced.Message($"Error in HandleOnChannelReceivedData: unknown channel {e.chanName}");
				}
			}
		}

		public event EventHandler OnAuthenticationWarningDisplayed;
		public event EventHandler OnAuthenticationWarningDismissed;

		/// <summary>
		/// Records that the warning appeared, then forwards the event with the control as sender.
		/// </summary>
		void HandleOnAuthenticationWarningDisplayed(object sender, EventArgs e)
		{
			using (Traced.Block("HandleOnAuthenticationWarningDisplayed"))
			{
				HadAuthenticationWarningDisplayed = true;
				OnAuthenticationWarningDisplayed?.Invoke(sender, e);
			}
		}

		void HandleOnAuthenticationWarningDismissed(object sender, EventArgs e)
		{
			using (Traced.Block("HandleOnAuthenticationWarningDismissed"))
			{
				HadAuthenticationWarningDismissed = true;
				OnAuthenticationWarningDismissed?.Invoke(sender, e);
			}
		}

		/// <summary>
		/// Sends the launch request through TsController's virtual channel, so it works only after
		/// TsController has started.
		/// </summary>
		internal void StartNewSeamlessApplication(string program, string args, string workingDir , string connectionName)
		{
            TsController.SendExecute(program, args, workingDir, false, connectionName);
		}

		/// <summary>
		/// All four outputs stay 0 when the control does not implement IMsRdpClientNonScriptable5.
		/// </summary>
		internal void GetRemoteMonitorsBoundingBox(out int left, out int top, out int right, out int bottom)
		{
			left = top = right = bottom = 0;
			(Client7 as IMsRdpClientNonScriptable5)?.GetRemoteMonitorsBoundingBox(out left, out top, out right, out bottom);
		}

		/// <summary>
		/// Runs only in remote application mode with a pipe name. A failure to claim the pipe is
		/// logged and the host object is kept.
		/// </summary>
		void StartSessionSharingListener()
		{
			if (RemoteApplicationMode && !string.IsNullOrEmpty(m_PipeName))
			{
				// An automatic reconnect logs in again without a disconnect: the old host is
				// shut down before the new one takes the pipe.
				StopSessionSharingListener();
				m_serviceHost = new NamedPipeHost(m_PipeName, this);
				if (m_serviceHost.ConnectToPipe())
				{
					Debugging.VerboseDebugMessage("Server NamedPipe created");
				}
				else
				{
					Debugging.VerboseDebugMessage("Create Server failed");
				}
            }
		}

        /// <summary>
        /// Safe to call when no host was created; the null check makes it a no-op.
        /// </summary>
        void StopSessionSharingListener()
        {
            m_serviceHost?.Shutdown(false);
        }

        /// <summary>
        /// The finalizer path does nothing. An explicit Dispose stops the pipe host and disposes
        /// the ActiveX control, leaving RdpAxControl null.
        /// </summary>
        void Dispose(bool disposing)
        {
			// The control and the pipe host are managed objects of the UI thread, so the
			// finalizer leaves them alone.
			if (!disposing)
				return;
			StopSessionSharingListener();

			if (RdpAxControl != null)
            {
                RdpAxControl.Dispose();
                RdpAxControl = null;
            }				
        }

        /// <summary>
        /// Suppresses finalization because all cleanup has already run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RdpController()
        {
            Dispose(false);
        }
    }
}
