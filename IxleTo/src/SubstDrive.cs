using System.Runtime.InteropServices;
using System.Text;

namespace IxleTo
{
    /// <summary>
    /// The folders that drive letters are mapped to (subst).
    /// </summary>
    static class SubstDrive
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        const string SubstPrefix = @"\??\";

        /// <summary>
        /// The folder the drive is mapped to, e.g. "C:\Users\me\Desktop" for a drive made by subst;
        /// a device path for a drive of its own; an empty string when the letter is not in use.
        /// </summary>
        internal static string GetDriveMapping(char letter)
        {
            var target = new StringBuilder(1024);
            if (QueryDosDevice(letter + ":", target, target.Capacity) == 0)
            {
                return string.Empty;
            }
            var mapping = target.ToString();
            return mapping.StartsWith(SubstPrefix) ? mapping.Substring(SubstPrefix.Length) : mapping;
        }
    }
}
