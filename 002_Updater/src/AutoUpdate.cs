/*
 * Runs one upgrade pass through an UpgradeWindow and returns its UpgradeReport. Any exception is
 * caught and turned into a Failed report with no module upgrade, so callers always get a report.
 */
using System;
using Encryption;

using Upgrade;


namespace Updater
{
    public class AutoUpdate
    {
        public UpgradeReport Update()
        {
                    
            try
            {

                var upgradeWindow = new UpgradeWindow();
                upgradeWindow.Loaded += new System.Windows.RoutedEventHandler(upgradeWindow_Loaded);


                return upgradeWindow.StartUpgrade();
            }
            catch (Exception)
            {

                return new UpgradeReport() { Result = UpgradeResult.Failed, UpgradeModuleUpgraded = false };
            }
        }


        private void upgradeWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var upgradeWindow = sender as UpgradeWindow;
            // Detaches itself, so this handler runs at most once per window.
            upgradeWindow.Loaded -= upgradeWindow_Loaded;

        }
    }
}
