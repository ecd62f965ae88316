using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lorsalia.Utilities.Generic;
using Xunit;

// The trace test listens to the process-wide Trace, which the gateway tests also write to, so the
// test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxleTo.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void TimesRoundTripAndRound()
        {
            // Ticks below the millisecond are added, so the round trip must keep full tick
            // precision.
            var local = new DateTime(2024, 3, 6, 10, 7, 30, 123, DateTimeKind.Local).AddTicks(4567);
            // The string holds UTC, so reading it back gives the UTC value of the local time.
            Assert.Equal(local.ToUniversalTime(), local.ToUtcString().FromUtcString());
            // 7.5 minutes is exactly halfway between 0 and 15, and it rounds up to 10:15.
            Assert.Equal(new DateTime(2024, 3, 6, 10, 15, 0), new DateTime(2024, 3, 6, 10, 7, 30).Round(TimeSpan.FromMinutes(15)));
            // From a Sunday at 08:00, a week that starts on Monday began six days earlier at
            // midnight.
            Assert.Equal(new DateTime(2024, 3, 4), new DateTime(2024, 3, 10, 8, 0, 0).StartOfWeek(DayOfWeek.Monday));
            // Two nulls count as within range. A null against a value never does.
            Assert.True(TimeUtilities.TimesWithinMsOrNull(null, null, 0));
            Assert.False(TimeUtilities.TimesWithinMsOrNull(local, null, 1000));
            // An unknown zone id falls back to the zone passed in.
            Assert.Same(TimeZoneInfo.Utc, TimeUtilities.GetTimeZoneForUse("No/Such_Zone", TimeZoneInfo.Utc));
        }

        [Fact]
        public void SignaturesCheckOnlyTheSignedData()
        {
            var expires = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            string signature = ConnectAccessSharedUtils.BlazeSign("1.0", "key", "ann", "host:3389", "app.exe", expires);
            // The signature is 32 upper-case hex digits.
            Assert.Matches("^[0-9A-F]{32}$", signature);
            string encoded = ConnectAccessSharedUtils.BlazeSignDateEncode(expires);
            // The expiry is encoded as UTC to the second, with no fraction and no zone.
            Assert.Equal("2030-01-02T03:04:05", encoded);
            // Decoding must give back the same instant, or the signature would differ.
            Assert.Equal(signature, ConnectAccessSharedUtils.BlazeSign("1.0", "key", "ann", "host:3389", "app.exe", ConnectAccessSharedUtils.BlazeSignDateDecode(encoded)));
            // Both the user and the key are part of the signed data.
            Assert.NotEqual(signature, ConnectAccessSharedUtils.BlazeSign("1.0", "key", "bob", "host:3389", "app.exe", expires));
            Assert.NotEqual(signature, ConnectAccessSharedUtils.BlazeSign("1.0", "other", "ann", "host:3389", "app.exe", expires));
            // Only version "1.0" is accepted.
            Assert.Throws<ApplicationExceptionNoTranslateNoStack>(() => ConnectAccessSharedUtils.BlazeSign("2.0", "key", "ann", "h", "a", expires));
            Assert.Throws<ApplicationException>(() => ConnectAccessSharedUtils.BlazeSignDateDecode("not a date"));
        }

        [Fact]
        public void TimedSectionsAndTraceBlocksAreRecorded()
        {
            var timers = new NamedTimerCollection("test");
            using (timers.TimedSection("work"))
            {
                // Sleeping 30 ms against a floor of 25 ms allows for the timer's resolution.
                Thread.Sleep(30);
            }
            using (timers.TimedSection("work"))
            {
            }
            // Sections with the same name add up in one entry. reset: true returns the data and
            // clears it.
            var data = timers.GetTimerData(reset: true).Single();
            Assert.Equal(2, data.Count);
            Assert.InRange(data.TotalMs, 25, 5000);
            Assert.Empty(timers.GetTimerData());

            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            // Traced output appears only with verbose debugging on. The finally block restores it
            // and removes the listener so other tests see neither.
            Debugging.VerboseDebugging = true;
            try
            {
                using (Traced.Block("outer"))
                {
                    Traced.Message("inner");
                }
                // Passing false turns the block off. It returns null and writes nothing.
                Assert.Null(Traced.Block(false, "off"));
            }
            finally
            {
                Debugging.VerboseDebugging = false;
                Trace.Listeners.Remove(listener);
            }
            // A message inside a block is indented two spaces.
            Assert.Equal(new[] { "Enter outer", "  inner", "Exit outer" }, trace.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Theory]
        [InlineData("host:3390", "host", 3390, true)]
        [InlineData("[fe80::1]:443", "fe80::1", 443, true)]
        [InlineData("::1", "::1", 3389, true)]
        [InlineData("host", "host", 3389, true)]
        [InlineData("host:70000", "host", 70000, false)]
        public void HostAndPortAreParsed(string text, string host, int port, bool valid)
        {
            // Bracketed IPv6 loses its brackets. Bare "::1" is not split at a colon and takes the
            // default port. A port above 65535 is still parsed, but the text is not valid.
            NetworkUtilities2.ParseHostAndPort(text, 3389, out string parsedHost, out int parsedPort);
            Assert.Equal(host, parsedHost);
            Assert.Equal(port, parsedPort);
            Assert.Equal(valid, NetworkUtilities2.IsValidHostOrIpWithOptionalPort(text));
        }

        [Fact]
        public void PortsAreAddedAndIpv6Bracketed()
        {
            // An IPv6 host is bracketed when a port is added. A port already present is kept.
            Assert.Equal("[::1]:3389", NetworkUtilities2.AddDefaultPort("::1", 3389));
            Assert.Equal("10.0.0.1:80", NetworkUtilities2.CombineHostAndPort("10.0.0.1", 80));
            Assert.Equal("host:81", NetworkUtilities2.AddDefaultPort("host:81", 3389));
        }

        [Fact]
        public void PersistentIdsAreSavedAndReadBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "ids");
            string id = Guid.NewGuid().ToString();
            // Nothing has been saved yet, so the result is null.
            Assert.Null(PersistentUid.GetPersistentUid(dir, "server", StandaloneServerUidStorage.AppData, "a/b"));
            PersistentUid.SavePersistentUid(dir, id, "server", StandaloneServerUidStorage.AppData, "a/b");
            Assert.Equal(id, PersistentUid.GetPersistentUid(dir, "server", StandaloneServerUidStorage.AppData, "a/b"));
            // The "/" in the suffix becomes "_" in the file name.
            Assert.True(File.Exists(Path.Combine(dir, "server-id-a_b.text")));
            PersistentUid.SavePersistentUid(dir, "not a guid", "server", StandaloneServerUidStorage.AppData);
            // A stored value that is not a GUID reads back as null.
            Assert.Null(PersistentUid.GetPersistentUid(dir, "server", StandaloneServerUidStorage.AppData));
            // A storage value outside the enum returns the default.
            Assert.Equal("default", PersistentUid.GetPersistentUid(dir, "server", (StandaloneServerUidStorage)7, defaultUid: "default"));
        }
    }
}
