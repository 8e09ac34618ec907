/*
 * Encrypts and decrypts strings and byte arrays with Rijndael through a CryptoStream, using a key
 * and IV held by each instance. The static constructor decodes one shared key and IV from Base64
 * once. The parameterless constructor reuses both, while the string constructor builds a 32-byte
 * key from text and keeps the shared IV. Each call creates a fresh transform over a MemoryStream,
 * writes the whole input, flushes the final block and returns the buffer. The string overloads
 * differ only in the UTF-8 and Base64 conversions at either end.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Encryption
{
    public class AES : IEncryptUtil
    {
        private static byte[] EncryptKey = null;
        private static byte[] EncryptIV = null;

        /// <summary>
        /// The parameterless constructor points this at the static array itself, so every default
        /// instance shares the same key bytes.
        /// </summary>
        private byte[] Key = null;
        private byte[] IV = null;

        static AES()
        {
            EncryptKey = Convert.FromBase64String("bmU3VxX+mZw7ANIrNa0JzvgTv4vZ9NqLNW4bC9OyM7w=");
            EncryptIV = Convert.FromBase64String("5IjGHGqTqHuaff4prjyMGg==");
        }

        public AES()
        {
            Key = AES.EncryptKey;
            IV = AES.EncryptIV;
        }

        public AES(string key)
        {
            Key = new byte[32];
            // Pads the text with spaces to at least 32 characters and copies the first 32 UTF-8
            // bytes, so longer keys are cut. For "abc" the key is those 3 bytes followed by 29
            // spaces, and a null key throws on PadRight.
            Array.Copy(Encoding.UTF8.GetBytes(key.PadRight(Key.Length)), Key, Key.Length);
            IV = AES.EncryptIV;
        }

        public string Encrypt(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);

            using (MemoryStream msEncrypt = new MemoryStream())
            {
                // Rijndael.Create() keeps its default CBC mode, PKCS7 padding and 16-byte block,
                // and the 32-byte key length selects the 256-bit variant.
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, Rijndael.Create().CreateEncryptor(Key, IV), CryptoStreamMode.Write))
                {
                    csEncrypt.Write(bytes, 0, bytes.Length);
                    // The padded last block is written only here, so output grows to the next
                    // multiple of 16: 5 input bytes give 16, and 16 give 32.
                    csEncrypt.FlushFinalBlock();

                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }

        public byte[] Encrypt(byte[] data)
        {
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, Rijndael.Create().CreateEncryptor(Key, IV), CryptoStreamMode.Write))
                {
                    csEncrypt.Write(data, 0, data.Length);
                    csEncrypt.FlushFinalBlock();

                    return msEncrypt.ToArray();
                }
            }
        }

        public string Decrypt(string data)
        {
            // Input must be Base64 text such as Encrypt(string) returns, otherwise
            // FromBase64String throws FormatException.
            byte[] bytes = Convert.FromBase64String(data);

            using (MemoryStream msDecrypt = new MemoryStream())
            {
                //使用给定的密钥和初始化向量创建对称解密器对象。
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, Rijndael.Create().CreateDecryptor(Key, IV), CryptoStreamMode.Write))
                {
                    csDecrypt.Write(bytes, 0, bytes.Length);
                    // Decryption also runs in write mode: ciphertext goes in and plaintext
                    // collects in msDecrypt. Padding is checked and stripped here, so a wrong key
                    // or damaged data usually throws a CryptographicException at this point.
                    csDecrypt.FlushFinalBlock();

                    return Encoding.UTF8.GetString(msDecrypt.ToArray());
                }
            }
        }

        public byte[] Decrypt(byte[] data)
        {
            using (MemoryStream msDecrypt = new MemoryStream())
            {
                //使用给定的密钥和初始化向量创建对称解密器对象。
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, Rijndael.Create().CreateDecryptor(Key, IV), CryptoStreamMode.Write))
                {
                    csDecrypt.Write(data, 0, data.Length);
                    csDecrypt.FlushFinalBlock();

                    return msDecrypt.ToArray();
                }
            }
        }
    }
}
