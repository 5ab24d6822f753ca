// Clients.BeInTouch stand-in: AES-256-CBC (PKCS7) with base64 key, iv and text, as the BiT stand-in server encrypts.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Clients.BeInTouch.Helpers
{
    public static class Cryptography
    {
        public static string Decrypt(string text, string key, string iv)
        {
            var bytes = Convert.FromBase64String(text);
            using (var aes = Create(key, iv))
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(bytes, 0, bytes.Length));
        }

        private static Aes Create(string key, string iv)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Convert.FromBase64String(key);
            aes.IV = Convert.FromBase64String(iv);
            return aes;
        }
    }
}
