/*
 * Appends one timestamped UTF-8 line per call to a per-day file beside the executable, opening and
 * closing the file each time. A static lock stops threads of this process from interleaving their
 * writes.
 */
using System;
using System.IO;
using System.Text;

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
            // A null mark or exceptionType prints as empty brackets, as in "[error===X][] msg".
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{mark}][{exceptionType}] {msg}{Environment.NewLine}";
            lock (logLock)
            {
                // 别的进程（或读日志的人）同时打开时也能写
                using (FileStream stream = new FileStream(Path.Combine(AppContext.BaseDirectory, $"log_{DateTime.Now:yyyyMMdd}.txt"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(line);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
