using System.Diagnostics;
using System.IO;
using System.Reflection;
using Encryption;

namespace Updater
{
    public static class Program
    {
        public static string ActiveKey = "ACTIVE_KEY_PLACEHOLDER";
        private static bool Upgrade(string[] args)
        {
            AutoUpdate update = new AutoUpdate();
            // Only an Accomplished result counts as success; any other result, including the Failed
            // report from a caught exception, keeps the main application from starting.
            return update.Update().Result == global::Upgrade.UpgradeResult.Accomplished;
        }

        [System.STAThread()]
        static void Main(string[] args)
        {
            // The config file is processed before the upgrade runs, and its path comes from the
            // current directory.
            EncryptionKey.encryptedConfig(Path.GetFullPath(Path.Combine(System.Environment.CurrentDirectory, "WangConfig.xml")));
            if (Upgrade(args))
            {
                Process process = new Process();
                // The main executable is looked up beside this assembly, not in the current
                // directory.
                process.StartInfo.FileName = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "汽配旺旺.exe");
                process.Start();
            }
        }
    }
}
