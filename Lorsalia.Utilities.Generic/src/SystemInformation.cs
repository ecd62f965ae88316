using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// A machine's name, domain and network adapters as WMI reports them, and the version of the
    /// running Windows.
    /// </summary>
    [Serializable]
    [RequiresBackwardCompatibility]
    [CppJsonQt]
    public class SystemInformation
    {
        public string ComputerName { get; set; }

        public string DNSHostName { get; set; }

        public string Domain { get; set; }

        public NetworkAdapter[] Adapters { get; set; }

        /// <summary>
        /// Reads Win32_ComputerSystem, and with includeAdapters the IP-enabled adapters, of host
        /// (null for this machine), connecting as user when one is given.
        /// </summary>
        public static SystemInformation GetSystemInformation(string host, string user, string password, bool includeAdapters)
        {
            var scope = SystemStatus.GetManagementScope(host, user, password);

            // Adapters starts as an empty array, so callers never get null when includeAdapters is
            // false.
            var info = new SystemInformation { Adapters = new NetworkAdapter[0] };
            using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Name, DNSHostName, Domain FROM Win32_ComputerSystem")))
            {
                // The three names are set only inside the callback, so they stay null if the query
                // yields no row.
                WmiUtils.WithManagementCollection(searcher, mo =>
                {
                    info.ComputerName = (string)mo["Name"];
                    info.DNSHostName = (string)mo["DNSHostName"];
                    info.Domain = (string)mo["Domain"];
                }, 1);
            }
            if (includeAdapters)
            {
                // Maps InterfaceIndex to AdapterTypeId. A null AdapterTypeId is stored as 0, and a
                // repeated index keeps the last value seen.
                var adapterTypes = new Dictionary<uint, ushort>();
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT InterfaceIndex, AdapterTypeId FROM Win32_NetworkAdapter")))
                {
                    WmiUtils.WithManagementCollection(searcher, mo => adapterTypes[(uint)mo["InterfaceIndex"]] = (ushort)(mo["AdapterTypeId"] ?? (ushort)0));
                }
                var adapters = new List<NetworkAdapter>();
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE")))
                {
                    WmiUtils.WithManagementCollection(searcher, mo =>
                    {
                        // A null IPAddress or IPSubnet array is read as empty, which gives an
                        // adapter with no addresses.
                        var addresses = (string[])mo["IPAddress"] ?? new string[0];
                        var subnets = (string[])mo["IPSubnet"] ?? new string[0];
                        var index = (uint)mo["InterfaceIndex"];
                        ushort adapterType;
                        // An index missing from the map leaves adapterType at 0, so that adapter
                        // also gets InterfaceType 6.
                        adapterTypes.TryGetValue(index, out adapterType);
                        // Subnets pair with addresses by position. A missing or unparsable subnet
                        // gives null, while an unparsable address makes IPAddress.Parse throw.
                        adapters.Add(new NetworkAdapter
                        {
                            Name = (string)mo["Description"],
                            DHCPEnabled = (bool)mo["DHCPEnabled"],
                            DatabasePath = (string)mo["DatabasePath"],
                            InterfaceIndex = (int)index,
                            AdapterTypeId = adapterType,
                            // AdapterTypeId 0 is Ethernet 802.3, IANA ifType 6; the rest are left 0.
                            InterfaceType = adapterType == 0 ? 6 : 0,
                            NetworkAddress = addresses.Select((a, i) => new IPAddresses
                            {
                                Address = IPAddress.Parse(a),
                                Subnet = i < subnets.Length && IPAddress.TryParse(subnets[i], out IPAddress subnet) ? subnet : null
                            }).ToArray()
                        });
                    });
                }
                info.Adapters = adapters.ToArray();
            }
            return info;
        }

        /// <summary>
        /// Field order and sizes must match the native RTL_OSVERSIONINFOEXW. szCSDVersion takes 128
        /// UTF-16 characters, which is 256 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct RTL_OSVERSIONINFOEXW
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("ntdll.dll")]
        static extern int RtlGetVersion(ref RTL_OSVERSIONINFOEXW versionInfo);

        /// <summary>
        /// The running Windows' version from RtlGetVersion, which, unlike Environment.OSVersion,
        /// is not capped by the program's manifest; off Windows, Environment.OSVersion.
        /// </summary>
        static RTL_OSVERSIONINFOEXW GetVersionInfo()
        {
            // The size field must hold the marshaled struct size before the call.
            var info = new RTL_OSVERSIONINFOEXW { dwOSVersionInfoSize = Marshal.SizeOf(typeof(RTL_OSVERSIONINFOEXW)) };
            // Off Windows, or when RtlGetVersion returns a nonzero status, only major, minor and
            // build are filled in, so the service pack stays 0.0.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || RtlGetVersion(ref info) != 0)
            {
                var version = Environment.OSVersion.Version;
                info.dwMajorVersion = version.Major;
                info.dwMinorVersion = version.Minor;
                info.dwBuildNumber = version.Build;
            }
            return info;
        }

        public static Version OsVersion(bool includeBuild)
        {
            var info = GetVersionInfo();
            // Major 10, minor 0 and build 19045 give 10.0.19045 with the build, and 10.0 without
            // it.
            return includeBuild ? new Version(info.dwMajorVersion, info.dwMinorVersion, info.dwBuildNumber) : new Version(info.dwMajorVersion, info.dwMinorVersion);
        }

        public static Version ServicePackVersion()
        {
            var info = GetVersionInfo();
            return new Version(info.wServicePackMajor, info.wServicePackMinor);
        }

        public static string OsVersionString()
        {
            return OsVersion(true).ToString();
        }
    }
}
