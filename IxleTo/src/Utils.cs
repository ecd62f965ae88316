/*
 * Byte array helpers. Combine concatenates arrays in argument order and skips nulls in both the
 * size count and the copy, so Combine(a, null, b) returns a followed by b. AllocateAndFill copies
 * size bytes starting at sourceIndex into a new array and throws when the range runs past the
 * source.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace IxleTo
{
    static class Utils
    {
        public static byte[] Combine(params byte[][] arrays)
        {
            byte[] combined = new byte[arrays.Sum(a => a == null ? 0 : a.Length)];
            int offset = 0;
            foreach (byte[] array in arrays)
            {
                if (array != null)
                {
                    Buffer.BlockCopy(array, 0, combined, offset, array.Length);
                    offset += array.Length;
                }
            }
            return combined;
        }

        public static byte[] AllocateAndFill(byte[] sourceArray, int sourceIndex, int size)
        {
            byte[] destinationArray = new byte[size];
            Array.Copy(sourceArray, sourceIndex, destinationArray, 0, size);
            return destinationArray;
        }

        /// <summary>
        /// A Guid's 16 bytes always encode to 24 Base64 characters ending in ==.
        /// </summary>
        public static string EncodeTo64(Guid guid)
        {
            return System.Convert.ToBase64String(guid.ToByteArray());
        }
    }
}
