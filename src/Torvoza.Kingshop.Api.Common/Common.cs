/*
 * Reads a shop's stored account and converts times to Unix seconds. GetApiInfo opens its own
 * connection through DbHelper, so a first call in the process also triggers the schema setup. It
 * maps one KS2_ShopAccount row to an ApiInfo and keeps NULL columns as null.
 */
using System;
using Microsoft.Data.Sqlite;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Api.Interface;

namespace Torvoza.Kingshop.Api.Common
{
    public class Common
    {
        /// <summary>
        /// 店铺账号，没有则返回 null
        /// </summary>
        public ApiInfo GetApiInfo(string ksCustomer_ID)
        {
            using (SqliteConnection connection = DbHelper.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT RealUserId, PlatformCode FROM KS2_ShopAccount WHERE KSCustomer_ID = @id";
                command.Parameters.AddWithValue("@id", ksCustomer_ID);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // Only the first matching row is used. No match gives null rather than an
                    // empty ApiInfo.
                    if (!reader.Read())
                    {
                        return null;
                    }
                    return new ApiInfo
                    {
                        RealUserId = reader.IsDBNull(0) ? null : reader.GetString(0),
                        PlatformCode = reader.IsDBNull(1) ? null : reader.GetString(1)
                    };
                }
            }
        }

        /// <summary>
        /// Unix 时间戳（秒）
        /// </summary>
        public static long ConvertTimeStamp(DateTime time)
        {
            // Local and unspecified times are converted to UTC first, and the subtraction ignores
            // DateTime kinds. Convert.ToInt64 then rounds to the nearest second, with ties going
            // to even: 90.5 seconds after the epoch gives 90, and 91.5 gives 92.
            return Convert.ToInt64((time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds);
        }
    }
}
