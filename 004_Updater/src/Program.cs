using System;
using Upgrade;
using System.Windows;
using System.IO;
using System.Diagnostics;
using Encryption;


namespace Updater
{
    public static class Program
    {
        public static string ActiveKey = "YOUR_ACTIVE_KEY";
        static bool Upgrade(string[] args)
        {
            // 系统升级
            AutoUpdate autoUpdate = new AutoUpdate();
            return autoUpdate.Update().Result == UpgradeResult.Accomplished;
        }

        /// <summary>
        /// 程序入口
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string curDirectory = Environment.CurrentDirectory;
            // Both config paths resolve against the working directory, not the executable's
            // directory.
            string configPath = Path.GetFullPath(Path.Combine(curDirectory,"WangConfig.xml"));
            //加密本地文件
            EncryptionKey.encryptedConfig(configPath);
            string path = Path.GetFullPath(Path.Combine(curDirectory, "ServerConfig.xml"));
            if (File.Exists(path))
            {
                EncryptionKey.encryptedConfig(path);
            }
            
            // Encryption runs before the upgrade, so it happens even when the upgrade fails.
            bool updated = Upgrade(args);
            if (updated)
            {
                //updater has updated, restart application
                ProcessStartInfo si = new ProcessStartInfo();
                // The client is resolved beside this assembly, not the working directory. It is
                // started only when the result is Accomplished.
                si.FileName = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "DORVINORClient.exe");
                Process p = new Process();
                p.StartInfo = si;
                p.Start();
            }
        }
    }
}
