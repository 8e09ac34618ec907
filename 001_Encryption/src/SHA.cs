/*
 * Wraps SHA-1 hashing in the IEncryptUtil shape: Encrypt returns a 20-byte digest (as Base64 text
 * for strings), and both Decrypt overloads throw because a hash cannot be reversed.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Encryption
{
    public class SHA : IEncryptUtil
    {
        static SHA()
        {
        }

        public string Encrypt(string data)
        {
            // Creates a new SHA1 on each call. For "abc", the 3 UTF-8 bytes hash to 20 bytes,
            // which become a 28-character Base64 string.
            return Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        public byte[] Encrypt(byte[] data)
        {
            return SHA1.Create().ComputeHash(data);
        }

        public string Decrypt(string data)
        {
            // Callers that get this object from EncryptManager must not call Decrypt.
            throw new NotSupportedException();
        }

        public byte[] Decrypt(byte[] data)
        {
            throw new NotSupportedException();
        }
    }
}
