/*
 * Builds and checks the pieces of a signature string: a second-precision UTC date format and its
 * parser, and an uppercase hex MD5 digest of the concatenated fields plus a key, accepted only for
 * version "1.0".
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Lorsalia.Utilities.Generic
{
    public static class ConnectAccessSharedUtils
    {
        public static string BlazeSignDateEncode(DateTime time)
        {
            // Converts to UTC before formatting, so 10:00 local at UTC+2 becomes "…T08:00:00"; no
            // zone suffix or fractional seconds are written.
            return time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss");
        }

        public static DateTime BlazeSignDateDecode(string time)
        {
            try
            {
                // The result is labelled UTC without conversion, and any parse failure becomes an
                // ApplicationException quoting the input.
                return DateTime.SpecifyKind(DateTime.Parse(time), DateTimeKind.Utc);
            }
            catch
            {
                throw new ApplicationException(string.Format("Cannot parse '{0}' as a date", time));
            }
        }

        public static string BlazeSign(string version, string key, string username, string fullAddress, string alternateShell, DateTime expirationTime)
        {
            DebuggingNoTranslate.AlwaysAssertNoStack(version == "1.0", "Unsupported version '{0}'", version);

            // A MinValue expiration adds nothing, so a signature without expiry hashes only the
            // three strings and the key.
            string data = username + fullAddress + alternateShell + (expirationTime == DateTime.MinValue ? "" : BlazeSignDateEncode(expirationTime));

            data += key;

            using MD5 md5 = MD5.Create();
            var bytes = UTF8Encoding.UTF8.GetBytes(data);
            var hash = md5.ComputeHash(bytes);
            StringBuilder sBuilder = new StringBuilder();
            // Each byte becomes two uppercase hex digits, so the 16-byte MD5 digest yields 32
            // characters.
            for (int i = 0; i < hash.Length; i++)
                sBuilder.Append(hash[i].ToString("X2"));

            return sBuilder.ToString();
        }
    }
}
