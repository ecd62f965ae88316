using System;
using System.Security.Cryptography;
using System.Text;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Reads data that a blaze file carries as a .rdp file carries its password.
    /// </summary>
    internal static class RdpDataProvider
    {
        /// <summary>
        /// Turns the hex of DPAPI-protected UTF-16 text back into the text. Only the Windows user
        /// who protected it can do this.
        /// </summary>
        internal static string RdpData(string hex)
        {
            var protectedData = new byte[hex.Length / 2];
            for (int i = 0; i < protectedData.Length; i++)
            {
                protectedData[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            var data = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            return Encoding.Unicode.GetString(data).TrimEnd('\0');
        }
    }
}
