namespace Upgrade
{
    /// <summary>
    /// 升级结果
    /// </summary>
    public enum UpgradeResult
    {
        /// <summary>
        /// 无结果
        /// </summary>
        None,

        /// <summary>
        /// 已完成
        /// </summary>
        Accomplished,

        /// <summary>
        /// 失败
        /// </summary>
        Failed,

        /// <summary>
        /// 用户取消
        /// </summary>
        Canceled,
    }
}
