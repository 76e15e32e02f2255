/*
 * Appends timestamped entries to a per-day text file named yyyyMMdd.log in a Log folder under the
 * application's base directory, creating the folder when needed. Both overloads write under one
 * instance lock, so writes from threads of this process do not interleave. The exception overload
 * writes ex.ToString(), including the stack trace.
 */
using System;
using System.IO;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 文本日志：按日写入程序目录下 Log/yyyyMMdd.log
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        private readonly object syncRoot = new object();

        public void SaveLog(string title, string content)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Log");
            lock (syncRoot)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}\r\n{2}\r\n", DateTime.Now, title, content));
            }
        }

        public void SaveLog(string title, Exception ex)
        {
            SaveLog(title, ex.ToString());
        }
    }
}
