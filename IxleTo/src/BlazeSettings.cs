using Lorsalia.Utilities.Generic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace IxleTo
{
    /// <summary>
    /// The settings of one connection: from a blaze file, the command line or the saved settings.
    /// </summary>
    public class BlazeSettings
    {
        /// <summary>
        /// Blaze file names that are the documented names of a .rdp file, and the property each
        /// sets. Every other property is named in the file by its own name.
        /// </summary>
        static readonly Dictionary<string, string> s_RdpNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "full address", nameof(FullAddress) },
            { "server port", nameof(RdpPort) },
            { "username", nameof(Username) },
            { "screen mode id", nameof(ScreenMode) },
            { "use multimon", nameof(UseMultiMon) },
            { "desktopwidth", nameof(DesktopWidth) },
            { "desktopheight", nameof(DesktopHeight) },
            { "session bpp", nameof(SessionBpp) },
            { "dynamic resolution", nameof(AutoResizeEnabled) },
            { "audiomode", nameof(AudioMode) },
            { "audiocapturemode", nameof(AudioCaptureMode) },
            { "redirectprinters", nameof(RedirectPrinters) },
            { "redirectclipboard", nameof(RedirectClipboard) },
            { "redirectsmartcards", nameof(RedirectSmartCards) },
            { "redirectcomports", nameof(RedirectPorts) },
            { "devicestoredirect", nameof(RedirectDevices) },
            { "drivestoredirect", nameof(DrivesToRedirect) },
            { "displayconnectionbar", nameof(DisplayConnectionBar) },
            { "remoteapplicationmode", nameof(RemoteApplicationMode) },
            { "alternate shell", nameof(AlternateShell) },
            { "shell working directory", nameof(AlternateShellDir) },
            { "authentication level", nameof(AuthenticationLevel) },
            { "enablecredsspsupport", nameof(EnableCredSspSupport) },
            { "administrative session", nameof(ConnectToConsole) },
        };

        public BlazeSettings()
        {
        }

        public string FullAddress { get; set; }
        public int? RdpPort { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// A password as a .rdp file carries one: hex of the DPAPI-protected text.
        /// </summary>
        public string XPassword { get; set; }
        public string BlazePassword { get; set; }
        public string HtmlPassword { get; set; }

        public MsRdpScreenModeId ScreenMode { get; set; } = MsRdpScreenModeId.FullScreen;
        public MonitorForRemoteSession UseMultiMon { get; set; }
        public int DesktopWidth { get; set; } = 800;
        public int DesktopHeight { get; set; } = 600;
        public int SessionBpp { get; set; } = 32;
        public bool AutoResizeEnabled { get; set; }
        public MsRdpDisplayConnectionBar DisplayConnectionBar { get; set; } = MsRdpDisplayConnectionBar.Displayed;
        public string ConnectionBarText { get; set; }
        public bool DisableMenuBarIcons { get; set; }
        public bool SuppressDialogs { get; set; }

        public MsRdpAudioMode AudioMode { get; set; }
        public MsRdpAudioCaptureMode AudioCaptureMode { get; set; }
        public RdpRedirectPrinters RedirectPrinters { get; set; }
        public bool RedirectClipboard { get; set; } = true;
        public bool RedirectSmartCards { get; set; }
        public bool RedirectPorts { get; set; }
        public bool RedirectDevices { get; set; }
        public string DrivesToRedirect { get; set; }
        /// <summary>
        /// "desktop" and "my documents", separated by ',' or ';': the drives mapped to these
        /// folders are redirected too.
        /// </summary>
        public string DirectoriesToRedirect { get; set; }
        public string AddinsFromServer { get; set; }

        public UiProgramStartType UiProgramStart { get; set; }
        public bool RemoteApplicationMode { get; set; }
        public string DesktopApplication { get; set; }
        public string AlternateShell { get; set; }
        public string AlternateShellDir { get; set; }
        public string RDP_WCConnectionName { get; set; }

        public MsRdpAuthenticationLevel AuthenticationLevel { get; set; } = MsRdpAuthenticationLevel.WarnMe;
        public bool EnableCredSspSupport { get; set; }
        public bool ConnectToConsole { get; set; }
        public bool KerberosMode { get; set; }
        public string SsoKerberosSPN { get; set; }
        public string SsoKerberosT1 { get; set; }
        public string SsoKerberosT2 { get; set; }
        public string SsoOAuthT1 { get; set; }
        public string SsoSamlT1 { get; set; }

        public UiGatewayMode GatewayMode { get; set; }
        public string ESGFullAddress { get; set; }
        public string GatewayUser { get; set; }
        public string GatewayPassword { get; set; }
        public string ConnectToken { get; set; }

        /// <summary>
        /// The connection goes through the gateway when it has an address and either a way to log
        /// in to it or a connect token.
        /// </summary>
        public bool UseESG
        {
            get
            {
                return !string.IsNullOrWhiteSpace(ESGFullAddress) && (GatewayMode != UiGatewayMode.None || !string.IsNullOrEmpty(ConnectToken));
            }
        }

        /// <summary>
        /// Written by the web client (WcClient) that hands over the file; such a file is deleted
        /// once read.
        /// </summary>
        public bool WcClient { get; set; }
        public int? ClientBuild { get; set; }
        public int? TeamId { get; set; }

        internal BlazeSettings Clone()
        {
            return (BlazeSettings)MemberwiseClone();
        }

        /// <summary>
        /// Reads the lines "name:type:value" of a blaze file, as in a .rdp file: type "s" is text,
        /// "i" a number. Names are matched without regard to case; a line with another type or an
        /// unknown name is skipped. A value that does not fit its setting is refused.
        /// </summary>
        public void LoadBlazeFile(string path)
        {
            int lineNumber = 0;
            foreach (var line in File.ReadAllLines(path))
            {
                lineNumber++;
                var parts = line.Split(SplitCharacters.SplitByColonChar, 3);
                if (parts.Length != 3 || (parts[1] != "s" && parts[1] != "i"))
                {
                    continue;
                }
                var property = FindProperty(parts[0].Trim());
                if (property != null)
                {
                    property.SetValue(this, ParseValue(property.PropertyType, parts[1] == "i", parts[2], path, lineNumber));
                }
            }
        }

        static PropertyInfo FindProperty(string name)
        {
            string propertyName;
            if (!s_RdpNames.TryGetValue(name, out propertyName))
            {
                // A setting that has a .rdp name is not also read by its own name.
                if (s_RdpNames.Values.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    return null;
                }
                propertyName = name;
            }
            var property = typeof(BlazeSettings).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            return property != null && property.CanWrite ? property : null;
        }

        /// <summary>
        /// A number sets a flag when it is not 0 and an enum by its value; text sets a flag when it
        /// is not empty (devicestoredirect:s:*) and an enum by its name.
        /// </summary>
        static object ParseValue(Type propertyType, bool isNumber, string text, string path, int lineNumber)
        {
            var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (type == typeof(string))
            {
                return text;
            }
            if (type == typeof(bool) && !isNumber)
            {
                return text.Length != 0;
            }
            if (type.IsEnum && !isNumber && Enum.GetNames(type).Contains(text.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                return Enum.Parse(type, text.Trim(), true);
            }

            int number;
            if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                throw new ApplicationExceptionNoTranslateNoStack($"\"{path}\" line {lineNumber}: \"{text}\" is not a valid value");
            }
            if (type == typeof(bool))
            {
                return number != 0;
            }
            return type.IsEnum ? Enum.ToObject(type, number) : (object)number;
        }
    }
}
