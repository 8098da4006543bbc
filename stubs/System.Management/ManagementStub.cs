// 替身（stand-in）：Mono 下的 WMI 会抛 NotImplementedException，这个同名小库只实现
// Whl.Tool.USB.WhoPnPEntity 用到的部分：ManagementObjectSearcher 按 WQL 的
// "WHERE DeviceID LIKE '...'" 条件，从环境变量 WMI_PNP_DEVICES 指定的文件（每行一个设备 ID）里查当前插着的设备。
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// Only a DeviceID LIKE condition filters here; any other WHERE clause is ignored and every
        /// listed ID is returned, where WMI would apply it.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string file = Environment.GetEnvironmentVariable("WMI_PNP_DEVICES");
            IEnumerable<string> ids = string.IsNullOrEmpty(file) || !File.Exists(file) ? new string[0] : File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0);
            Match like = Regex.Match(queryString, @"DeviceID\s+LIKE\s+'([^']*)'", RegexOptions.IgnoreCase);
            if (like.Success)
            {
                // WQL 的 LIKE：% 任意串，_ 任意一个字符，不分大小写
                string pattern = "^" + Regex.Escape(like.Groups[1].Value).Replace("%", ".*").Replace("_", ".") + "$";
                ids = ids.Where(id => Regex.IsMatch(id, pattern, RegexOptions.IgnoreCase));
            }
            return new ManagementObjectCollection(ids.Select(id => new ManagementObject(id)).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly string deviceId;

        internal ManagementObject(string deviceId)
        {
            this.deviceId = deviceId;
        }

        public object this[string propertyName]
        {
            // An unknown property name gives null here, whereas WMI throws ManagementException.
            get { return propertyName == "DeviceID" ? deviceId : null; }
        }
    }
}
