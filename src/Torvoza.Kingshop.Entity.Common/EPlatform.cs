/*
 * Platform IDs with fixed numbers. Each member carries a CentralParameter code, which
 * GetEnumAttribute reads.
 */
using Torvoza.Kingshop.Entity.Central;

namespace Torvoza.Kingshop.Entity.Common
{
    public enum EPlatform
    {
        [CentralParameter(PlatformCode = "youzan")]
        YouZan = 20,

        [CentralParameter(PlatformCode = "xiaodian")]
        XiaoDian = 36,

        [CentralParameter(PlatformCode = "kuaishou")]
        KuaiShou = 39
    }
}
