using System;
using System.IO;
using System.Security.Cryptography;

namespace JalmeRix.Crypto
{
    /// <summary>
    /// Symmetric AES pair shared with the sign-in server: the login seed and the enrollment user
    /// name travel encrypted with the key kept here. The IV is random and leads the cipher text.
    /// </summary>
    public static class Crypto
    {
        private static readonly byte[] Key =
        {
            0x4a, 0x61, 0x6c, 0x6d, 0x65, 0x52, 0x69, 0x78, 0x2d, 0x73, 0x65, 0x65, 0x64, 0x2d, 0x6b, 0x65,
            0x79, 0x2d, 0x32, 0x35, 0x36, 0x2d, 0x62, 0x69, 0x74, 0x73, 0x2d, 0x41, 0x45, 0x53, 0x21, 0x21
        };

        public static byte[] Encrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var stream = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    return output.ToArray();
                }
            }
        }

        public static byte[] Decrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                }
            }
        }

        /// <summary>
        /// A random non-negative id; a new one makes every older poll of LoginView outdated.
        /// </summary>
        public static long PseudoRandom()
        {
            byte[] bytes = new byte[8];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToInt64(bytes, 0) & long.MaxValue;
        }
    }
}
