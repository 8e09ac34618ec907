/*
 * Offers the same encrypt and decrypt pair as the AES class, but with DESCryptoServiceProvider in
 * ECB mode and an 8-byte key. The key and IV come from static fields decoded once, or the key is
 * built from a string while the shared IV is kept. Every call makes its own provider and
 * transform, writes the whole input through a CryptoStream and returns the flushed buffer. The
 * string overloads add UTF-8 and Base64 conversion around the byte logic.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Encryption
{
    public class DES : IEncryptUtil
    {
        private static byte[] EncryptKey = null;
        private static byte[] EncryptIV = null;

        private byte[] Key = null;
        private byte[] IV = null;

        static DES()
        {
            EncryptKey = Convert.FromBase64String("HMMEDO33BdE=");
            EncryptIV = Convert.FromBase64String("5IjGHGqTqHuaff4prjyMGg==");
        }

        public DES()
        {
            Key = DES.EncryptKey;
            IV = DES.EncryptIV;
        }

        public DES(string key)
        {
            Key = new byte[8];
            // Uses the same padding and truncation as AES but to 8 bytes: "secret" becomes its 6
            // bytes plus 2 spaces, and "password1" keeps only "password".
            Array.Copy(Encoding.UTF8.GetBytes(key.PadRight(Key.Length)), Key, Key.Length);
            IV = DES.EncryptIV;
        }

        public string Encrypt(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);

            using (MemoryStream msEncrypt = new MemoryStream())
            {
                // ECB encrypts each 8-byte block on its own with no chaining between blocks. The
                // mode must match in the decrypt methods for round trips to work.
                var c = new DESCryptoServiceProvider(); c.Mode = CipherMode.ECB;
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, c.CreateEncryptor(Key, IV), CryptoStreamMode.Write))
                {
                    csEncrypt.Write(bytes, 0, bytes.Length);
                    // With the default PKCS7 padding, output grows to the next multiple of 8: 10
                    // input bytes give 16, and 8 give 16.
                    csEncrypt.FlushFinalBlock();

                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }

        public byte[] Encrypt(byte[] data)
        {
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                var c = new DESCryptoServiceProvider(); c.Mode = CipherMode.ECB;
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, c.CreateEncryptor(Key, IV), CryptoStreamMode.Write))
                {
                    csEncrypt.Write(data, 0, data.Length);
                    csEncrypt.FlushFinalBlock();

                    return msEncrypt.ToArray();
                }
            }
        }

        public string Decrypt(string data)
        {
            // Expects Base64 produced by Encrypt(string); other text throws FormatException.
            byte[] bytes = Convert.FromBase64String(data);

            using (MemoryStream msDecrypt = new MemoryStream())
            {
                var c = new DESCryptoServiceProvider(); c.Mode = CipherMode.ECB;
                //使用给定的密钥和初始化向量创建对称解密器对象。
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, c.CreateDecryptor(Key, IV), CryptoStreamMode.Write))
                {
                    csDecrypt.Write(bytes, 0, bytes.Length);
                    // Padding is verified and removed here, so ciphertext from a different key
                    // usually fails at this call.
                    csDecrypt.FlushFinalBlock();

                    return Encoding.UTF8.GetString(msDecrypt.ToArray());
                }
            }
        }

        public byte[] Decrypt(byte[] data)
        {
            using (MemoryStream msDecrypt = new MemoryStream())
            {
                // Uses the same ECB setting as the encrypt side, so bytes from Encrypt(byte[])
                // come back unchanged.
                var c = new DESCryptoServiceProvider(); c.Mode = CipherMode.ECB;
                //使用给定的密钥和初始化向量创建对称解密器对象。
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, c.CreateDecryptor(Key, IV), CryptoStreamMode.Write))
                {
                    csDecrypt.Write(data, 0, data.Length);
                    csDecrypt.FlushFinalBlock();

                    return msDecrypt.ToArray();
                }
            }
        }
    }
}
