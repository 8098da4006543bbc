/*
 * Rereads the whole downloaded ini file on every lookup, so no values are cached between calls.
 */
using System;
using System.IO;

namespace Whl.Tool
{
    public class MyConfigReaderOnline
    {
        /// <summary>
        /// 读取 exe 旁边下载下来的 winform_online_config.ini 里 key=value 的值，没有返回 null
        /// </summary>
        public static string GetConfigValue(string key)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "winform_online_config.ini");
            if (!File.Exists(path)) return null;
            foreach (string line in File.ReadAllLines(path))
            {
                int index = line.IndexOf('=');
                // Only the first = splits the line, and both sides are trimmed, so " url = a=b"
                // gives "a=b". The first matching line wins.
                if (index > 0 && line.Substring(0, index).Trim() == key)
                {
                    return line.Substring(index + 1).Trim();
                }
            }
            return null;
        }
    }
}
