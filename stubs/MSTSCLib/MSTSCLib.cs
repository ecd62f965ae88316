// Stand-in for MSTSCLib, the interop that tlbimp makes on Windows from the Remote Desktop
// ActiveX control (mstscax.dll); on Windows the real interop takes its place. It holds only
// what IxleTo calls: settings keep the values set on them, and nothing reaches a server.
using System;

namespace MSTSCLib
{
    public enum AutoReconnectContinueState
    {
        autoReconnectContinueAutomatic,
    }

    public enum ExtendedDisconnectReasonCode
    {
    }

    public interface IMsRdpClient7
    {
        string Server { get; set; }
        string UserName { get; set; }
        int DesktopWidth { get; set; }
        int DesktopHeight { get; set; }
        int ColorDepth { get; set; }
        bool FullScreen { get; set; }
        string FullScreenTitle { get; set; }
        MsRdpClientAdvancedSettings AdvancedSettings { get; }
        MsRdpClientAdvancedSettings AdvancedSettings2 { get; }
        MsRdpClientAdvancedSettings AdvancedSettings6 { get; }
        MsRdpClientAdvancedSettings AdvancedSettings7 { get; }
        MsRdpClientAdvancedSettings AdvancedSettings8 { get; }
        MsRdpClientSecuredSettings SecuredSettings { get; }
        MsRdpRemoteProgram RemoteProgram { get; }
        ExtendedDisconnectReasonCode ExtendedDisconnectReason { get; }
        void Connect();
        void Disconnect();
        void CreateVirtualChannels(string channelNames);
        void SendOnVirtualChannel(string channelName, string data);
        string GetErrorDescription(uint disconnectReason, uint extendedDisconnectReason);
    }

    public interface IMsRdpClient8 : IMsRdpClient7
    {
        MsRdpClientAdvancedSettings AdvancedSettings9 { get; }
        void Reconnect(uint width, uint height);
    }

    public interface IMsRdpClient9 : IMsRdpClient8
    {
        void UpdateSessionDisplaySettings(uint desktopWidth, uint desktopHeight, uint physicalWidth, uint physicalHeight, uint orientation, uint desktopScaleFactor, uint deviceScaleFactor);
    }

    public interface IMsRdpClientNonScriptable3
    {
        string ConnectionBarText { get; set; }
    }

    public interface IMsRdpClientNonScriptable5 : IMsRdpClientNonScriptable3
    {
        bool UseMultimon { get; set; }
        MsRdpDriveCollection DriveCollection { get; }
        void GetRemoteMonitorsBoundingBox(out int left, out int top, out int right, out int bottom);
    }

    public interface IMsRdpDrive
    {
        string Name { get; }
        bool RedirectionState { get; set; }
    }

    /// <summary>
    /// The one object behind AdvancedSettings to AdvancedSettings9, so a value set through one
    /// of them is read through any other.
    /// </summary>
    public sealed class MsRdpClientAdvancedSettings
    {
        public string ClearTextPassword { get; set; }
        public int RDPPort { get; set; }
        public string PluginDlls { get; set; }
        public bool RedirectDrives { get; set; }
        public bool RedirectSmartCards { get; set; }
        public bool RedirectPrinters { get; set; }
        public bool RedirectPorts { get; set; }
        public bool RedirectClipboard { get; set; }
        public bool RedirectDevices { get; set; }
        public bool SmartSizing { get; set; }
        public int ContainerHandledFullScreen { get; set; }
        public uint AudioRedirectionMode { get; set; }
        public bool AudioCaptureRedirectionMode { get; set; }
        public bool EnableAutoReconnect { get; set; }
        public bool DisplayConnectionBar { get; set; }
        public bool PinConnectionBar { get; set; }
        public bool ConnectToAdministerServer { get; set; }
        public uint AuthenticationLevel { get; set; }
        public bool EnableCredSspSupport { get; set; }
        public bool BandwidthDetection { get; set; }
        public int EnableWindowsKey { get; set; }
        public int allowBackgroundInput { get; set; }
        public int AcceleratorPassthrough { get; set; }
        public int Compress { get; set; }
    }

    public sealed class MsRdpClientSecuredSettings
    {
        public string StartProgram { get; set; }
        public string WorkDir { get; set; }
    }

    public sealed class MsRdpRemoteProgram
    {
        public bool RemoteProgramMode { get; set; }

        /// <summary>
        /// ServerStartProgram does nothing in this stub, unlike the control, which starts the given
        /// program on the server for a RemoteApp session.
        /// </summary>
        public void ServerStartProgram(string executablePath, string filePath, string workingDirectory, bool expandEnvVarInWorkingDirectoryOnServer, string arguments, bool expandEnvVarInArgumentsOnServer)
        {
        }
    }

    /// <summary>
    /// The client's own drives, as the control offers them for redirection.
    /// </summary>
    public sealed class MsRdpDriveCollection
    {
        readonly IMsRdpDrive[] m_Drives = Array.ConvertAll(Environment.GetLogicalDrives(), name => (IMsRdpDrive)new MsRdpDrive(name));

        public uint DriveCount => (uint)m_Drives.Length;

        public IMsRdpDrive this[uint index] => m_Drives[index];
    }
}
