/*
 * Stores the JSON sent for a safe-log row. The UPDATE only touches an existing row, so an unknown
 * logID changes nothing and raises no error; the row has to be inserted beforehand.
 */
using Microsoft.Data.Sqlite;
using Torvoza.Common.Dal;

namespace Torvoza.Kingshop.Dal.Safe
{
    /// <summary>
    /// 安全日志
    /// </summary>
    public class KS2_SafeLog
    {
        /// <summary>
        /// 保存日志行上传的JSON
        /// </summary>
        public void UpdateSafeLogSendJson(int logID, string json)
        {
            DbHelper.ExecuteNonQuery("UPDATE KS2_SafeLog SET SendJson = @json WHERE ID = @id",
                new SqliteParameter("@json", json), new SqliteParameter("@id", logID));
        }
    }
}
