/*
 * Lenient conversions that fall back instead of throwing. ToBool accepts only what bool.TryParse
 * accepts, which is "true" or "false" in any case with surrounding whitespace, so "1" gives the
 * default. JsonToAnonymousType returns the template for blank, malformed, mismatched or "null"
 * JSON.
 */
using System;
using Newtonsoft.Json;

namespace Torvoza.Kingshop.Commons
{
    public static class UstomConvert
    {
        public static bool ToBool(string value, bool defaultValue)
        {
            bool result;
            return bool.TryParse(value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// 按模板的匿名类型反序列化；文本为空或无法转换时返回模板本身
        /// </summary>
        public static T JsonToAnonymousType<T>(string json, T template)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return template;
            }
            try
            {
                T result = JsonConvert.DeserializeAnonymousType(json, template);
                return result != null ? result : template;
            }
            catch (Exception)
            {
                return template;
            }
        }
    }
}
