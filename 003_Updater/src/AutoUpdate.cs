using System;
using Upgrade;
using System.Windows;
namespace Updater
{
    public class AutoUpdate
    {
        public UpgradeReport Update()
        {
            // Any exception while creating the window or upgrading becomes a Failed report, so the
            // caller always gets a report.
            try
            {
                Config.Initialize("WangConfig.xml");
                UpgradeWindow window = new UpgradeWindow();
                window.Loaded += new RoutedEventHandler(upgradeWindow_Loaded);
                return window.StartUpgrade();
            }
            catch (Exception)
            {
                return new UpgradeReport() { Result = UpgradeResult.Failed, UpgradeModuleUpgraded = false };
            }
        }

        /// <summary>
        /// Detaches itself on the first Loaded event, so it runs at most once per window.
        /// </summary>
        void upgradeWindow_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as UpgradeWindow).Loaded -= new RoutedEventHandler(upgradeWindow_Loaded);
        }
    }
}
