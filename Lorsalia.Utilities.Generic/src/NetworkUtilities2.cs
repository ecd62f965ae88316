/*
 * Resolves and classifies host names and IP addresses for the local machine and remote hosts, and
 * converts objects to and from JSON with support for IPAddress and IPEndPoint. Lookups go through
 * thin DNS wrappers, and GetIpAddresses answers local names from addresses cached at type
 * initialization; IsLocalHost, IsSameHost and the address-ranking methods build on it. The
 * HostIdentifyingInfo overloads turn a SystemInformation record or a name or address into a host
 * name and a preferred address, the older ones via DNS and the New ones via the adapter addresses
 * the record lists. Host and port strings are split and joined with IPv6 brackets, and most
 * network methods run inside a Timed.Block scope named after the method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lorsalia.Utilities.Generic
{
    public static class NetworkUtilities2
    {
        /// <summary>
        /// Fully qualified local name, filled by the first GetHostFQDN call and reused afterwards;
        /// null means it has not been computed yet.
        /// </summary>
        private static string s_LocalHostFQDN = null;

        /// <summary>
        /// Computed once at type initialization; static initializers run in text order, so this
        /// field must stay above s_LocalHostIpAddresses, which would otherwise be resolved from a
        /// null name.
        /// </summary>
        private static string s_localHostName = DnsGetHostName();

        /// <summary>
        /// Local addresses resolved once at type initialization; GetIpAddresses returns this same
        /// array for every name IsLocalHost accepts without DNS.
        /// </summary>
        private static IPAddress[] s_LocalHostIpAddresses = DnsGetHostAddresses(s_localHostName);

        public static string DnsGetHostName()
        {
            using (Timed.Block("DnsGetHostName"))
            {
                return Dns.GetHostName();
            }
        }

        /// <summary>
        /// Appends '.' plus the IPGlobalProperties domain to the host name unless the name already
        /// ends with it, so host 'web01' and domain 'corp.example' give 'web01.corp.example', and
        /// 'web01.corp.example' is kept as is.
        /// </summary>
        public static string GetHostFQDN()
        {
            if (s_LocalHostFQDN == null)
            {
                string domainSuffix = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string hostName = Dns.GetHostName();

                domainSuffix = "." + domainSuffix;
                if (!hostName.EndsWith(domainSuffix))
                {
                    hostName += domainSuffix;
                }
                s_LocalHostFQDN = hostName;
            }
            return s_LocalHostFQDN;
        }

        public static IPAddress[] DnsGetHostAddresses(string hostname)
        {
            using (Timed.Block("DnsGetHostAddresses"))
            {
                return Dns.GetHostAddresses(hostname);
            }
        }

        /// <summary>
        /// Both DnsGetHostEntry overloads forward to Dns.GetHostEntry under the same timing label,
        /// so lookup exceptions reach the caller.
        /// </summary>
        public static IPHostEntry DnsGetHostEntry(string host)
        {
            using (Timed.Block("DnsGetHostEntry"))
            {
                return Dns.GetHostEntry(host);
            }
        }

        public static IPHostEntry DnsGetHostEntry(IPAddress ip)
        {
            using (Timed.Block("DnsGetHostEntry"))
            {
                return Dns.GetHostEntry(ip);
            }
        }

        /// <summary>
        /// Never lets a SocketException out: names IsLocalHost accepts without DNS return the
        /// cached local array, an unresolvable name returns an empty array, and other failures
        /// become a TranslationException that carries the input.
        /// </summary>
        public static IPAddress[] GetIpAddresses(string ipAddressOrHostname)
        {
            using (Timed.Block("GetIpAddresses"))
            {
                // useDns is false because the DNS branch of IsLocalHost calls IsSameHost, which
                // calls back into this method; with DNS enabled here the calls would recurse
                // without end.
                if (IsLocalHost(ipAddressOrHostname, useDns: false))
                {
                    return s_LocalHostIpAddresses;
                }
                try
                {
                    return DnsGetHostAddresses(ipAddressOrHostname);
                }
                catch (SocketException)
                {
                    // Callers such as IsSameHost and GetPreferredIpAddress treat this empty array
                    // as no match or no address.
                    return new IPAddress[0];
                }
                catch (Exception inner)
                {
                    throw new TranslationException(
                        TranslatableMessage.Create(
                            UtilityException.ExceptionOnHostAddressLessThanGreaterThan, ipAddressOrHostname ?? "null"),
                        inner);
                }
            }
        }

        public static bool IsLocalHost(string ipAddressOrHostname, bool useDns = true)
        {
            using (Timed.Block("IsLocalHost"))
            {
                return Regex.IsMatch(ipAddressOrHostname, @"^127[.]\d{1,3}[.]\d{1,3}[.]\d{1,3}$")
                    || ipAddressOrHostname.Equals("localhost", StringComparison.InvariantCultureIgnoreCase)
                    || ipAddressOrHostname.Equals(s_localHostName, StringComparison.InvariantCultureIgnoreCase)
                    || (useDns && IsSameHost(ipAddressOrHostname, s_localHostName));
            }
        }

        /// <summary>
        /// Returns the text after the first dot of the host part, or null for an IP literal or a
        /// name without a dot. Ports are stripped first, so 'web01.corp.example:8080' gives
        /// 'corp.example' and 'web01' gives null.
        /// </summary>
        public static string GetHostDomain(string hostname)
        {
            using (Timed.Block("GetHostDomain"))
            {
                hostname = ParseHost(hostname);
                IPAddress ip;
                if (IPAddress.TryParse(hostname, out ip))
                {
                    return null;
                }

                // Regex.Match takes the leftmost dot, so only the first label is removed.
                var m = Regex.Match(hostname, @"[.](.*)$");
                return m.Success ? m.Groups[1].Value : null;
            }
        }

        /// <summary>
        /// Determines whether the specified values represent the same host.
        /// The values can be host names or IP addresses.
        /// </summary>
        /// <param name="ipAddressOrHostname1">The first ipAddressOrHostname.</param>
        /// <param name="ipAddressOrHostname2">The second ipAddressOrHostname.</param>
        /// <returns>
        /// 	<c>true</c> if [is same host] [the specified IP address or hostname1]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSameHost(string ipAddressOrHostname1, string ipAddressOrHostname2)
        {
            using (Timed.Block("IsSameHost"))
            {
                // Case-insensitive equality skips DNS entirely; it also makes two null inputs
                // count as the same host.
                if (string.Equals(ipAddressOrHostname1, ipAddressOrHostname2, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
                // A single null cannot match, and returning here keeps null away from
                // GetIpAddresses.
                if ((ipAddressOrHostname1 == null) || (ipAddressOrHostname2 == null))
                {
                    return false;
                }

                var host1IpAddresses = GetIpAddresses(ipAddressOrHostname1);
                var host2IpAddresses = GetIpAddresses(ipAddressOrHostname2);
                // A name that cannot be resolved counts as a different host rather than an error.
                if ((host1IpAddresses.Length == 0) || (host2IpAddresses.Length == 0))
                {
                    return false;
                }

                // Any shared address is enough, so two names whose address lists overlap in one
                // entry count as the same host.
                foreach (IPAddress host1Address in host1IpAddresses)
                {
                    foreach (IPAddress host2Address in host2IpAddresses)
                    {
                        if (host1Address.Equals(host2Address))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the domain-qualified name of the localhost machine.
        /// </summary>
        public static string LocalhostDomainQualifiedName()
        {
            using (Timed.Block("LocalhostDomainQualifiedName"))
            {
                return DnsGetHostEntry(String.Empty).HostName.ToLower();
            }
        }

        /// <summary>
        /// Resolves through GetIpAddresses and ranks with GetPreferredIpAddress, so an unresolvable
        /// name yields null and local names use the cached local addresses.
        /// </summary>
        public static IPAddress GetPreferredIpViaDns(string hostOrIp)
        {
            using (Timed.Block("GetPreferredIpViaDns"))
            {
                return GetPreferredIpAddress(GetIpAddresses(hostOrIp));
            }
        }

        /// <summary>
        /// If one exists, returns the first IPv4 address that isn’t Loopback, preferring addresses outside the checked private ranges.
        /// Otherwise, returns the first IPv6 address that isn’t Loopback, link-local, multicast or Teredo, preferring non-site-local ones.
        /// </summary>
        /// <param name="entries">The addresses to choose from.</param>
        /// <returns>The IP.</returns>
        public static IPAddress GetPreferredIpAddress(IPAddress[] entries)
        {
            using (Timed.Block("GetPreferredIpAddress"))
            {
                IPAddress best = null;
                IPAddress bestSecondary = null;
                IPAddress bestIPv6Normal = null;
                IPAddress bestIPv6Secondary = null;
                // An empty array returns null; a null array throws from the foreach.
                foreach (IPAddress address in entries)
                {
                    if (IPAddress.IsLoopback(address))
                    {
                        continue;
                    }
                    // Only InterNetwork and InterNetworkV6 addresses are ranked; addresses of any
                    // other family fall through both branches and are ignored.
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        var bytes = address.GetAddressBytes();
                        if ((bytes[0] == 192 && bytes[1] == 168) || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) || bytes[0] == 10)
                        {
                            bestSecondary = bestSecondary ?? address;
                            continue;
                        }
                        best = best ?? address;
                    }
                    else if (address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (address.IsIPv6LinkLocal || address.IsIPv6Multicast || address.IsIPv6Teredo)
                        {
                            continue;
                        }
                        if (address.IsIPv6SiteLocal)
                        {
                            bestIPv6Secondary = bestIPv6Secondary ?? address;
                            continue;
                        }
                        bestIPv6Normal = bestIPv6Normal ?? address;
                    }
                }
                // This will appear in order starting from the top we want
                return best ?? bestSecondary ?? bestIPv6Normal ?? bestIPv6Secondary;
            }
        }

        private static IPAddress DetermineIpAddress(string host, string ipAddressOrName)
        {
            using (Timed.Block("DetermineIpAddress"))
            {
                try
                {
                    if ((!String.IsNullOrWhiteSpace(ipAddressOrName)))
                    {
                        try
                        {
                            IPAddress addr;
                            // A literal bypasses ranking, so a loopback or private literal is
                            // returned even though GetPreferredIpAddress would skip or demote it.
                            if (IPAddress.TryParse(ipAddressOrName, out addr))
                            {
                                return addr;
                            }
                        }
                        catch { }
                    }

                    // addresses stays null when ipAddressOrName is blank or its lookup throws, and
                    // the check below treats that like an empty result.
                    IPAddress[] addresses = null;
                    try
                    {
                        if ((!String.IsNullOrWhiteSpace(ipAddressOrName)))
                        {
                            addresses = DnsGetHostAddresses(ipAddressOrName);
                        }
                    }
                    catch { }
                    if (addresses == null || addresses.Length == 0)
                    {
                        addresses = DnsGetHostAddresses(host);
                    }

                    return GetPreferredIpAddress(addresses);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Chooses from the adapter addresses listed in sysInfo rather than DNS: the first
        /// non-loopback IPv4 address wins, then the first usable non-site-local IPv6 address, then
        /// a site-local one. Because ExternallyAccessibleIpAddresses puts adapters of the
        /// Ethernet-named interface type first, their IPv4 addresses take precedence. Any exception
        /// returns null.
        /// </summary>
        private static IPAddress NewDetermineIpAddress(SystemInformation sysInfo, string host)
        {
            using (Timed.Block("NewDetermineIpAddress"))
            {
                try
                {
                    IPAddress best = null;
                    IPAddress bestIPv6Normal = null;
                    IPAddress bestIPv6SiteLocal = null;
                    foreach (IPAddress address in ExternallyAccessibleIpAddresses(sysInfo))
                    {
                        if (IPAddress.IsLoopback(address))
                        {
                            continue;
                        }
                        if (address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            best = best ?? address;
                            continue;
                        }
                        if (address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            if (address.IsIPv6LinkLocal || address.IsIPv6Multicast || address.IsIPv6Teredo)
                            {
                                continue;
                            }
                            if (address.IsIPv6SiteLocal)
                            {
                                // The site-local IPv6 address is tried last.
                                bestIPv6SiteLocal = bestIPv6SiteLocal ?? address;
                                continue;
                            }
                            bestIPv6Normal = bestIPv6Normal ?? address;
                        }
                    }
                    return best ?? bestIPv6Normal ?? bestIPv6SiteLocal;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reverse-resolves ip through DnsGetHostEntry and returns its HostName, turning any lookup
        /// failure into null.
        /// </summary>
        private static string DetermineHostName(IPAddress ip)
        {
            using (Timed.Block("DetermineHostName"))
            {
                try
                {
                    IPHostEntry entry = DnsGetHostEntry(ip);
                    if (entry != null)
                    {
                        return entry.HostName;
                    }
                    return null;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reports ComputerName as the host name and DNSHostName + '.' + Domain as the qualified
        /// name, so 'web01' and 'corp.example' give 'web01.corp.example'; the address comes from
        /// passing ComputerName to the other overload, whose own host name output is discarded.
        /// </summary>
        public static bool NewHostIdentifyingInfo(
            SystemInformation sysInfo,
            out string domainQualifiedHostName,
            out string hostName,
            out IPAddress ipAddress)
        {
            using (Timed.Block("NewHostIdentifyingInfo"))
            {
                hostName = sysInfo.ComputerName;
                domainQualifiedHostName = sysInfo.DNSHostName + "." + sysInfo.Domain;
                string dummy;
                return NewHostIdentifyingInfo(sysInfo, hostName, out dummy, out ipAddress);
            }
        }

        /// <summary>
        /// Classifies hostOrIp with Uri.CheckHostName: Unknown, which includes null or empty input,
        /// returns false with both outputs null; a name returns true with an address from sysInfo's
        /// adapters even if none was found; an IP literal returns true with a reverse-resolved name
        /// that may be null.
        /// </summary>
        public static bool NewHostIdentifyingInfo(
            SystemInformation sysInfo,
            string hostOrIp,
            out string hostName,
            out IPAddress ipAddress)
        {
            using (Timed.Block("NewHostIdentifyingInfo"))
            {
                hostName = null;
                ipAddress = null;

                var hostNameType = Uri.CheckHostName(hostOrIp);
                if (hostNameType == UriHostNameType.Unknown)
                {
                    return false;
                }


                // IsLocalHost runs with DNS enabled inside this branch, so any name sharing an
                // address with the local machine is replaced by the cached host name.
                if (hostNameType == UriHostNameType.Dns || hostNameType == UriHostNameType.Basic)
                {
                    // It's a host name
                    if (IsLocalHost(hostOrIp))
                    {
                        // Create a non-loopback name for localhost
                        hostName = s_localHostName;
                    }
                    else
                    {
                        hostName = hostOrIp;
                    }

                    // The result is true even when this address is null, unlike the DNS-based
                    // HostIdentifyingInfo, which fails in that case.
                    ipAddress = NewDetermineIpAddress(sysInfo, hostName);

                    return true;
                }

                // It's an IP address (probably)
                ipAddress = IPAddress.Parse(hostOrIp);
                // A loopback literal is replaced by the local host name and handled by the
                // DNS-based HostIdentifyingInfo with no preferred address, so this branch can
                // still return false.
                if (IPAddress.IsLoopback(ipAddress))
                {
                    return HostIdentifyingInfo(s_localHostName, out hostName, out ipAddress, null);
                }

                hostName = DetermineHostName(ipAddress);

                return true;
            }
        }

        /// <summary>
        /// Flattens the addresses of each adapter in sysInfo into one list, keeping each adapter's
        /// addresses together and in their order. Adapters whose InterfaceType equals the constant
        /// are inserted at the front, so adapters E1 (that type), W (another type) and E2 (that
        /// type) give E2's addresses, then E1's, then W's. Nothing is filtered, so loopback and
        /// link-local addresses stay for callers to skip.
        /// </summary>
        public static List<IPAddress> ExternallyAccessibleIpAddresses(SystemInformation sysInfo)
        {
            using (Timed.Block("ExternallyAccessibleIpAddresses"))
            {
                List<IPAddress> result = new List<IPAddress>();
                foreach (NetworkAdapter adapter in sysInfo.Adapters)
                {
                    List<IPAddress> adapterIpAddresses = new List<IPAddress>();
                    foreach (IPAddresses address in adapter.NetworkAddress)
                    {
                        adapterIpAddresses.Add(address.Address);
                    }

                    const int EthernetInterfaceType = 6;
                    if (adapter.InterfaceType == EthernetInterfaceType)
                    {
                        result.InsertRange(0, adapterIpAddresses);
                    }
                    else
                    {
                        result.AddRange(adapterIpAddresses);
                    }
                }
                return result;
            }
        }

        // We need to return the IP for this Host as seen by the given hostname
        // Return null if we don't know
        public static IPAddress BestHostIpAddress(string hostname, string ipAddressOrName)
        {
            using (Timed.Block("BestHostIpAddress"))
            {
                string domainQualifiedHostName, computerName;
                IPAddress best;
                // The boolean result is discarded. When the record's names classify as host names,
                // a parsable ipAddressOrName comes back directly from DetermineIpAddress, so it
                // wins over addresses of hostname.
                HostIdentifyingInfo(SystemInformation.GetSystemInformation(hostname, null, null, true), out domainQualifiedHostName, out computerName, out best, ipAddressOrName);
                return best;
            }
        }

        /// <summary>
        /// Tries the domain-qualified name DNSHostName + '.' + Domain first and retries with
        /// ComputerName only when that attempt returns false. hostName and domainQualifiedHostName
        /// come from the record either way, and ipAddress is whatever the last attempt produced.
        /// </summary>
        public static bool HostIdentifyingInfo(
            SystemInformation sysInfo,
            out string domainQualifiedHostName,
            out string hostName,
            out IPAddress ipAddress,
            string ipAddressOrName)
        {
            using (Timed.Block("HostIdentifyingInfo"))
            {
                hostName = sysInfo.ComputerName;
                domainQualifiedHostName = sysInfo.DNSHostName + "." + sysInfo.Domain;
                string dummy;

                var ret = HostIdentifyingInfo(domainQualifiedHostName, out dummy, out ipAddress, ipAddressOrName);
                if (!ret)
                {
                    ret = HostIdentifyingInfo(hostName, out dummy, out ipAddress, ipAddressOrName);
                }
                return ret;
            }
        }

        /// <summary>
        /// Works like the hostOrIp overload of NewHostIdentifyingInfo, with local names mapped the
        /// same way, except that a name's address comes from DetermineIpAddress using
        /// ipAddressOrName and the call succeeds only if an address is found; an IP literal is
        /// reverse-resolved and succeeds even when no name comes back.
        /// </summary>
        public static bool HostIdentifyingInfo(
            string hostOrIp,
            out string hostName,
            out IPAddress ipAddress,
            string ipAddressOrName)
        {
            using (Timed.Block("HostIdentifyingInfo"))
            {
                hostName = null;
                ipAddress = null;

                var hostNameType = Uri.CheckHostName(hostOrIp);
                if (hostNameType == UriHostNameType.Unknown)
                {
                    return false;
                }

                if (hostNameType == UriHostNameType.Dns || hostNameType == UriHostNameType.Basic)
                {
                    // It's a host name
                    if (IsLocalHost(hostOrIp))
                    {
                        // Create a non-loopback name for localhost
                        hostName = s_localHostName;
                    }
                    else
                    {
                        hostName = hostOrIp;
                    }

                    ipAddress = DetermineIpAddress(hostName, ipAddressOrName);
                    return ipAddress != null;
                }

                // It's an IP address (probably)
                ipAddress = IPAddress.Parse(hostOrIp);
                if (IPAddress.IsLoopback(ipAddress))
                {
                    // The recursive call receives a name, so it takes the name branch or returns
                    // false and cannot reach this line again.
                    return HostIdentifyingInfo(s_localHostName, out hostName, out ipAddress, ipAddressOrName);
                }

                hostName = DetermineHostName(ipAddress);

                return true;
            }
        }

        /// <summary>
        /// Checks for the Software\Wow6432Node subkey under HKEY_LOCAL_MACHINE, on the local
        /// registry or through the remote registry for other hosts, and reports through isLocal
        /// which one was used. Exceptions from opening the remote base key or the subkey propagate
        /// to the caller.
        /// </summary>
        public static bool Is64BitOperatingSystem(string hostname, out bool isLocal)
        {
            using (Timed.Block("Is64BitOperatingSystem"))
            {
                if (IsLocalHost(hostname))
                {
                    isLocal = true;
                }
                else
                {
                    isLocal = false;
                }

                using (var key = isLocal ? Registry.LocalMachine : RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, hostname))
                {
                    using (var subKey = key.OpenSubKey(@"Software\Wow6432Node"))
                    {
                        // If the subkey exists it means the OS is 64-bit and native 32 bit dlls and exe's will run under Wow6432Node
                        return subKey != null;
                    }
                }
            }
        }

        /// <summary>
        /// Same check as the other overload, discarding isLocal.
        /// </summary>
        public static bool Is64BitOperatingSystem(string hostname)
        {
            using (Timed.Block("Is64BitOperatingSystem"))
            {
                bool dummy;
                return Is64BitOperatingSystem(hostname, out dummy);
            }
        }

        /// <summary>
        /// Keeps an explicit port, otherwise adds defaultPort, and brackets bare IPv6 literals:
        /// with 443, 'web01' becomes 'web01:443', 'web01:80' stays, and '::1' fails both port
        /// patterns and becomes '[::1]:443'.
        /// </summary>
        public static string AddDefaultPort(string hostOrIp, int defaultPort)
        {
            using (Timed.Block("AddDefaultPort"))
            {
                string host;
                int port;
                ParseHostAndPort(hostOrIp, defaultPort, out host, out port);
                return CombineHostAndPort(host, port);
            }
        }

        /// <summary>
        /// Returns only the host part; the default port 0 passed down is dropped along with the
        /// parsed port.
        /// </summary>
        public static string ParseHost(string hostOrIpWithOptionalPort)
        {
            using (Timed.Block("ParseHost"))
            {
                int dummy;
                ParseHostAndPort(hostOrIpWithOptionalPort, 0, out hostOrIpWithOptionalPort, out dummy);
                return hostOrIpWithOptionalPort;
            }
        }

        /// <summary>
        /// defaultPort is 1 so that input without a port passes the range check; an explicit port
        /// must be 1 to 65535, so 'web01:0' and 'web01:70000' are rejected, and a host
        /// Uri.CheckHostName calls Unknown fails whatever the port.
        /// </summary>
        public static bool IsValidHostOrIpWithOptionalPort(string hostOrIpWithOptionalPort)
        {
            if (string.IsNullOrEmpty(hostOrIpWithOptionalPort))
            {
                return false;
            }

            string host;
            int port;
            ParseHostAndPort(hostOrIpWithOptionalPort, 1, out host, out port);

            return Uri.CheckHostName(host) != UriHostNameType.Unknown
                && (port > 0)
                && (port <= 65535);
        }

        public static void ParseHostAndPort(string hostOrIpWithOptionalPort, int defaultPort, out string host, out int port)
        {
            using (Timed.Block("ParseHostAndPort"))
            {
                Match m = Regex.Match(hostOrIpWithOptionalPort, @"^\[(.*)\]:(\d+)$"); // IPv6
                if (m.Success)
                {
                    host = m.Groups[1].Value;
                    port = int.Parse(m.Groups[2].Value);
                    return;
                }
                m = Regex.Match(hostOrIpWithOptionalPort, @"^([^:]+):(\d+)$"); // hostname or IPv4
                if (m.Success)
                {
                    host = m.Groups[1].Value;
                    port = int.Parse(m.Groups[2].Value);
                    return;
                }
                // Not proper IPv6 or hostname or IPv4
                host = hostOrIpWithOptionalPort;
                port = defaultPort;
            }
        }

        /// <summary>
        /// IPv4 literals and names get ':port' appended directly, while an IPv6 literal is wrapped
        /// in brackets unless the text already starts and ends with them, so the address's colons
        /// stay separable from the port.
        /// </summary>
        public static string CombineHostAndPort(string hostOrIp, int port)
        {
            using (Timed.Block("CombineHostAndPort"))
            {
                IPAddress ip;
                if (IPAddress.TryParse(hostOrIp, out ip))
                {
                    if ((ip.AddressFamily == AddressFamily.InterNetwork) || (hostOrIp.StartsWith("[") && hostOrIp.EndsWith("]")))
                    {
                        return hostOrIp + ":" + port;
                    }
                    return "[" + hostOrIp + "]:" + port;
                }
                return hostOrIp + ":" + port;
            }
        }

        /// <summary>
        /// IPv6 addresses are bracketed with any '%' scope suffix dropped, so fe80::1%12 gives
        /// '[fe80::1]'; other families keep their ToString form.
        /// </summary>
        public static string Ipv6ShortString(IPAddress addr)
        {
            using (Timed.Block("Ipv6ShortString"))
            {
                string answer = addr.ToString();
                if (addr.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    int percentIndex = answer.IndexOf('%');
                    if (percentIndex == -1)
                    {
                        return "[" + answer + "]";
                    }
                    return "[" + answer.Substring(0, percentIndex) + "]";
                }
                return answer;
            }
        }

        /// <summary>
        /// Produces indented JSON with both converters registered, so IPAddress values appear as
        /// strings and IPEndPoint values as objects with Address and Port.
        /// </summary>
        public static string ObjectToString<T>(T obj)
        {
            var jsonSerializerSettings = new JsonSerializerSettings();
            jsonSerializerSettings.Converters.Add(new IPAddressConverter());
            jsonSerializerSettings.Converters.Add(new IPEndPointConverter());
            jsonSerializerSettings.Formatting = Formatting.Indented;
            return JsonConvert.SerializeObject(obj, jsonSerializerSettings);
        }
     
        /// <summary>
        /// MissingMemberHandling.Error makes any JSON property without a matching member fail, and
        /// every deserialization failure is rethrown as an ApplicationException quoting the whole
        /// input text.
        /// </summary>
        public static T StringToObject<T>(string text)
        {
            var jsonSerializerSettings = new JsonSerializerSettings();
            jsonSerializerSettings.MissingMemberHandling = MissingMemberHandling.Error;
            jsonSerializerSettings.Converters.Add(new IPAddressConverter());
            jsonSerializerSettings.Converters.Add(new IPEndPointConverter());

            try
            {
                return JsonConvert.DeserializeObject<T>(text, jsonSerializerSettings);
            }
            catch (Exception exc)
            {
                throw new ApplicationException(string.Format("text was '{0}'", text), exc);
            }
        }

        /// <summary>
        /// Reads the stream to its end as UTF-8, then deserializes exactly as StringToObject does.
        /// Disposing the StreamReader also disposes content, so the caller cannot use the stream
        /// afterwards.
        /// </summary>
        public static T StreamToObject<T>(Stream content)
        {
            string json;
            using (var streamReader = new StreamReader(content, Encoding.UTF8))
            {
                json = streamReader.ReadToEnd();
            }

            var jsonSerializerSettings = new JsonSerializerSettings();
            jsonSerializerSettings.MissingMemberHandling = MissingMemberHandling.Error;
            jsonSerializerSettings.Converters.Add(new IPAddressConverter());
            jsonSerializerSettings.Converters.Add(new IPEndPointConverter());
            try
            {
                return JsonConvert.DeserializeObject<T>(json, jsonSerializerSettings);
            }
            catch (Exception exc)
            {
                throw new ApplicationException(string.Format("text was '{0}'", json), exc);
            }
        }

        /// <summary>
        /// Writes an IPAddress as its string form and reads it back with IPAddress.Parse, so a
        /// malformed string fails with FormatException.
        /// </summary>
        public class IPAddressConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return (objectType == typeof(IPAddress));
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var ip = (IPAddress)value;
                writer.WriteValue(ip.ToString());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var jt = JToken.Load(reader);

                return IPAddress.Parse(jt.Value<string>());
            }
        }

        public class IPEndPointConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return (objectType == typeof(IPEndPoint));
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var endpoint = (IPEndPoint)value;
                writer.WriteStartObject();
                writer.WritePropertyName("Address");
                // Address is written through the serializer rather than WriteValue, so a
                // registered IPAddressConverter formats it.
                serializer.Serialize(writer, endpoint.Address);
                writer.WritePropertyName("Port");
                writer.WriteValue(endpoint.Port);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var jsonObject = JObject.Load(reader);
                // Reading also goes through the serializer so the same converter parses Address;
                // Port must be present and convertible to int.
                var ip = jsonObject["Address"].ToObject<IPAddress>(serializer);
                var port = jsonObject["Port"].Value<int>();
                return new IPEndPoint(ip, port);
            }
        }
    }
}
