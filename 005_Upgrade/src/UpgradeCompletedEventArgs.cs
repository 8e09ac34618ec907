/*
 * Immutable event arguments reporting an upgrade's result, whether the upgrade module itself was
 * upgraded (false by default), and optionally the app; all of them are set once in the
 * constructor.
 */
using System;

namespace Upgrade
{
    /// <summary>
    /// 完成后的事件参数
    /// </summary>
    public class UpgradeCompletedEventArgs : EventArgs
    {
        public UpgradeCompletedEventArgs(UpgradeResult result, bool upgradeModuleUpgraded = false, AppInfo app = null)
        {
            this.Result = result;
            this.UpgradeModuleUpgraded = upgradeModuleUpgraded;
            this.App = app;
        }

        public AppInfo App { get; private set; }

        /// <summary>
        /// 插件是否完成升级
        /// </summary>
        public bool UpgradeModuleUpgraded { get; private set; }

        public UpgradeResult Result { get; private set; }

    }
}
