/*
 * Computes a file's MD5 hash as an uppercase hex string without dashes, opening the file read-only
 * while letting others keep writing to it. Any failure, such as a missing file, yields an empty
 * string instead of an exception.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace Upgrade
{
    public class MD5
    {
        public static string GetFileMD5(string pathName)
        {

            string md5 = "";
            FileStream fileStream = null;
            MD5CryptoServiceProvider md5Loader = new MD5CryptoServiceProvider();
            try
            {
                //查找映像文件签名 
                fileStream = new FileStream(pathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] md5Hash = md5Loader.ComputeHash(fileStream);
                fileStream.Close();
                md5 = BitConverter.ToString(md5Hash).Replace("-", "");
            }
            catch (Exception)
            {
            }
            finally
            {
                fileStream?.Close();
            }
            return md5;
        }
    }

}
