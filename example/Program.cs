/*
 * Runs an updater's steps from the console. It prints each encryption algorithm's output for the
 * first argument and encrypts the config file in place. When a second argument is given, it points
 * the config at that upgrade server. It then checks for updates, upgrades every Platform
 * application and prints each task's status.
 */
using System;
using System.IO;
using System.Linq;
using Encryption;
using Upgrade;

namespace Example
{
    /// <summary>
    /// An updater's work without the window: Example.exe &lt;text&gt; [upgrade server URL].
    /// Run it from the folder that holds it and TalretecConfig.xml.
    /// </summary>
    public static class Program
    {
        static void Main(string[] args)
        {
            foreach (EncryptAlgorithms algorithm in Enum.GetValues(typeof(EncryptAlgorithms)))
            {
                IEncryptUtil util = EncryptManager.GetEncryptUtil(algorithm);
                string encrypted = util.Encrypt(args[0]);
                Console.WriteLine("{0}: {1} -> {2}", algorithm, encrypted,
                    algorithm == EncryptAlgorithms.SHA ? "(hash only)" : util.Decrypt(encrypted));
            }

            EncryptionKey.encryptedConfig(Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "TalretecConfig.xml")));
            if (args.Length > 1)
            {
                // The URL must be set before Initialize, which reads it when building the list of
                // upgrade servers.
                Config.OSSUpgradeServerUrl = args[1];
                Config.Initialize("TalretecConfig.xml");
            }

            UpgradeProxy proxy = UpgradeProxy.GetInstance();
            if (!proxy.TryRefreshAppList() || proxy.GetAppList() == null)
            {
                Console.WriteLine("The upgrade check failed.");
                return;
            }

            var tasks = proxy.GetAppList().Where(app => app.Type == AppType.Platform)
                .Select(app => proxy.GenerateUpgradeTask(app, AppUpgradeTask.UpgradePart.All))
                .Where(task => task != null).ToList();
            // The tasks run synchronously, so the statuses printed below are their final results.
            proxy.EnqueueUpgradeTasks(tasks);
            Console.WriteLine("{0} app(s) to upgrade", tasks.Count);
            foreach (var task in tasks)
            {
                Console.WriteLine("{0}: {1}, {2} file(s)", task.App.ID, task.Status, task.UpgradingFilesCount);
            }
        }
    }
}
