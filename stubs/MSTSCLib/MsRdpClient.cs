// Stand-in for the client object of the Remote Desktop ActiveX control (mstscax.dll), reached
// through MSTSCLib, the interop that tlbimp makes from it on Windows; on Windows the real
// control and interop take its place. Settings keep the values set on them; Connect,
// Disconnect, Reconnect and the channel and program calls reach no server and change nothing.
namespace MSTSCLib
{
    internal sealed class MsRdpDrive : IMsRdpDrive
    {
        public MsRdpDrive(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool RedirectionState { get; set; }
    }

    /// <summary>
    /// What AxMsRdpClient7NotSafeForScripting.GetOcx returns.
    /// </summary>
    internal class MsRdpClient7 : IMsRdpClient7, IMsRdpClientNonScriptable5
    {
        public string Server { get; set; }
        public string UserName { get; set; }
        public int DesktopWidth { get; set; }
        public int DesktopHeight { get; set; }
        public int ColorDepth { get; set; }
        public bool FullScreen { get; set; }
        public string FullScreenTitle { get; set; }
        public string ConnectionBarText { get; set; }
        public bool UseMultimon { get; set; }
        public MsRdpClientAdvancedSettings AdvancedSettings { get; } = new MsRdpClientAdvancedSettings();
        public MsRdpClientAdvancedSettings AdvancedSettings2 => AdvancedSettings;
        public MsRdpClientAdvancedSettings AdvancedSettings6 => AdvancedSettings;
        public MsRdpClientAdvancedSettings AdvancedSettings7 => AdvancedSettings;
        public MsRdpClientAdvancedSettings AdvancedSettings8 => AdvancedSettings;
        public MsRdpClientSecuredSettings SecuredSettings { get; } = new MsRdpClientSecuredSettings();
        public MsRdpRemoteProgram RemoteProgram { get; } = new MsRdpRemoteProgram();
        public MsRdpDriveCollection DriveCollection { get; } = new MsRdpDriveCollection();
        public ExtendedDisconnectReasonCode ExtendedDisconnectReason { get; }

        public void Connect()
        {
        }

        public void Disconnect()
        {
        }

        public void CreateVirtualChannels(string channelNames)
        {
        }

        public void SendOnVirtualChannel(string channelName, string data)
        {
        }

        public string GetErrorDescription(uint disconnectReason, uint extendedDisconnectReason)
        {
            return $"Disconnected (reason {disconnectReason}, extended reason {extendedDisconnectReason})";
        }

        /// <summary>
        /// No session, so no remote monitors: the box is empty.
        /// </summary>
        public void GetRemoteMonitorsBoundingBox(out int left, out int top, out int right, out int bottom)
        {
            left = top = right = bottom = 0;
        }
    }

    internal class MsRdpClient8 : MsRdpClient7, IMsRdpClient8
    {
        public MsRdpClientAdvancedSettings AdvancedSettings9 => AdvancedSettings;

        public void Reconnect(uint width, uint height)
        {
        }
    }

    internal sealed class MsRdpClient9 : MsRdpClient8, IMsRdpClient9
    {
        public void UpdateSessionDisplaySettings(uint desktopWidth, uint desktopHeight, uint physicalWidth, uint physicalHeight, uint orientation, uint desktopScaleFactor, uint deviceScaleFactor)
        {
        }
    }
}
