/*
 * Reads appSettings by the enum member's name, for example EnableLogRecord, and returns the given
 * default when the key is absent.
 */
using System.Configuration;

namespace Torvoza.Kingshop.Commons
{
    public static class Common
    {
        /// <summary>
        /// 读取配置文件 appSettings，键为枚举成员名；没有则返回默认值
        /// </summary>
        public static string GetSettingsValue(ConfigSettingsEnums key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key.ToString()] ?? defaultValue;
        }
    }
}
