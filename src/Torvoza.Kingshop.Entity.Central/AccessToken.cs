/*
 * Holds a token, the time it was obtained and its lifetime in milliseconds, so 7200000 means two
 * hours.
 */
using System;

namespace Torvoza.Kingshop.Entity.Central
{
    public class AccessToken
    {
        public string Token { get; set; }

        /// <summary>
        /// 有效期（毫秒）
        /// </summary>
        public long ExpiresIn { get; set; }

        public DateTime ApplyTime { get; set; }
    }
}
