using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Windows;
using Xunit;

namespace IxleTo.Tests
{
    public class IxleToTests
    {
        /// <summary>
        /// The file is deleted once loaded, so the settings hold no tie to it.
        /// </summary>
        static BlazeSettings LoadBlaze(params string[] lines)
        {
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            var settings = new BlazeSettings();
            settings.LoadBlazeFile(file);
            File.Delete(file);
            return settings;
        }

        [Fact]
        public void J2_BlazeFileIsHandedToTheController()
        {
            // Lines have the form name:type:value. A line naming no known setting is passed over.
            var settings = LoadBlaze("Full Address:s:host.example", "server port:i:3390", "use multimon:i:1", "screen mode id:i:1",
                "desktopwidth:i:1366", "desktopheight:i:1023", "username:s:User", "drivestoredirect:s:C:", "no such setting:s:x");
            // The control's interface is chosen by the Windows version; under Mono that would be
            // the kernel's, so the test runs as on Windows 10.
            RdpController.OsVersion = new Version(10, 0);
            using (var controller = new RdpController(new Rect(0, 0, 3840, 1080)))
            {
                controller.SetBlazeFileContent(settings);
                // The server port is joined onto the address.
                Assert.Equal("host.example:3390", controller.FullAddress);
                Assert.Equal(MsRdpScreenModeId.FullScreen, controller.InitialScreenMode);
                // Both dimensions are rounded down to a multiple of 4: 1366 gives 1364 and 1023
                // gives 1020.
                Assert.Equal(1364, controller.InitialSessionWidth);
                Assert.Equal(1020, controller.InitialSessionHeight);
                Assert.Equal("host.example:3390 - IxleTo", controller.WindowTitle);
                // The pipe name is the session id, the address, the lowercased user name and the
                // redirected drives, so "User" appears as "user".
                Assert.Equal(Process.GetCurrentProcess().SessionId + "host.example:3390userC:", controller.m_PipeName);

                // Each call replaces the earlier settings. RemoteApp mode alone gives UseAll and
                // full screen, and ConnectionBarText becomes the title.
                controller.SetBlazeFileContent(LoadBlaze("full address:s:apps.example", "remoteapplicationmode:i:1", "ConnectionBarText:s:Mail"));
                Assert.Equal(MonitorForRemoteSession.UseAll, controller.UseMultiMon);
                Assert.Equal(MsRdpScreenModeId.FullScreen, controller.InitialScreenMode);
                Assert.Equal("Mail", controller.WindowTitle);

                var refused = Record.Exception(() => controller.SetBlazeFileContent(LoadBlaze("username:s:User")));
                Assert.Contains("'full address' must be present in the blaze file", refused.Message);
            }
        }

        [Fact]
        public void BlazeFileNamesAndValues()
        {
            // Names match regardless of case. "h" is kept from the first line, whatever the
            // "FullAddress" line says. A gateway address with a mode turns UseESG on. -2 is kept
            // though it is no named value, and the line without a type is passed over.
            var settings = LoadBlaze("FULL ADDRESS:s:h", "FullAddress:s:ignored", "devicestoredirect:s:*", "GatewayMode:s:UseLogonSettings",
                "ESGFullAddress:s:gw.example", "use multimon:i:-2", "WcClient:i:1", "TeamId:i:7", "redirectclipboard:i:0", "line without type");
            Assert.Equal("h", settings.FullAddress);
            Assert.True(settings.RedirectDevices && settings.WcClient && settings.UseESG);
            Assert.False(settings.RedirectClipboard);
            Assert.Equal((MonitorForRemoteSession)(-2), settings.UseMultiMon);
            Assert.Equal(7, settings.TeamId);

            var error = Record.Exception(() => LoadBlaze("full address:s:h", "desktopwidth:i:wide"));
            // The error counts lines from 1.
            Assert.Contains("line 2", error.Message);
        }

        [Fact]
        public void GatewayIsUsedWithAnAddressAndAModeOrToken()
        {
            // A gateway needs an address and either a mode or a token.
            Assert.False(new BlazeSettings { ESGFullAddress = "gw" }.UseESG);
            Assert.False(new BlazeSettings { GatewayMode = UiGatewayMode.UseLogonSettings }.UseESG);
            Assert.True(new BlazeSettings { ESGFullAddress = "gw", ConnectToken = "t" }.UseESG);
        }

