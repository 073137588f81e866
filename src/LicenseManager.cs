using System;
using System.Security.Cryptography;
using System.Text;

namespace MIDIController
{
    /// <summary>
    /// Reads activation codes. A code is Base64 text of a 16-byte IV followed by the AES-256-CBC
    /// (PKCS7) ciphertext of the UTF-8 plaintext "machinecode|yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public static class LicenseManager
    {
        private const int IvLength = 16;
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("MIDIController-Activation-2026!!");

        /// <summary>
        /// Returns the code's plaintext, or null when the text isn't such a code.
        /// </summary>
        public static string? Decrypt(string activationCode)
        {
            try
            {
                byte[] data = Convert.FromBase64String(activationCode);
                if (data.Length <= IvLength) return null;
                byte[] iv = new byte[IvLength];
                Array.Copy(data, iv, IvLength);

                using var aes = Aes.Create();
                aes.Key = Key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using ICryptoTransform decryptor = aes.CreateDecryptor();
                byte[] plain = decryptor.TransformFinalBlock(data, IvLength, data.Length - IvLength);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
