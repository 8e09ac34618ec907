namespace Upgrade
{
    /// <summary>
    /// 升级结果的报告对象 
    /// </summary>
    public class UpgradeReport
    {
        /// <summary>
        /// 升级结果
        /// </summary>
        public UpgradeResult Result { get; set; }

        /// <summary>
        /// 升级模块本身是否完成升级
        /// </summary>
        public bool UpgradeModuleUpgraded { get; set; }
    }
}
