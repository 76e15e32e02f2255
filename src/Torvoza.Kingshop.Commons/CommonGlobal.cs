/*
 * Holds one process-wide central access token; the test fixture resets it to null.
 */
using Torvoza.Kingshop.Entity.Central;

namespace Torvoza.Kingshop.Commons
{
    public static class CommonGlobal
    {
        /// <summary>
        /// 缓存的中台 token
        /// </summary>
        public static AccessToken CentralAccessToken;
    }
}
