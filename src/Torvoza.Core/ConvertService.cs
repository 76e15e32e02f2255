/*
 * Turns loosely typed values, such as database scalars and Json.NET tokens, into strings and
 * integers using the invariant culture. Both integer converters go through ConvertToString and
 * return 0 for anything that does not parse.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Torvoza.Core
{
    /// <summary>
    /// 类型转换
    /// </summary>
    public static class ConvertService
    {
        /// <summary>
        /// null、DBNull、JSON null 转为空串，其余取值的文本
        /// </summary>
        public static string ConvertToString(object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            if (value is JValue jValue)
            {
                // A JValue is unwrapped so its underlying value is formatted with the invariant
                // culture; for example, a double 1.5 gives "1.5".
                return jValue.Value == null ? "" : Convert.ToString(jValue.Value, CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        public static int ConvertToInt(object value)
        {
            int result;
            // For example, "42" gives 42 and " 7 " gives 7, because NumberStyles.Integer allows
            // surrounding whitespace and a sign. "4.2", an empty string and any value outside int
            // range give 0.
            return int.TryParse(ConvertToString(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static long ConvertToInt64(object value)
        {
            long result;
            return long.TryParse(ConvertToString(value), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }
    }
}
