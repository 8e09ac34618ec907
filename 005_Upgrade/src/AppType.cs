namespace Upgrade
{
    /// <summary>
    /// 应用类型，对应 AppList.xml 中 App 的 Type 属性
    /// </summary>
    public enum AppType
    {
        Platform,
    }
}
