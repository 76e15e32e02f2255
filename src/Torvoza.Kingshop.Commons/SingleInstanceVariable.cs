/*
 * Process-wide static API log state. The example adds one entry and sets ApiGuID to that entry's
 * ID before calling the library.
 */
using System;
using System.Collections.Generic;
using Torvoza.Kingshop.Entity;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 调用程序登记的接口日志
    /// </summary>
    public static class SingleInstanceVariable
    {
        public static List<ApiLogModel> ApiLogs = new List<ApiLogModel>();

        public static Guid ApiGuID;
    }
}