        static SavedSettings NewSavedSettings(string file)
        {
            var saved = new SavedSettings();
            // Points the object at the temporary file instead of its usual settings file.
            typeof(SavedSettings).GetField("m_SettingsFile", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(saved, file);
            return saved;
        }

        [Fact]
        public void J4_SavedSettingsRoundTrip()
        {
            var file = Path.GetTempFileName();
            var saved = NewSavedSettings(file);
            // 22 saves into a list that keeps 20, so host0 and host1 drop out.
            for (int i = 0; i < 22; i++)
            {
                saved.Current = new BlazeSettings
                {
                    FullAddress = "host" + i, Username = "user", BlazePassword = "secret" + i, ScreenMode = MsRdpScreenModeId.WindowedMode,
                    UseMultiMon = MonitorForRemoteSession.SpanAll, DesktopWidth = 1000 + i, GatewayUser = "gw", GatewayPassword = "gwsecret"
                };
            }
            // Choosing host5 moves it to the front, as Settings[0] shows after loading.
            saved.Current = saved.FindSetting("host5");
            saved.Save();
            Assert.DoesNotContain("secret", File.ReadAllText(file));

            var loaded = NewSavedSettings(file);
            loaded.Load();
            Assert.Equal(20, loaded.Settings.Count);
            Assert.Same(loaded.Settings[0], loaded.Current);
            Assert.Equal("host5", loaded.Current.FullAddress);
            Assert.Equal("secret5", loaded.Current.BlazePassword);
            Assert.Equal("gwsecret", loaded.Current.GatewayPassword);
            Assert.Equal(MonitorForRemoteSession.SpanAll, loaded.Current.UseMultiMon);
            Assert.Equal(1005, loaded.Current.DesktopWidth);
            Assert.Null(loaded.FindSetting("host1"));

            // Another user name makes another key: the password no longer decrypts.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<Username>user</Username>", "<Username>other</Username>"));
            loaded = NewSavedSettings(file);
            loaded.Load();
            // The gateway password still decrypts, so its key does not depend on Username.
            Assert.Null(loaded.Current.BlazePassword);
            Assert.Equal("gwsecret", loaded.Current.GatewayPassword);
            File.Delete(file);
        }

        /// <summary>
        /// The control's client: keeps what is sent on the virtual channels.
        /// </summary>
        class ChannelClient : RealProxy
        {
            internal string Sent = "";

            internal ChannelClient() : base(typeof(MSTSCLib.IMsRdpClient7))
            {
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Sent += call.MethodName == "SendOnVirtualChannel" ? (string)call.Args[1] : "";
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        static RdpController NewController(BlazeSettings settings, ChannelClient client = null)
        {
            RdpController.OsVersion = new Version(10, 0);
            var controller = new RdpController(new Rect(0, 0, 1920, 1080));
            controller.SetBlazeFileContent(settings);
            // Set after SetBlazeFileContent. With no client, m_Ocx becomes null.
            typeof(RdpController).GetField("m_Ocx", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(controller, client?.GetTransparentProxy());
            return controller;
        }

        [Fact]
        public void J8_SsoAnswersWithTheFirstListedTicketHeld()
        {
            var client = new ChannelClient();
            using (var controller = NewController(new BlazeSettings { FullAddress = "h", SsoOAuthT1 = "oauth", SsoSamlT1 = "saml" }, client))
            {
                // No Kerberos ticket is held, so the reply uses OAuth, the first listed type with
                // a ticket, even though a SAML ticket is also held.
                new SsoAuthenticationController(controller).Receive("<Request><SupportedLoginTypes>Kerberos,OAuth,SAML</SupportedLoginTypes></Request>");
                // Line endings are normalised so the comparison ignores the platform's newline.
                Assert.Equal("<AuthenticationResponse>\n  <OAuth>\n    <Ticket>oauth</Ticket>\n  </OAuth>\n</AuthenticationResponse>",
                    client.Sent.Replace("\r\n", "\n"));
            }
        }

        [Fact]
        public void J7_SessionSharingPipeFollowsTheLogin()
        {
            var serviceHost = typeof(NamedPipeHost).GetField("m_ServiceHost", BindingFlags.Instance | BindingFlags.NonPublic);
            // The address is part of the pipe name, so a fresh Guid keeps this pipe apart from
            // those of other runs.
            var controller = NewController(new BlazeSettings { FullAddress = Guid.NewGuid().ToString("N"), RemoteApplicationMode = true });
            var loginComplete = typeof(RdpController).GetMethod("HandleOnLoginComplete", BindingFlags.Instance | BindingFlags.NonPublic);
            // Called as the event would call it, with a null sender.
            loginComplete.Invoke(controller, new object[] { null, EventArgs.Empty });
            var first = controller.m_serviceHost;
            Assert.NotNull(serviceHost.GetValue(first));

            // An automatic reconnect logs in again: the first pipe is closed for the second.
            loginComplete.Invoke(controller, new object[] { null, EventArgs.Empty });
            Assert.Null(serviceHost.GetValue(first));
            Assert.NotNull(serviceHost.GetValue(controller.m_serviceHost));

            // The finalizer's Dispose(false) leaves the control and the pipe to the UI thread.
            typeof(RdpController).GetMethod("Dispose", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null)
                .Invoke(controller, new object[] { false });
            Assert.NotNull(typeof(RdpController).GetProperty("RdpAxControl").GetValue(controller));
            Assert.NotNull(serviceHost.GetValue(controller.m_serviceHost));
            controller.Dispose();
            Assert.Null(serviceHost.GetValue(controller.m_serviceHost));
        }

        [Theory]
        [InlineData("6.0", false, false, false, false)]
        [InlineData("6.1", true, false, false, false)]
        [InlineData("6.2", true, true, false, false)]
        [InlineData("6.3.9600", true, true, true, false)]
        [InlineData("10.0.19045", true, true, true, true)]
        public void J9_SupportedApisByOsVersion(string version, bool client7, bool client8, bool client9, bool client10)
        {
            // Expected: 6.0 gives none, 6.1 Client7, 6.2 Client8 with reconnect, 6.3 Client9 with
            // display updates, and 10.0 Client10.
            var apis = new SupportedApis(new Version(version));
            Assert.Equal(client7, apis.SupportsClient7);
            Assert.Equal(client8, apis.SupportsClient8 && apis.ClientSupportsReconnect && apis.ServerSupportsReconnect);
            Assert.Equal(client9, apis.SupportsClient9 && apis.ClientSupportsUpdateSessionDisplaySettings && apis.ServerSupportsUpdateSessionDisplaySettings);
            Assert.Equal(client10, apis.SupportsClient10);
        }

        [Fact]
        public void GatewayValuesAreLengthPrefixedInUtf8Bytes()
        {
            // A value is written as its digit count, its length in UTF-8 bytes and the text
            // itself. "é;x" is 4 bytes, giving "14é;x", and "" gives "10". The trailing "14ab"
            // promises 4 bytes but holds 2, so reading it throws.
            var message = MsgParser.SerializeParam("é;x") + MsgParser.SerializeParam("") + "14ab";
            Assert.Equal("14é;x10", message.Substring(0, 7));
            int position = 0;
            Assert.Equal("é;x", MsgParser.ReadParam(message, ref position));
            Assert.Equal("", MsgParser.ReadParam(message, ref position));
            Assert.Throws<FormatException>(() => MsgParser.ReadParam(message, ref position));
        }

        /// <summary>
        /// The result is an index into the whole array. In the last case count 2 covers only "xx",
        /// so the "ab" after it is not found.
        /// </summary>
        [Theory]
        [InlineData("hello world", 0, 11, "world", 0, 5, 6)]
        [InlineData("xxabc", 0, 5, "zab", 1, 2, 2)]
        [InlineData("xxab", 0, 2, "ab", 0, 2, -1)]
        public void IndexOfSearchesOnlyTheGivenRanges(string me, int start, int count, string pattern, int patternStart, int patternCount, int expected)
        {
            Assert.Equal(expected, Indexing.IndexOf(Encoding.ASCII.GetBytes(me), Encoding.ASCII.GetBytes(pattern), start, count, patternStart, patternCount));
        }

        [Fact]
        public void RequestLineIsWrittenWithTheEscapedPath()
        {
            var request = new HttpRequest("1.1", "GET", "/", null);
            byte[] raw = HTTP.Charset.GetBytes(string.Join(Environment.NewLine, "GET /a%20b%3Fc?q=1 HTTP/1.1", "Host: gw.example", "", ""));
            Assert.Equal(HTTP.ParseStatus.Succeeded, request.Parse(raw, raw.Length, true, out string error));
            // Path is unescaped and leaves out the query, while ToString writes the request line
            // back in its escaped form.
            Assert.Equal("/a b?c", request.Path);
            Assert.StartsWith("GET /a%20b%3Fc?q=1 HTTP/1.1" + Environment.NewLine, request.ToString());
        }

        [Fact]
        public void AgentTextIsQuotedAndUnpacked()
        {
            // Text without ; or " is left as it is. Otherwise it is wrapped in quotes with inner
            // quotes doubled, and null gives "".
            Assert.Equal("a b", "a b".QuoteForTsagent());
            Assert.Equal("\"x;\"\"y\"\"\"", "x;\"y\"".QuoteForTsagent());
            Assert.Equal("", ((string)null).QuoteForTsagent());
            // The ASCII bytes read as UTF-16 pack two characters into each; UnicodeToAscii
            // recovers "g;h;".
            Assert.Equal("g;h;", System.Text.Encoding.Unicode.GetString(System.Text.Encoding.ASCII.GetBytes("g;h;")).UnicodeToAscii());
        }
    }
}
