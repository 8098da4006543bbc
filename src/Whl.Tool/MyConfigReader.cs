/*
 * A key missing from appSettings yields null, not an exception.
 */
using System.Configuration;

namespace Whl.Tool
{
    public class MyConfigReader
    {
        /// <summary>
        /// 读取本地配置（App.config 的 appSettings）
        /// </summary>
        public static string GetConfigValue(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
