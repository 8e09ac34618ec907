using System;
using Upgrade;
using System.Windows;
using Encryption;

namespace Updater
{
    /// <summary>
    /// Runs the upgrade window and turns any thrown exception into a Failed report, so
    /// callers always get a report back.
    /// </summary>
    public class AutoUpdate
    {
        /// <summary>
        ///  系统更新
        /// </summary>
        public UpgradeReport Update()
        {
            try
            {
                Config.Initialize("WangConfig.xml");
                UpgradeWindow upgradeWindow = new UpgradeWindow();
                upgradeWindow.Loaded += new RoutedEventHandler(upgradeWindow_Loaded);

                return upgradeWindow.StartUpgrade();
            }
            catch (Exception)
            {
                // UpgradeModuleUpgraded is reported false because the failure point is unknown.
                return new UpgradeReport() { Result = UpgradeResult.Failed, UpgradeModuleUpgraded = false };
            }
        }

        /// <summary>
        /// Detaches itself on first load, so it runs only once.
        /// </summary>
        void upgradeWindow_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as UpgradeWindow).Loaded -= new RoutedEventHandler(upgradeWindow_Loaded);
        }
    }
}
