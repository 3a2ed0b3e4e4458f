/*
 * Encrypts strings with AES. The 256-bit key is the SHA-256 hash of Global.HostKey, so text
 * decrypts only where the same HostKey is in use. Each encryption uses a fresh random IV written
 * in front of the ciphertext, and decryption reads it back from there.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZenteTia.Util
{
    /// <summary>
    /// 설정 파일에 저장하는 비밀번호 암호화. AES-256-CBC, 결과는 IV + 암호문의 Base64.
    /// </summary>
    public class AES256
    {
        private static byte[] Key()
        {
            using (var sha = SHA256.Create())
            {
                // SHA-256 always gives 32 bytes, which makes Aes run as AES-256.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(Global.HostKey));
            }
        }

        public static string EncryptString(string plainText)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                aes.GenerateIV();
                using (var ms = new MemoryStream())
                {
                    // The IV goes into the stream before the encrypted data. The CryptoStream must
                    // be disposed, which writes the final padded block, before ms.ToArray is read.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(data, 0, data.Length);
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string DecryptString(string cipherText)
        {
            byte[] all = Convert.FromBase64String(cipherText);
            using (var aes = Aes.Create())
            {
                aes.Key = Key();
                // BlockSize is 128 bits, so the first 16 bytes are the IV. Input shorter than 16
                // bytes makes Array.Copy throw.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(all, iv, iv.Length);
                aes.IV = iv;
                using (var ms = new MemoryStream(all, iv.Length, all.Length - iv.Length))
                using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (var reader = new StreamReader(cs, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
