/*
 * Holds one shop account row as Common.GetApiInfo reads it from KS2_ShopAccount.
 */
namespace Torvoza.Kingshop.Api.Interface
{
    /// <summary>
    /// 店铺账号
    /// </summary>
    public class ApiInfo
    {
        public string RealUserId { get; set; }

        public string PlatformCode { get; set; }
    }
}
