/*
 * Encrypts and decrypts strings with TripleDES, taking the key from a SHA-1 hash of the passphrase
 * cut to the key size. Text is UTF-16 encoded before encryption and returned as Base64, and
 * DecryptString expects that same form. The IV is derived the same way from a fixed input, so
 * instances with the same passphrase produce the same ciphertext for the same text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Upgrade
{
    internal class Encrypt
    {
        private TripleDESCryptoServiceProvider _tripledes = new TripleDESCryptoServiceProvider();

        private SHA1CryptoServiceProvider _sha = new SHA1CryptoServiceProvider();

        public Encrypt(string key)
        {
            _tripledes.Key = truncateHash(key, _tripledes.KeySize / 8);
            _tripledes.IV = truncateHash("", _tripledes.BlockSize / 8);
        }

        /// <summary>
        /// SHA-1 gives 20 bytes. The default 192-bit key needs 24, so the whole hash is copied and
        /// the last 4 bytes stay zero; the 8-byte IV takes only the first 8 hash bytes.
        /// </summary>
        private byte[] truncateHash(string key, int length)
        {
            byte[] keyBytes = Encoding.Unicode.GetBytes(key);
            byte[] hash = _sha.ComputeHash(keyBytes);
            byte[] truncateHash = new byte[length];
            if (hash.Length <= length)
            {
                hash.CopyTo(truncateHash, 0);
            }
            else
            {
                for (int i = 0; i < truncateHash.Length; i++)
                {
                    truncateHash[i] = hash[i];
                }
            }

            return truncateHash;
        }

        public string EncryptString(string txt)
        {
            try
            {
                byte[] inputByteArray = Encoding.Unicode.GetBytes(txt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, _tripledes.CreateEncryptor(), CryptoStreamMode.Write);

                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();

                return Convert.ToBase64String(ms.ToArray());
            }
            catch
            {
                return "";
            }

        }

        public string DecryptString(string txt)
        {
            try
            {
                // Null or empty input returns null, while any decoding or decryption failure
                // returns an empty string, so callers can get two different empty results.
                if (string.IsNullOrEmpty(txt))
                {
                    return null;
                }
                byte[] bs = Convert.FromBase64String(txt);
                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, _tripledes.CreateDecryptor(), CryptoStreamMode.Write);

                cs.Write(bs, 0, bs.Length);
                cs.FlushFinalBlock();

                return Encoding.Unicode.GetString(ms.ToArray());
            }
            catch
            {
                return "";
            }
        }
    }
}
