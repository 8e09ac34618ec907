/*
 * Encrypts with a public key imported once from a CSP blob in the static constructor, and decrypts
 * with a private key loaded lazily on the first Decrypt call. GetPrivateKey first searches the
 * local machine's personal certificate store by serial number. If that fails, it falls back to a
 * PFX file found by probing several directories, opened with a password obtained by AES-decrypting
 * a stored string through EncryptManager. Both keys live in static fields shared by all instances.
 * Load failures are written to the console rather than thrown, so Decrypt raises its own exception
 * when no key was found.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO;
using System.Reflection;

namespace Encryption
{
    public class RSA : IEncryptUtil
    {
        /// <summary>
        /// 私钥认证序列号
        /// </summary>
        private const string SerialNumber = "88 9d 8b 3d 36 14 f9 83 4f 91 4f 50 cb 6e ef 31";

        private const string PublicKeyString = "BgIAAACkAABSU0ExAAQAAAEAAQChOcooNfNeYqVpz8Brk0gIt5loATz3bMRqvO92rXmTjS1Ay/FEmYGuESDpUqu+L7fwhxrsolZl8Qk5SihTWCBitDd6rCnYapXTZgddjVo6RpBV0KNdh8WKcL23McLWdV4WWAmRcTtzgzxQyPoPm3m960XY8bFI89a1q789JJzjvw==";

        private static RSACryptoServiceProvider PublicKey = null;
        /// <summary>
        /// Stays null until a load succeeds, so every Decrypt call retries loading after a failure.
        /// </summary>
        private static RSACryptoServiceProvider PrivateKey = null;
        private static object lockObj = new object();

        static RSA()
        {
            PublicKey = new RSACryptoServiceProvider();
            PublicKey.ImportCspBlob(Convert.FromBase64String(PublicKeyString));
        }

        private static void GetPrivateKey()
        {
            // Once a key is loaded, later calls return here without touching the store or the
            // file.
            if (PrivateKey != null) return;

            try
            {
                lock (lockObj)
                {
                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);
                    // The final false argument includes certificates that do not pass validation.
                    X509Certificate2Collection findCollection = store.Certificates.Find(X509FindType.FindBySerialNumber, SerialNumber, false);
                    if (findCollection != null && findCollection.Count > 0)
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        // Only the first match is used. The cast gives null when the certificate
                        // has no private key or the key is not an RSACryptoServiceProvider, which
                        // lets the file fallback run.
                        PrivateKey = findCollection[0].PrivateKey as RSACryptoServiceProvider;
                        Console.WriteLine(string.Format("加载私钥耗时：{0} ms", sw.ElapsedMilliseconds));
                    }
                    store.Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("从系统加载私钥异常，原因：" + e.Message);
            }

            // Runs when the store had no match, the cast gave null, or the store search threw.
            if (PrivateKey == null)
            {
                try
                {
                    lock (lockObj)
                    {
                        string pfxFileName = "Encrypt.pfx";
                        // Probes in order: application base, current directory, entry assembly
                        // folder, executing assembly folder, and finally the bare name resolved
                        // against the current directory.
                        string path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, pfxFileName));
                        if (!File.Exists(path))
                        {
                            path = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, pfxFileName));
                        }
                        if (!File.Exists(path))
                        {
                            Assembly assembly = Assembly.GetEntryAssembly();
                            // GetEntryAssembly can return null, for example when called from
                            // unmanaged code, so that probe is skipped.
                            if (assembly != null)
                            {
                                path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(assembly.Location), pfxFileName));
                            }
                        }
                        if (!File.Exists(path))
                        {
                            Assembly assembly = Assembly.GetExecutingAssembly();
                            if (assembly != null)
                            {
                                path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(assembly.Location), pfxFileName));
                            }
                        }

                        if (!File.Exists(path))
                        {
                            path = Path.GetFullPath(pfxFileName);
                        }

                        // The PFX password comes from a default-keyed AES instance, so it depends
                        // on AES's built-in key and IV. A missing file or wrong password throws
                        // into the catch below.
                        X509Certificate2 cert = new X509Certificate2(path, EncryptManager.GetEncryptUtil(EncryptAlgorithms.AES).Decrypt("eKGJlutZrxEGAy9FrnGQlJ1y3LWE8KpDAfdH8es+xt74NMLXn+gkHfBYImbYPBlc"));
                        if (cert != null)
                        {
                            PrivateKey = cert.PrivateKey as RSACryptoServiceProvider;
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(string.Format("加载私钥文件失败，路径：{0}，原因：{1}", Path.GetFullPath("Encrypt.pfx"), e.Message));
                }
            }
        }

        public string Encrypt(string data)
        {
            // Uses PKCS#1 v1.5 padding (false means no OAEP), so input is limited to the modulus
            // size minus 11 bytes, for example 117 bytes for a 1024-bit key. Longer input throws.
            return Convert.ToBase64String(PublicKey.Encrypt(Encoding.UTF8.GetBytes(data), false));
        }

        public byte[] Encrypt(byte[] data)
        {
            return PublicKey.Encrypt(data, false);
        }

        public string Decrypt(string data)
        {
            // Loads the private key on demand, and a missing key becomes an exception instead of a
            // null dereference.
            GetPrivateKey();
            if (PrivateKey == null)
            {
                throw new Exception("未能找到解密私钥");
            }

            // The padding flag must match Encrypt, since both use PKCS#1 v1.5.
            return Encoding.UTF8.GetString(PrivateKey.Decrypt(Convert.FromBase64String(data), false));
        }

        public byte[] Decrypt(byte[] data)
        {
            GetPrivateKey();
            if (PrivateKey == null)
            {
                throw new Exception("未能找到解密私钥");
            }

            return PrivateKey.Decrypt(data, false);
        }
    }
}
