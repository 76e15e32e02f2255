/*
 * Reads and writes name/value options in KS2_Options. SavaOptions inserts a row or, on a conflict
 * on Name, overwrites its value, which needs a unique constraint on Name. GetOptionsData returns
 * an empty string both for a missing name and for a NULL value.
 */
using Microsoft.Data.Sqlite;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 系统选项
    /// </summary>
    public class KS2_Commons
    {
        /// <summary>
        /// 选项值，没有则返回空串
        /// </summary>
        public string GetOptionsData(string name)
        {
            return ConvertService.ConvertToString(DbHelper.ExecuteScalar("SELECT Value FROM KS2_Options WHERE Name = @name",
                new SqliteParameter("@name", name)));
        }

        public void SavaOptions(string name, string value)
        {
            DbHelper.ExecuteNonQuery("INSERT INTO KS2_Options (Name, Value) VALUES (@name, @value) ON CONFLICT(Name) DO UPDATE SET Value = excluded.Value",
                new SqliteParameter("@name", name), new SqliteParameter("@value", value));
        }
    }
}
