/*
 * Walks WMI result sets so that every returned object is disposed, and defines serializable
 * records for time zone, logical drive, network adapter, processor and operating system version
 * data. The three WithManagementCollection overloads all funnel into the collection overload. The
 * class overload enumerates the class's instances, and the searcher overload runs the query and
 * also returns the result count. OperatingSystemVersion turns major, minor, product type and
 * bitness into named release checks and minimum-release checks.
 */
using System;
using System.CodeDom;
using System.IO.IsolatedStorage;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Lorsalia.Utilities.Generic
{
    public static class WmiUtils
    {
        public static void WithManagementCollection(
            ManagementClass mc, Action<ManagementObject> action, int take = int.MaxValue)
        {
            using (var mos = mc.GetInstances())
                WithManagementCollection(mos, action, take);
        }

        /// <summary>
        /// Count is read before the objects are walked and disposed, and it reports every result,
        /// not how many objects the action handled when take limits it.
        /// </summary>
        public static int WithManagementCollection(
            ManagementObjectSearcher searcher, Action<ManagementObject> action, int take = int.MaxValue)
        {
            using (var mos = searcher.Get())
            {
                var count = mos.Count;
                WithManagementCollection(mos, action, take);
                return count;
            }
        }

        /// <summary>
        /// Every object is disposed, including those past take and those that follow a failure.
        /// Once the action throws, it is not called again for the remaining objects, and the first
        /// exception is rethrown after the loop ends. Example: take 2 over five objects runs the
        /// action on the first two and disposes all five.
        /// </summary>
        public static void WithManagementCollection(
            ManagementObjectCollection collection,
            Action<ManagementObject> action, int take = int.MaxValue)
        {
            Exception exception = null;
            var index = 0;
            foreach (ManagementObject mo in collection)
                try
                {
                    if (exception == null && index < take)
                    {
                        action(mo);
                        index++;
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                finally
                {
                    mo.Dispose();
                }
            if (exception != null)
                throw exception;
        }
    }

    // https://msdn.microsoft.com/en-us/library/ms725481.aspx
    [Serializable]
    [RequiresBackwardCompatibility]
    [CppJsonQt]
    public class TimezoneInfo
    {
        public string StandardName { get; set; }

        public int MinuteOffset { get; set; }
    }

    // https://msdn.microsoft.com/en-us/library/aa394515.aspx
    [Serializable]
    [RequiresBackwardCompatibility]
    [CppJsonQt]
    public class LogicalDrive
    {
        public string Name { get; set; }

        public DriveTypes DriveType { get; set; }

        public ulong Size { get; set; }

        public ulong FreeSpace { get; set; }

        public string FileSystem { get; set; }
    }

    [Serializable]
    [RequiresBackwardCompatibility]
    [CppJsonQt]
    public class IPAddresses
    {
        public IPAddress Address { get; set; }

        public IPAddress Subnet { get; set; }
    }

    // https://msdn.microsoft.com/en-us/library/aa394216.aspx
    [Serializable]
    [RequiresBackwardCompatibility]
    [CppJsonQt]
    public class NetworkAdapter
    {
        /// <summary>
        /// Each entry pairs one address with its subnet value.
        /// </summary>
        public IPAddresses[] NetworkAddress { get; set; }

        public bool DHCPEnabled { get; set; }

        public string Name { get; set; }

        public string DatabasePath { get; set; }

        public int InterfaceIndex { get; set; }

        public int InterfaceType { get; set; }

        public int AdapterTypeId { get; set; }
    }

    [Serializable]
    [RequiresBackwardCompatibility]
    [CppJsonQt]
    public class Processor
    {
        public string Name { get; set; } // https://msdn.microsoft.com/en-us/library/aa394373.aspx

        public uint Speed { get; set; } // Clock speed (MHz)

        public string Architecture { get; set; }
    }

    // https://msdn.microsoft.com/en-us/library/windows/desktop/ms724358.aspx
    [Serializable]
    [RequiresBackwardCompatibility]
    [CppJsonQt]
    public class OperatingSystemVersion
    {
        /// <summary>
        /// Values compared against ProductType; the checks below use only VER_NT_WORKSTATION and
        /// treat any other value as a server release.
        /// </summary>
        public const int VER_NT_WORKSTATION = 1;
        public const int VER_NT_DOMAIN_CONTROLLER = 2;
        public const int VER_NT_SERVER = 3;

        public uint ServicePackMajor { get; set; }

        public uint ServicePackMinor { get; set; }

        public uint Major { get; set; }

        public uint Minor { get; set; }

        public uint Type { get; set; }

        public uint ProductType { get; set; }

        public bool Is64bit { get; set; }

        public uint Build { get; set; } // 5.2=3790(2003);5.1=2600(xp);5.0=2195(2k);6.0=6000(2008);6.1=7600(7);6.2=9200(2012 || 8)

        public string Description { get; set; }

        // Win2000 v5.0
        public bool IsWindows2000
        {
            get { return this.Major == 5 && this.Minor == 0; }
        }

        // WinXP v5.1 OR WinXP_x64 v5.2 && ProductType=1
        public bool IsWindowsXP
        {
            get
            {
                // Version 5.2 counts as XP only for a 64-bit workstation, and IsWindows2003 is its
                // exact complement within 5.2, so for 5.2 exactly one of the two is true. Example:
                // 5.2 with ProductType 1 and Is64bit false gives IsWindowsXP false and
                // IsWindows2003 true.
                return (this.Major == 5 && this.Minor == 1) ||
                       (this.Major == 5 && this.Minor == 2 && this.ProductType == VER_NT_WORKSTATION && this.Is64bit);
            }
        }

        // Win2003 v5.2 && ProductType!=1
        public bool IsWindows2003
        {
            get
            {
                return this.Major == 5 && this.Minor == 2 &&
                       !(this.Major == 5 && this.Minor == 2 && this.ProductType == VER_NT_WORKSTATION &&
                         this.Is64bit);
            }
        }

        // Win7 v6.1 && ProductType=1
        public bool IsWindows7
        {
            get { return this.Major == 6 && this.Minor == 1 && this.ProductType == VER_NT_WORKSTATION; }
        }

        // Win2008R2 v6.1 && ProductType!=1
        public bool IsWindows2008R2
        {
            get { return this.Major == 6 && this.Minor == 1 && !(this.ProductType == VER_NT_WORKSTATION); }
        }

        // WinVista v6.0 && ProductType=1
        public bool IsWindowsVista
        {
            get { return this.Major == 6 && this.Minor == 0 && this.ProductType == VER_NT_WORKSTATION; }
        }

        // Win2008 v6.0 && ProductType!=1
        public bool IsWindows2008
        {
            get { return this.Major == 6 && this.Minor == 0 && !(this.ProductType == VER_NT_WORKSTATION); }
        }

        // Win8 v6.2 && ProductType=1
        public bool IsWindows8
        {
            get { return this.Major == 6 && this.Minor == 2 && this.ProductType == VER_NT_WORKSTATION; }
        }

        // Win2012 v6.2 && ProductType!=1
        public bool IsWindows2012
        {
            get { return this.Major == 6 && this.Minor == 2 && !(this.ProductType == VER_NT_WORKSTATION); }
        }

        // Win8.1 v6.3 && ProductType=1
        public bool IsWindows81
        {
            get { return this.Major == 6 && this.Minor == 3 && this.ProductType == VER_NT_WORKSTATION; }
        }

        // Win2012R2 v6.3 && ProductType!=1
        public bool IsWindows2012R2
        {
            get { return this.Major == 6 && this.Minor == 3 && !(this.ProductType == VER_NT_WORKSTATION); }
        }

        // Win10 v10.0 && ProductType=1
        public bool IsWindows10
        {
            get { return this.Major == 10 && this.Minor == 0 && this.ProductType == VER_NT_WORKSTATION; }
        }

        // Win2016 v10.0 && ProductType!=1
        public bool IsWindows2016
        {
            get { return this.Major == 10 && this.Minor == 0 && !(this.ProductType == VER_NT_WORKSTATION); }
        }

        public bool IsWindows2008orUP
        {
            // Depends on Major alone, so workstation releases such as 6.0 with ProductType 1 also
            // pass.
            get { return this.Major >= 6; }
        }

        public bool IsWindows7orUP
        {
            // A Major of 7 or more covers any later major release; within major 6 the minor must
            // be at least 1. Example: 10.0 is true through the Major check, while 6.0 is false.
            get { return IsWindows7 || this.Major >= 7 || (this.Major == 6 && this.Minor >= 1); }
        }

        public bool IsWindows8orUP
        {
            // Same shape as IsWindows7orUP but with the minor threshold at 2, so 6.1 is false and
            // 6.3 is true.
            get { return IsWindows8 || this.Major >= 7 || (this.Major == 6 && this.Minor >= 2); }
        }

        public Version Version
        {
            // Built from Major and Minor only, so build and revision stay undefined and
            // comparisons depend on these two parts alone.
            get { return new Version((int)this.Major, (int)this.Minor); }
        }

        public bool IsWindows81orUP
        {
            // Compares against a two-part version, so 6.3 itself counts: Version(6,3) equals it
            // and Version(10,0) is greater.
            get { return this.Version >= new Version("6.3"); }
        }
    }
}
