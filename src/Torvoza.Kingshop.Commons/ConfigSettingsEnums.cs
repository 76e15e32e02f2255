namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 配置文件 appSettings 的键
    /// </summary>
    public enum ConfigSettingsEnums
    {
        /// <summary>
        /// 是否记录中台请求日志
        /// </summary>
        EnableLogRecord
    }
}
