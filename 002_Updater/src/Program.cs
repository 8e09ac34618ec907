/*
 * Processes the configuration file, then runs an upgrade and restarts the program when the upgrade
 * module was replaced.
 */
using System;
using Upgrade;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using Encryption;

namespace Updater
{
    public static class Program
    {
        public static string ActiveKey = "YOUR_ACTIVE_KEY";

        private static void Upgrade(string[] args)
        {

            AutoUpdate updater = new AutoUpdate();
            UpgradeReport report = updater.Update();
            // A None result, or an upgrade module left unchanged, keeps this process running.
            // Otherwise a new copy is started from this assembly's path and this one exits with
            // code 0.
            if (report.Result != UpgradeResult.None)
            {
                if (report.UpgradeModuleUpgraded)
                {
                    Process p = new Process();

                    p.StartInfo.FileName = typeof(Program).Assembly.Location;

                    p.Start();

                    Environment.Exit(0);
                }
            }

        }
         [STAThread]
        static void Main(string[] args)
        {
            // Resolved against the working directory, not the executable's folder.
            string configPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "TalretecConfig.xml"));
            EncryptionKey.encryptedConfig(configPath);
            Upgrade(args);
         }
    }
}
