/*
 * Builds a WQL LIKE pattern from the two ids and takes the first matching Plug and Play device, so
 * presence is judged by the device ID text alone.
 */
using System.Management;

namespace Whl.Tool
{
    public class USB
    {
        /// <summary>
        /// 用 WMI 查 Win32_PnPEntity，返回当前插着的 vid/pid 设备的设备 ID，没有返回 null
        /// </summary>
        public static string WhoPnPEntity(string vid, string pid)
        {
            string query = $"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_{vid}&PID_{pid}%'";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject entity in searcher.Get())
                {
                    // With several matches, only the first one yielded is returned.
                    return entity["DeviceID"]?.ToString();
                }
            }
            return null;
        }
    }
}
