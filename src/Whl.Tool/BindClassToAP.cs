/*
 * Reports pad states and fetches the lesson's pad list over one static HttpClient with a 20-second
 * timeout. Both methods catch every exception, so a failed fetch reaches callers only as null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Whl.Tool
{
    public class BindClassToAP
    {
        private static readonly HttpClient httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// 上报手写板状态：1 在线，2 掉线。调用方不等待，所以异常在这里记日志
        /// </summary>
        public static async Task SetBanziStatAsync(string mac, int state, string token)
        {
            try
            {
                // The anonymous object serializes to the keys mac, state and token, which are the
                // fields the tests read from banzi_stat records.
                string json = JsonConvert.SerializeObject(new { mac, state, token });
                var response = await httpClient.PostAsync(MyConfigReaderOnline.GetConfigValue("url_set_banzi_stat"), new StringContent(json, Encoding.UTF8, "application/json"));
                // Turning a non-success status into an exception sends it to the log below as
                // well.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                LogHelpter.AddLog($"上报手写板{mac}状态{state}异常：" + ex.Message, mark: "error===BindClassToAP.SetBanziStatAsync");
            }
        }

        /// <summary>
        /// 按课程 token 取这节课的手写板列表，失败返回 null
        /// </summary>
        public static async Task<List<UserInfoView>> GetBluetoothBanMAC2(string token)
        {
            try
            {
                // A null token is sent as an empty value, and escaping keeps characters such as &
                // or = from splitting the query.
                string url = MyConfigReaderOnline.GetConfigValue("url_get_banzi_list") + "?token=" + Uri.EscapeDataString(token ?? "");
                string json = await httpClient.GetStringAsync(url);
                return JsonConvert.DeserializeObject<Result<List<UserInfoView>>>(json)?.data;
            }
            catch (Exception ex)
            {
                LogHelpter.AddLog("获取手写板列表异常：" + ex.Message, mark: "error===BindClassToAP.GetBluetoothBanMAC2");
            }
            return null;
        }
    }
}
