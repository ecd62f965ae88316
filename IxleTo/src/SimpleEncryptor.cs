using System;
using System.Security.Cryptography;
using System.Text;

namespace IxleTo
{
    /// <summary>
    /// Symmetric encryption of text with Triple DES (8-byte blocks, so an 8-byte IV). The key is
    /// derived from the key text; the cipher text is Base64.
    /// </summary>
    class SimpleEncryptor
    {
        readonly byte[] m_Key;
        readonly byte[] m_IV;

        public SimpleEncryptor(string key, byte[] iv)
        {
            using (var sha = SHA256.Create())
            {
                m_Key = new byte[24];
                Array.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), m_Key, m_Key.Length);
            }
            m_IV = iv;
        }

        public string EncryptString(string text)
        {
            using (var des = TripleDES.Create())
            using (var encryptor = des.CreateEncryptor(m_Key, m_IV))
            {
                var plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// Throws when the text was not encrypted with this key: the padding or the UTF-8 does not
        /// check out.
        /// </summary>
        public string DecryptString(string cipherText)
        {
            using (var des = TripleDES.Create())
            using (var decryptor = des.CreateDecryptor(m_Key, m_IV))
            {
                var cipher = Convert.FromBase64String(cipherText);
                var plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                return new UTF8Encoding(false, true).GetString(plain);
            }
        }
    }
}
