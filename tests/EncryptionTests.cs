/*
 * Tests the encryption helpers: AES and DES round trips with the built-in key and with
 * passphrases, algorithm selection in EncryptManager, SHA hashing and RSA round trips. It also
 * checks that config encryption leaves a file without a Configuration root alone.
 */
using System;
using System.IO;
using System.Text;
using Encryption;
using Xunit;

namespace Security.Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// Includes 0 and 255 so that the byte round trips cover both ends of the range.
        /// </summary>
        private static readonly byte[] Bytes = { 0, 1, 2, 250, 255, 7 };

        [Fact]
        public void AesAndDesRoundTripWithBuiltInKeyAndPassphrase()
        {
            // Each util is checked with non-ASCII text and with raw bytes.
            var utils = new IEncryptUtil[] { new AES(), new AES("passphrase"), new DES(), new DES("pass") };
            foreach (var util in utils)
            {
                string cipher = util.Encrypt("升级 config");
                Assert.NotEqual("升级 config", cipher);
                Assert.Equal("升级 config", util.Decrypt(cipher));
                Assert.Equal(Bytes, util.Decrypt(util.Encrypt(Bytes)));
            }
            // A passphrase changes the ciphertext, and decrypting with the wrong passphrase
            // throws.
            Assert.NotEqual(new AES().Encrypt("x"), new AES("passphrase").Encrypt("x"));
            Assert.NotEqual(new DES().Encrypt("x"), new DES("pass").Encrypt("x"));
            Assert.ThrowsAny<Exception>(() => new AES("other").Decrypt(new AES("passphrase").Encrypt("x")));
        }

        [Fact]
        public void EncryptManagerPicksEachAlgorithmAndRsaDefault()
        {
            Assert.IsType<AES>(EncryptManager.GetEncryptUtil(EncryptAlgorithms.AES));
            Assert.IsType<DES>(EncryptManager.GetEncryptUtil(EncryptAlgorithms.DES));
            Assert.IsType<SHA>(EncryptManager.GetEncryptUtil(EncryptAlgorithms.SHA));
            // Called without an argument, GetEncryptUtil returns RSA.
            Assert.IsType<RSA>(EncryptManager.GetEncryptUtil());
        }

        [Fact]
        public void ShaHashesAndCannotDecrypt()
        {
            var sha = EncryptManager.GetEncryptUtil(EncryptAlgorithms.SHA);
            // A fixed expected digest for "abc" checks the hash itself, not only its length.
            Assert.Equal("qZk+NkcGgWq6PiVxeFDCbJzQ2J0=", sha.Encrypt("abc"));
            // The byte overload returns the raw 20-byte digest.
            Assert.Equal(20, sha.Encrypt(Bytes).Length);
            Assert.Throws<NotSupportedException>(() => sha.Decrypt("qZk+NkcGgWq6PiVxeFDCbJzQ2J0="));
        }

        [Fact]
        public void RsaDecryptsWithThePrivateKeyFromEncryptPfx()
        {
            var rsa = EncryptManager.GetEncryptUtil();
            string cipher = rsa.Encrypt("私钥 text");
            Assert.Equal("私钥 text", rsa.Decrypt(cipher));
            Assert.Equal(Bytes, rsa.Decrypt(rsa.Encrypt(Bytes)));
        }

        [Fact]
        public void EncryptedConfigLeavesAFileWithoutConfigurationAsItIs()
        {
            // A file without a Configuration root keeps exactly the same text.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PlainNotes.xml");
            File.WriteAllText(path, "<Notes>nothing to hide</Notes>");
            EncryptionKey.encryptedConfig(path);
            Assert.Equal("<Notes>nothing to hide</Notes>", File.ReadAllText(path));
            File.Delete(path);
        }
    }
}
