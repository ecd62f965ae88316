/*
 * Wraps the Windows Terminal Services API in wtsapi32 to inspect and control sessions on the local
 * machine or on a named remote server. A constructor picks one server handle: zero for the local
 * host, or a handle from WTSOpenServer that is checked by a trial enumeration. Every query,
 * logoff, disconnect, message and channel call then passes that shared handle. Session lists come
 * from WTSEnumerateSessions, walked entry by entry and filled in by typed query helpers that each
 * free their native buffer. StartNotifier runs a SessionChangeNotifier form on its own STA thread,
 * and its changes reach callers through OnNotify and the SessionChanged event; Dispose stops it
 * and closes the handle once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Lorsalia.Utilities.Generic
{
	[CppJsonQt]
	public class TerminalServerInfo : IDisposable
	{
		/// <summary>
		/// Handler signature: receives this instance, the kind of change and the id of the affected
		/// session.
		/// </summary>
		public delegate void SessionChangedDelegate(TerminalServerInfo server, SessionChangeEvents ev, int sessionId);
		/// <summary>
		/// Raised only through OnNotify; with no subscribers the notification is dropped.
		/// </summary>
		public event SessionChangedDelegate SessionChanged;

		/// <summary>
		/// Host name reported by GetSession when m_ServerName is null: the local DNS host name when
		/// the constructor was given a local-host name, and null after the parameterless
		/// constructor.
		/// </summary>
		private string m_ServerNameConfigured = null;

		/// <summary>
		/// Null means the local machine, whose server handle is zero; a remote name is kept exactly
		/// as passed in.
		/// </summary>
		private string m_ServerName = null;
		public string Server { get { return m_ServerName; } }

		#region PInvoke Signatures

		public const int WM_WTSSESSION_CHANGE = 0x02B1;
		/// <summary>
		/// Passed as the style to WTSSendMessage, so the message box shows only an OK button.
		/// </summary>
		public const int MB_OK = 0x00000000;
		/// <summary>
		/// Sizes of the fixed inline strings in WTSINFO; they must match the native layout, or
		/// every field after them is read at the wrong offset.
		/// </summary>
		public const int WINSTATIONNAME_LENGTH = 32;
		public const int DOMAIN_LENGTH = 17; //see http://msdn.microsoft.com/en-us/library/cc249998.aspx
		public const int USERNAME_LENGTH = 20;  //see http://msdn.microsoft.com/en-us/library/cc249998.aspx

		/// <summary>
		/// Members take implicit values 0, 1, 2 and so on, and the native API receives that number,
		/// so inserting or reordering members changes which information is queried.
		/// </summary>
		public enum WTS_INFO_CLASS : int
		{
			WTSInitialProgram,
			WTSApplicationName,
			WTSWorkingDirectory,
			WTSOEMId,
			WTSSessionId,
			WTSUserName,
			WTSWinStationName,
			WTSDomainName,
			WTSConnectState,
			WTSClientBuildNumber,
			WTSClientName,
			WTSClientDirectory,
			WTSClientProductId,
			WTSClientHardwareId,
			WTSClientAddress,
			WTSClientDisplay,
			WTSClientProtocolType,
			WTSIdleTime,
			WTSLogonTime,
			WTSIncomingBytes,
			WTSOutgoingBytes,
			WTSIncomingFrames,
			WTSOutgoingFrames,
			WTSClientInfo,
			WTSSessionInfo,
			WTSSessionInfoEx,
			WTSConfigInfo,
			WTSValidationInfo,
			WTSSessionAddressV4,
			WTSIsRemoteSession
		}
		/// <summary>
		/// One entry of the native array from WTSEnumerateSessions; the loops step through the
		/// array by Marshal.SizeOf of this struct, so its fields must match the native entry size.
		/// </summary>
		private struct WTS_SESSION_INFO
		{
			public int SessionID;
			[MarshalAs(UnmanagedType.LPStr)]
			public string pWinStationName;
			public WTS_CONNECTSTATE_CLASS State;
		}

		/// <summary>
		/// Managed copy of the buffer returned for WTSSessionInfo; CharSet.Unicode makes the
		/// ByValTStr fields read inline UTF-16 characters. The Int64 times are FILETIME counts and
		/// are turned into DateTime with FromFileTime.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct WTSINFO
		{
			public WTS_CONNECTSTATE_CLASS State;
			public uint SessionId;

			public uint IncomingBytes;
			public uint OutgoingBytes;
			public uint IncomingFrames;
			public uint OutgoingFrames;
			public uint IncomingCompressedBytes;
			public uint OutgoingCompressedBytes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=WINSTATIONNAME_LENGTH)]
			public string WinStationName;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = DOMAIN_LENGTH)]
			public string Domain;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = USERNAME_LENGTH + 1)]
			public string UserName;
			[MarshalAs(UnmanagedType.I8)]
			public Int64 ConnectTime;
			[MarshalAs(UnmanagedType.I8)]
			public Int64 DisconnectTime;
			[MarshalAs(UnmanagedType.I8)]
			public Int64 LastInputTime;
			[MarshalAs(UnmanagedType.I8)]
			public Int64 LogonTime;
			[MarshalAs(UnmanagedType.I8)]
			public Int64 CurrentTime;
		}

		/// <summary>
		/// The returned handle becomes m_serverHandle and is released by WTSCloseServer in Dispose.
		/// </summary>
		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern IntPtr WTSOpenServer(string pServerName);

		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern void WTSCloseServer(IntPtr hServer);

		/// <summary>
		/// Returns nonzero on success and fills ppSessionInfo with a native array of pCount
		/// entries, which must be released with WTSFreeMemory; callers pass 0 and 1 for the
		/// reserved and version arguments.
		/// </summary>
		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern Int32 WTSEnumerateSessions(
			IntPtr hServer,
			[MarshalAs(UnmanagedType.U4)] Int32 Reserved,
			[MarshalAs(UnmanagedType.U4)] Int32 Version,
			ref IntPtr ppSessionInfo,
			[MarshalAs(UnmanagedType.U4)] ref Int32 pCount);

		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern void WTSFreeMemory(IntPtr pMemory);

		/// <summary>
		/// The explicit W entry point returns UTF-16 strings, which is why
		/// WTSQuerySessionInformationString reads them with PtrToStringUni.
		/// </summary>
		[DllImport("Wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSQuerySessionInformationW(
			IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);

		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSLogoffSession(IntPtr hServer, int SessionId, bool bWait);
		
		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool bWait);

		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSSendMessage(
			IntPtr hServer,
			[MarshalAs(UnmanagedType.I4)] int SessionId,
			String pTitle,
			[MarshalAs(UnmanagedType.U4)] int TitleLength,
			String pMessage,
			[MarshalAs(UnmanagedType.U4)] int MessageLength,
			[MarshalAs(UnmanagedType.U4)] int Style,
			[MarshalAs(UnmanagedType.U4)] int Timeout,
			[MarshalAs(UnmanagedType.U4)] out int pResponse,
			bool bWait);

		/// <summary>
		/// Bound to the window handle of the notifier form through the internal wrapper further
		/// down, which passes 1 as the flags.
		/// </summary>
		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSRegisterSessionNotificationEx(
			IntPtr hServer, IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] int dwFlags);

		[DllImport("wtsapi32.dll", SetLastError = true)]
		private static extern bool WTSUnRegisterSessionNotificationEx(IntPtr hServer, IntPtr hWnd);

		#endregion

		/// <summary>
		/// Never assigned, so it stays zero and the parameterless constructor ends up targeting the
		/// local server.
		/// </summary>
		IntPtr m_CurrentServerHandle = IntPtr.Zero;

		/// <summary>
		/// Handle passed to every native call; zero addresses the local server. Dispose sets it to
		/// zero before closing it, so a later Dispose or the finalizer does not close it a second
		/// time.
		/// </summary>
		IntPtr m_serverHandle = IntPtr.Zero;
		public TerminalServerInfo()
		{
			m_serverHandle = m_CurrentServerHandle;
			m_ServerName = null;
			m_ServerNameConfigured = null;
		}

		/// <summary>
		/// A local-host name skips WTSOpenServer and behaves like the parameterless constructor,
		/// except that it records the DNS host name for Host. A remote name opens a handle and then
		/// runs a trial enumeration so that failures, such as missing administrator rights, surface
		/// here as an ApplicationException carrying the Win32 message.
		/// </summary>
		public TerminalServerInfo(String serverName)
		{
			if (NetworkUtilities2.IsLocalHost(serverName, true))
			{
				m_serverHandle = IntPtr.Zero;
				m_ServerName = null;
				m_ServerNameConfigured = NetworkUtilities2.DnsGetHostName();
				return;
			}

			m_serverHandle = WTSOpenServer(serverName);
			m_ServerName = serverName;

			IntPtr pSessionInfoPtr = IntPtr.Zero;
			int sessionCount = 0;

			// enumerate all RDP sessions of the specified terminal server
			Int32 retVal = WTSEnumerateSessions(m_serverHandle, 0, 1, ref pSessionInfoPtr, ref sessionCount);
			// Only success matters here; the enumerated entries are ignored and the buffer is
			// freed below.
			if (retVal == 0)
			{
				var error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
				throw new ApplicationException(String.Format(
					"Unable to Enumerate RDP Sessions.  Perhaps not local admin on {0}: {1}",
					serverName,
					error));
			}

			// Reached only when the trial enumeration succeeded.
			m_ServerNameConfigured = serverName;

			WTSFreeMemory(pSessionInfoPtr);
		}

		/// <summary>
		/// This helper and the typed ones after it share one pattern: query, copy the value out of
		/// the native buffer, free the buffer. On failure they throw a Win32Exception built from
		/// the last error, and no buffer is freed. The string read stops at the first null
		/// character.
		/// </summary>
		private string WTSQuerySessionInformationString(int sessionId, WTS_INFO_CLASS info)
		{
			uint bytes = 0;
			IntPtr pBuffer = IntPtr.Zero;

			if (!WTSQuerySessionInformationW(m_serverHandle, sessionId, info, out pBuffer, out bytes))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			var result = Marshal.PtrToStringUni(pBuffer);
			WTSFreeMemory(pBuffer);

			return result;
		}

		/// <summary>
		/// Reads only the first two bytes as a 16-bit value; for example, bytes 02 00 give 2.
		/// </summary>
		private ushort WTSQuerySessionInformationUshort(int sessionId, WTS_INFO_CLASS info)
		{
			uint bytes = 0;
			IntPtr pBuffer = IntPtr.Zero;

			if (!WTSQuerySessionInformationW(m_serverHandle, sessionId, info, out pBuffer, out bytes))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			ushort result = (ushort)(Marshal.ReadInt16(pBuffer));
			WTSFreeMemory(pBuffer);
			return result;
		}
		/// <summary>
		/// Reads four bytes from the buffer and widens them through Int64 to ulong.
		/// </summary>
		private ulong WTSQuerySessionInformationULong(int sessionId, WTS_INFO_CLASS info)
		{
			uint bytes = 0;
			IntPtr pBuffer = IntPtr.Zero;

			if (!WTSQuerySessionInformationW(m_serverHandle, sessionId, info, out pBuffer, out bytes))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			Int64 result = Marshal.ReadInt32(pBuffer);
			WTSFreeMemory(pBuffer);
			return (ulong)result;
		}

		/// <summary>
		/// Public counterpart returning the first four bytes as an int; GetSessionStatus and
		/// UpdateStatus use it for the connect state.
		/// </summary>
		public int WTSQuerySessionInformationInt(int sessionId, WTS_INFO_CLASS info)
		{
			uint bytes = 0;
			IntPtr pBuffer = IntPtr.Zero;

			if (!WTSQuerySessionInformationW(m_serverHandle, sessionId, info, out pBuffer, out bytes))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			int result = Marshal.ReadInt32(pBuffer, 0);
			WTSFreeMemory(pBuffer);
			return result;
		}

		/// <summary>
		/// PtrToStructure copies the whole struct before the buffer is freed, so the returned value
		/// does not point into native memory.
		/// </summary>
		private WTSINFO WTSQuerySessionInformationWtsInfo(int sessionId, WTS_INFO_CLASS info)
		{
			uint bytes = 0;
			IntPtr pBuffer = IntPtr.Zero;

			if (!WTSQuerySessionInformationW(m_serverHandle, sessionId, info, out pBuffer, out bytes))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			WTSINFO result = (WTSINFO)Marshal.PtrToStructure(pBuffer, typeof(WTSINFO));
			WTSFreeMemory(pBuffer);
			return result;
		}

		/// <summary>
		/// Counts sessions whose WTSINFO has a non-empty user name, skipping console-protocol
		/// sessions unless countConsoleSession is set. For example, a listener with no user, a
		/// console session with a user and an RDP session with a user give 1 when the flag is false
		/// and 2 when it is true. A failed enumeration returns 0 instead of throwing, and a session
		/// whose queries fail is silently left out of the count.
		/// </summary>
		public int GetSessionCount(bool countConsoleSession)
		{
			int sessionCount = 0;
			IntPtr pSessionInfoPtr = IntPtr.Zero;
			int result = 0;

			// enumerate all RDP sessions of the specified terminal server
			Int32 retVal = WTSEnumerateSessions(m_serverHandle, 0, 1, ref pSessionInfoPtr, ref sessionCount);
			if (retVal == 0)
			{
				return 0;
			}

			try
			{
				int SessionInfoDataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
				IntPtr pCurrSessionInfo = pSessionInfoPtr;

				// Entries are contiguous, so entry i lies at the base address plus i times the
				// entry size, and the pointer advances by that size after each entry.
				for (int i = 0; i < sessionCount; ++i)
				{
					WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure(pCurrSessionInfo, typeof(WTS_SESSION_INFO));
					int sid = si.SessionID;

					try
					{
						WTSINFO sInfo = WTSQuerySessionInformationWtsInfo(sid, WTS_INFO_CLASS.WTSSessionInfo);
						int protocolType = WTSQuerySessionInformationUshort(sid, WTS_INFO_CLASS.WTSClientProtocolType);

						if (countConsoleSession || protocolType != (int)WTS_PROTOCOL_TYPE.WTSConsole)
						{
							// Accepts a mismatched id only for a listener session that reports id
							// 0.
							DebuggingNoTranslate.AlwaysAssertNoStack(sid == sInfo.SessionId || (sInfo.SessionId == 0 && sInfo.State == WTS_CONNECTSTATE_CLASS.WTSListen));

							if (!string.IsNullOrEmpty(sInfo.UserName))
								++result;
						}
					}
					catch (Exception)
					{
					}
					

					// increment to next session info
					pCurrSessionInfo = new IntPtr(pCurrSessionInfo.ToInt64() + SessionInfoDataSize);
				}
			}
			finally
			{
				// Runs even when the assertion throws, so the enumeration buffer is always
				// released.
				WTSFreeMemory(pSessionInfoPtr);
			}

			return result;
		}

		/// <summary>
		/// Builds one session record, or returns null when any required query fails, for example
		/// because the session has ended; an ApplicationException is rethrown instead. Host falls
		/// back to the configured name, so local sessions still carry a host name.
		/// </summary>
		public RdpSessionInfo GetSession(int sessionId)
		{
			try
			{
				WTSINFO sInfo = WTSQuerySessionInformationWtsInfo(sessionId, WTS_INFO_CLASS.WTSSessionInfo);
				DebuggingNoTranslate.AlwaysAssertNoStack(sessionId == sInfo.SessionId || (sInfo.SessionId == 0 && sInfo.State == WTS_CONNECTSTATE_CLASS.WTSListen));

				RdpSessionInfo info = new RdpSessionInfo(sessionId);

				info.Host = Server ?? this.m_ServerNameConfigured;
				info.Status = sInfo.State;
				info.StationName = sInfo.WinStationName;
				// A zero connect time converts to the FILETIME epoch in local time rather than
				// failing.
				info.ConnectTime = DateTime.FromFileTime(sInfo.ConnectTime);
				info.ClientName = WTSQuerySessionInformationString(sessionId, WTS_INFO_CLASS.WTSClientName);
				info.ClientBuild = WTSQuerySessionInformationUshort(sessionId, WTS_INFO_CLASS.WTSClientBuildNumber);

				if (string.IsNullOrEmpty(sInfo.UserName))
					info.User = null;
				else if (!string.IsNullOrEmpty(sInfo.Domain))
					info.User = sInfo.Domain + "\\" + sInfo.UserName;
				else
					info.User = sInfo.UserName;

				// A failed protocol query does not drop the session; it is reported as WTSUnknown.
				try
				{
					info.ProtocolType = (WTS_PROTOCOL_TYPE)WTSQuerySessionInformationUshort(sessionId, WTS_INFO_CLASS.WTSClientProtocolType);
				}
				catch
				{
					info.ProtocolType = WTS_PROTOCOL_TYPE.WTSUnknown;
				}

				return info;
			}
			catch (ApplicationException)
			{
				throw;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// The assertion requires the name and the handle to be both set or both unset; after
		/// Dispose a remote instance keeps its name but has a zero handle, so it fails here. A
		/// failed enumeration throws, and sessions whose queries fail are left out. Host is set
		/// from Server alone, so local sessions get a null Host, unlike GetSession.
		/// </summary>
		public Dictionary<int, RdpSessionInfo> GetSessions()
		{
			Debugging.AlwaysAssert(
				UtilityError.NotConnectedToServer,
				(this.m_ServerName != null && this.m_serverHandle != IntPtr.Zero) ||
					(this.m_ServerName == null && this.m_serverHandle == IntPtr.Zero));

			IntPtr pSessionInfoPtr = IntPtr.Zero;
			int sessionCount = 0;

			// enumerate all RDP sessions of the specified terminal server
			Int32 retVal = WTSEnumerateSessions(m_serverHandle, 0, 1, ref pSessionInfoPtr, ref sessionCount);
			if (retVal == 0)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			Dictionary<int, RdpSessionInfo> result = new Dictionary<int, RdpSessionInfo>();

			int SessionInfoDataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
			IntPtr pCurrSessionInfo = pSessionInfoPtr;

			for (int i = 0; i < sessionCount; ++i)
			{
				WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure(pCurrSessionInfo, typeof(WTS_SESSION_INFO));
				int sid = si.SessionID;
				try
				{
					WTSINFO sInfo = WTSQuerySessionInformationWtsInfo(sid, WTS_INFO_CLASS.WTSSessionInfo);
					DebuggingNoTranslate.AlwaysAssertNoStack(sid == sInfo.SessionId || (sInfo.SessionId == 0 && sInfo.State == WTS_CONNECTSTATE_CLASS.WTSListen));

					RdpSessionInfo info = new RdpSessionInfo(sid);

					info.Host = Server;
					info.Status = sInfo.State;
					info.StationName = sInfo.WinStationName;
					info.ConnectTime = DateTime.FromFileTime(sInfo.ConnectTime);
					info.ClientName = WTSQuerySessionInformationString(sid, WTS_INFO_CLASS.WTSClientName);
					info.ClientBuild = WTSQuerySessionInformationUshort(sid, WTS_INFO_CLASS.WTSClientBuildNumber);

					if (string.IsNullOrEmpty(sInfo.UserName))
						info.User = null;
					else if (!string.IsNullOrEmpty(sInfo.Domain))
						info.User = sInfo.Domain + "\\" + sInfo.UserName;
					else
						info.User = sInfo.UserName;

					try
					{
						info.ProtocolType = (WTS_PROTOCOL_TYPE)WTSQuerySessionInformationUshort(sid, WTS_INFO_CLASS.WTSClientProtocolType);
					}
					catch
					{
						info.ProtocolType = WTS_PROTOCOL_TYPE.WTSUnknown;
					}

					result.Add(sid, info);
				}
				catch (ApplicationException)
				{
					throw;
				}
				catch (Exception)
				{
				}

				// increment to next session info
				pCurrSessionInfo = new IntPtr(pCurrSessionInfo.ToInt64() + SessionInfoDataSize);
			}

			// Freed only after the loop completes; an ApplicationException rethrown inside the
			// loop leaves this line unreached.
			WTSFreeMemory(pSessionInfoPtr);
			return result;
		}

		/// <summary>
		/// Returns false on failure only when throwIfError is false; otherwise it throws a
		/// Win32Exception from the last error.
		/// </summary>
		public bool LogoffSession(int sessionId, bool wait, bool throwIfError = true)
		{
			if (!WTSLogoffSession(m_serverHandle, sessionId, wait))
			{
				if (throwIfError)
					throw new Win32Exception(Marshal.GetLastWin32Error());
				return false;
			}

			return true;
		}

		public bool DisconnectSession(int sessionId, bool wait, bool throwIfError = true)
		{
			if (!WTSDisconnectSession(m_serverHandle, sessionId, wait))
			{
				if (throwIfError)
					throw new Win32Exception(Marshal.GetLastWin32Error());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Resolved once from the system folder when the class is first used.
		/// </summary>
		private static readonly string RESET_EXE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "reset.exe");

		/// <summary>
		/// Runs reset.exe with "session N", adding the server for remote instances; session 3 on
		/// ts1 gives: session 3 /server:"ts1". Quotes are removed from the name so the quoted
		/// argument stays one token. A missing executable returns false even when throwIfError is
		/// set. With wait, the result is true only if the process exits within five seconds with
		/// code 0; without it, true once started. The using statement disposes the process on every
		/// path.
		/// </summary>
		public bool ResetSession(int sessionId, bool wait, bool throwIfError = true)
		{
			if (!File.Exists(RESET_EXE_PATH))
				return false;

			string cmdLine = string.Format("session {0}", sessionId);
			if (m_ServerName != null)
				cmdLine += string.Format(" /server:\"{0}\"", m_ServerName.Replace("\"", string.Empty));

			using (var process = new Process())
			try
			{
				process.StartInfo.FileName = RESET_EXE_PATH;
				process.StartInfo.Arguments = cmdLine;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.CreateNoWindow = true;

				process.Start();
				if (wait)
				{
					bool exited = process.WaitForExit((int)(TimeSpan.FromSeconds(5.0).TotalMilliseconds));
					return (exited && process.ExitCode == 0);
				}

				return true;
			}
			catch
			{
				if (throwIfError)
					throw;

				return false;
			}
		}

		/// <summary>
		/// Invalidate runs only if the logoff did not throw, since this overload uses the throwing
		/// default.
		/// </summary>
		public void LogoffSession(RdpSessionInfo session, bool wait)
		{
			Debugging.AlwaysAssert<object>(UtilityError.SessionIsNotValid, session.IsValid, session);

			LogoffSession(session.SessionId, wait);
			session.Invalidate();
		}

		/// <summary>
		/// Opens a temporary instance for the host and disposes it, closing the handle, once the
		/// logoff returns or throws.
		/// </summary>
		public static void LogoffSession(string host, int sessionId, bool wait)
		{
			using (var srv = new TerminalServerInfo(host))
				srv.LogoffSession(sessionId, wait);
		}

		/// <summary>
		/// Lengths are taken from the strings, so a null title or message throws before any native
		/// call; timeout is passed through unchanged.
		/// </summary>
		public bool SendMessage(int sessionId, string title, string message, int timeout, bool wait, bool throwIfError = true)
		{
			int response = 0;
			if (!WTSSendMessage(m_serverHandle, sessionId, title, title.Length, message, message.Length, MB_OK, timeout, out response, wait))
			{
				if (throwIfError)
					throw new Win32Exception(Marshal.GetLastWin32Error());
				return false;
			}

			return true;
		}

		/// <summary>
		/// The virtual channel functions are exposed directly; a handle from WTSVirtualChannelOpen
		/// belongs to the caller and must be closed with WTSVirtualChannelClose.
		/// </summary>
		[DllImport("Wtsapi32.dll", SetLastError = true)]
		public static extern bool WTSVirtualChannelWrite(IntPtr channelHandle, byte[] data, int length, ref int bytesWritten);

		[DllImport("Wtsapi32.dll", SetLastError = true)]
		public static extern bool WTSVirtualChannelRead(IntPtr channelHandle, uint TimeOut, byte[] data, int length, ref int bytesReaded);



		[DllImport("Wtsapi32.dll")]
		public static extern IntPtr WTSVirtualChannelOpen(IntPtr server, int sessionId, [MarshalAs(UnmanagedType.LPStr)]String virtualName);

		[DllImport("Wtsapi32.dll")]
		public static extern bool WTSVirtualChannelClose(IntPtr channelHandle);

		/// <summary>
		/// Opens the channel on this instance's server handle.
		/// </summary>
		public IntPtr WTSVirtualChannelOpen(int sessionId, String virtualName)
		{
			return TerminalServerInfo.WTSVirtualChannelOpen(m_serverHandle, sessionId, virtualName);
		}

		/// <summary>
		/// Passes false so that only the native handle is released; the notifier is left alone
		/// during finalization.
		/// </summary>
		~TerminalServerInfo()
		{
			Dispose(false);
		}

		bool m_Disposed = false;
		/// <summary>
		/// m_Disposed makes every call after the first do nothing.
		/// </summary>
		void Dispose(bool disposing)
		{
			if (!m_Disposed)
			{
				if (disposing)
				{
					try
					{
						// Errors are only written to the console so that the server handle below
						// is still closed.
						StopNotifier();
					}
					catch (Exception ex)
					{
						Console.WriteLine("Error stopping notifier: {0}", ex);
					}
				}

				if (m_serverHandle != IntPtr.Zero)
				{
					IntPtr server = m_serverHandle;
					m_serverHandle = IntPtr.Zero;
					WTSCloseServer(server);
				}

				m_Disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			// The handle is already closed, so the finalizer has nothing left to do.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Casts the raw 32-bit connect-state value to the enum.
		/// </summary>
		public WTS_CONNECTSTATE_CLASS GetSessionStatus(int sessionId)
		{
			return (WTS_CONNECTSTATE_CLASS)WTSQuerySessionInformationInt(sessionId, WTS_INFO_CLASS.WTSConnectState);
		}

		/// <summary>
		/// Refreshes the status of an existing record in place and throws if the query fails.
		/// </summary>
		internal void UpdateStatus(RdpSessionInfo info)
		{
			info.Status = (WTS_CONNECTSTATE_CLASS)WTSQuerySessionInformationInt(info.SessionId, WTS_INFO_CLASS.WTSConnectState);
		}

		internal void OnNotify(SessionChangeEvents ev, int sessionId)
		{
			if (SessionChanged != null)
				SessionChanged(this, ev, sessionId);
		}

		Thread m_NotifierThread = null;
		SessionChangeNotifier m_Notifier = null;
		/// <summary>
		/// Only one notifier may exist at a time. The form runs its message loop on a background
		/// STA thread, so it does not keep the process alive. The caller waits up to ten seconds
		/// for the form to signal the event; if the form recorded a registration error, the
		/// notifier is stopped and that exception is rethrown here. The event is disposed when this
		/// method returns.
		/// </summary>
		public void StartNotifier()
		{
			using (ManualResetEvent evt = new ManualResetEvent(false))
			{
				DebuggingNoTranslate.AlwaysAssert(m_Notifier == null);

				m_Notifier = new SessionChangeNotifier(this, evt);
				m_NotifierThread = new Thread(() =>
					{
						try
						{
							Application.Run(m_Notifier);
						}
						catch (Exception ex)
						{
							Console.WriteLine("Error on notifier thread: {0}", ex);
						}
					});
				m_NotifierThread.SetApartmentState(ApartmentState.STA);
				m_NotifierThread.Name = "m_NotifierThread";
				m_NotifierThread.IsBackground = true;
				m_NotifierThread.Start();

				// After ten seconds with no signal the assertion reports the timeout.
				if (!evt.WaitOne(10 * 1000))
					Debugging.AlwaysAssert(UtilityError.DidNotGetCreationEventInTime, false);

				if (m_Notifier.m_RegistrationException != null)
				{
					Console.WriteLine("got error in registration {0}", m_Notifier.m_RegistrationException.Message);

					Exception ex = m_Notifier.m_RegistrationException;
					StopNotifier();
					throw ex;
				}
			}
		}

		/// <summary>
		/// Throws a Win32Exception built from the last error when registration fails.
		/// </summary>
		internal void WTSRegisterSessionNotificationEx(IntPtr handle)
		{
			if (!WTSRegisterSessionNotificationEx(m_serverHandle, handle, 1))
				throw new Win32Exception();
		}

		internal void WTSUnRegisterSessionNotificationEx(IntPtr handle)
		{
			if (!WTSUnRegisterSessionNotificationEx(m_serverHandle, handle))
				throw new Win32Exception();
		}

		/// <summary>
		/// Interlocked.Exchange hands the notifier to at most one caller, so repeated or concurrent
		/// calls close it only once. Close is marshalled onto the notifier's own thread through
		/// Invoke, which blocks until it runs; closing the form ends Application.Run, and the
		/// thread finishes.
		/// </summary>
		public void StopNotifier()
		{
			SessionChangeNotifier notifier = Interlocked.Exchange(ref m_Notifier, null);
			if (notifier != null)
			{
				notifier.Invoke((MethodInvoker)(() =>
					{
						notifier.Close();
					}));
			}
		}
	}
}
