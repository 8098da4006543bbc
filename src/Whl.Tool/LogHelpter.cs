using System;
using System.IO;

namespace Whl.Tool
{
    public class LogHelpter
    {
        private static readonly object logLock = new object();

        /// <summary>
        /// 写一行带时间的日志到 exe 旁边的 log_yyyyMMdd.txt
        /// </summary>
        public static void AddLog(string msg, string mark = null, string exceptionType = null)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{mark}][{exceptionType}] {msg}{Environment.NewLine}";
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, $"log_{DateTime.Now:yyyyMMdd}.txt"), line);
            }
        }
    }
}
