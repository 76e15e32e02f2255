/*
 * Helpers used across the library: Json.NET serialization with default settings, string-to-long
 * conversion through ConvertService (0 when the text does not parse), lenient date parsing, and
 * reading an attribute off an enum member by reflection.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;

namespace Torvoza.Core
{
    /// <summary>
    /// 扩展方法
    /// </summary>
    public static class ExtensionMethods
    {
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static long ConvertToInt64(this string value)
        {
            return ConvertService.ConvertToInt64(value);
        }

        /// <summary>
        /// 空、空白或无法解析的文本返回 null
        /// </summary>
        public static DateTime? ToDateTimeOrNull(this string value)
        {
            DateTime result;
            // Parsing uses the current culture, so the same text may be read differently on
            // machines with other date formats.
            if (string.IsNullOrWhiteSpace(value) || !DateTime.TryParse(value, out result))
            {
                return null;
            }
            return result;
        }

        /// <summary>
        /// 枚举成员上的特性，没有则返回 null
        /// </summary>
        public static T GetEnumAttribute<T>(this Enum value) where T : Attribute
        {
            // A value with no named member has no matching field. For example, (EPlatform)99 gives
            // the text "99", so the result is null instead of an exception.
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field == null ? null : field.GetCustomAttribute<T>();
        }
    }
}
