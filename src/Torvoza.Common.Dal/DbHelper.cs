/*
 * Opens SQLite connections for the rest of the code and runs one-off statements. Open reads the
 * Kingshop connection string and falls back to kingshop.db in the working directory. On the first
 * successful open in the process it also runs the embedded schema.sql script. ExecuteNonQuery and
 * ExecuteScalar each get a fresh connection from Open, run one parameterized command and dispose
 * both.
 */
using System;
using System.Configuration;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// SQLite 连接：连接串取配置文件 connectionStrings 的 Kingshop，缺省为工作目录下的 kingshop.db；首次使用时建表
    /// </summary>
    public static class DbHelper
    {
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// This flag is set only after the schema script ran without throwing, so a failed script
        /// is attempted again on the next Open.
        /// </summary>
        private static bool schemaApplied;

        public static SqliteConnection Open()
        {
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["Kingshop"];
            var connection = new SqliteConnection(setting != null ? setting.ConnectionString : "Data Source=kingshop.db");
            connection.Open();
            // The lock makes concurrent first opens run the script once per process. The flag
            // lives only in memory, so every new process runs the script again against an existing
            // database file, and the script has to tolerate that.
            lock (SyncRoot)
            {
                if (!schemaApplied)
                {
                    using (var reader = new StreamReader(typeof(DbHelper).Assembly.GetManifestResourceStream("schema.sql")))
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = reader.ReadToEnd();
                        command.ExecuteNonQuery();
                    }
                    schemaApplied = true;
                }
            }
            return connection;
        }

        public static int ExecuteNonQuery(string sql, params SqliteParameter[] parameters)
        {
            return Execute(sql, parameters, command => command.ExecuteNonQuery());
        }

        public static object ExecuteScalar(string sql, params SqliteParameter[] parameters)
        {
            return Execute(sql, parameters, command => command.ExecuteScalar());
        }

        private static T Execute<T>(string sql, SqliteParameter[] parameters, Func<SqliteCommand, T> run)
        {
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddRange(parameters);
                return run(command);
            }
        }
    }
}
