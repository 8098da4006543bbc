/*
 * Sends student work to the platform over one static HttpClient with a 30-second timeout: a
 * handwriting image as multipart form data, and an answer as JSON. Each call looks up its URL in
 * the online config afresh and parses the reply body into Result.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Whl.Tool
{
    public class AnswerQuestion
    {
        private static readonly HttpClient httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// 上传手写笔记图片（multipart 的 file），返回图片地址
        /// </summary>
        public static async Task<Result<ImgView>> UploadImgHandwritingAsync(string path)
        {
            using (MultipartFormDataContent content = new MultipartFormDataContent())
            {
                // The whole file is read into memory and sent in the field "file" under its own
                // name. A missing path throws before any request is made.
                content.Add(new ByteArrayContent(File.ReadAllBytes(path)), "file", Path.GetFileName(path));
                var response = await httpClient.PostAsync(MyConfigReaderOnline.GetConfigValue("url_upload_img"), content);
                return JsonConvert.DeserializeObject<Result<ImgView>>(await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>
        /// 提交答案，返回平台的 msg
        /// </summary>
        public static async Task<Result<object>> SubmitAnswer2Async(AnswerInfo answerInfo)
        {
            string json = JsonConvert.SerializeObject(answerInfo);
            var response = await httpClient.PostAsync(MyConfigReaderOnline.GetConfigValue("url_submit_answer"), new StringContent(json, Encoding.UTF8, "application/json"));
            return JsonConvert.DeserializeObject<Result<object>>(await response.Content.ReadAsStringAsync());
        }
    }
}
