/*
 * Holds two string constants and encrypts a text file in place with AES keyed by configKey, but
 * only when the file's text contains "Configuration".
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace Encryption
{
    public class EncryptionKey
    {
        public const String configKey = "<CONFIG_KEY>";
        public const String systemDBPWD = "<SYSTEM_DB_PASSWORD>";


        public static void encryptedConfig(string path)
        {
            string content = string.Empty; //获得明文
            using (StreamReader sr = new StreamReader(path))

            {

                content = sr.ReadToEnd();

            }
          
            // The match is case-sensitive and acts as a guard: once encrypted, the bytes normally
            // no longer contain that word, so a second call leaves the file unchanged.
            if (content.IndexOf("Configuration") > -1)
            {

                using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))

                {
                    byte[] data = Encoding.UTF8.GetBytes(content);
                    // The string constructor pads or cuts configKey to 32 bytes. The file then
                    // holds raw ciphertext, not Base64, so it must be read back with
                    // Decrypt(byte[]).
                    AES aes = new AES(configKey);
                    data = aes.Encrypt(data); 
                    fs.Seek(0, SeekOrigin.Begin);

                    // OpenOrCreate keeps old content, so the length is cleared to leave only the
                    // ciphertext.
                    fs.SetLength(0);

                    fs.Write(data, 0, data.Length);
                }
            }
        }
    }

}
