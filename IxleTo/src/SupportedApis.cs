/*
 * Derives capability flags from a version number once, at construction. Every flag is a threshold
 * test on the major and minor parts only.
 */
using System;

namespace IxleTo
{
    internal class SupportedApis
    {
        internal SupportedApis(Version fullVersion)
        {
            // Build and revision are dropped, so 6.2.9200 compares equal to 6.2 and passes every
            // 6.2 threshold.
            var compVersion = new Version(fullVersion.Major, fullVersion.Minor);

            // Thresholds rise with the client number. Version 6.3.9600 turns on Client2 through
            // Client9 and both display-settings and reconnect flags, but not Client10, while 5.2
            // leaves every flag false.
            SupportsClient10 = compVersion >= new Version("10.0");
            SupportsClient9 = compVersion >= new Version("6.3");
            SupportsClient8 = compVersion >= new Version("6.2");
            SupportsClient7 = compVersion >= new Version("6.1");
            SupportsClient6 = compVersion >= new Version("6.0");
            SupportsClient5 = compVersion >= new Version("6.0");
            SupportsClient4 = compVersion >= new Version("6.0");
            SupportsClient3 = compVersion >= new Version("6.0");
            SupportsClient2 = compVersion >= new Version("6.0");
            ServerSupportsUpdateSessionDisplaySettings = compVersion >= new Version("6.3");
            ClientSupportsUpdateSessionDisplaySettings = compVersion >= new Version("6.3");
            ServerSupportsReconnect = compVersion >= new Version("6.2");
            ClientSupportsReconnect = compVersion >= new Version("6.2");
        }

        /// <summary>
        /// The setters let callers change a computed flag after construction.
        /// </summary>
        internal bool SupportsClient2 { get; set; }
        internal bool SupportsClient3 { get; set; }
        internal bool SupportsClient4 { get; set; }
        internal bool SupportsClient5 { get; set; }
        internal bool SupportsClient6 { get; set; }
        internal bool SupportsClient7 { get; set; }
        internal bool SupportsClient8 { get; set; }
        internal bool SupportsClient9 { get; set; }
        internal bool SupportsClient10 { get; set; }
        internal bool ServerSupportsUpdateSessionDisplaySettings { get; set; }
        internal bool ClientSupportsUpdateSessionDisplaySettings { get; set; }
        internal bool ServerSupportsReconnect { get; set; }
        internal bool ClientSupportsReconnect { get; set; }
    }
}
