/*
 * Gives Newtonsoft.Json the shapes of platform replies and of the posted answer. Property names
 * are the JSON keys, so renaming one changes what is sent or read.
 */
namespace Whl.Tool
{
    /// <summary>
    /// 平台接口统一返回：code、msg、data
    /// </summary>
    public class Result<T>
    {
        public int code { get; set; }
        public string msg { get; set; }
        /// <summary>
        /// A reply without data leaves this at its default, which is null for reference types.
        /// </summary>
        public T data { get; set; }
    }

    /// <summary>
    /// 上传图片返回的图片地址
    /// </summary>
    public class ImgView
    {
        public string address { get; set; }
    }

    /// <summary>
    /// 课上手写板及其学生
    /// </summary>
    public class UserInfoView
    {
        public string stboa_mac { get; set; }
        /// <summary>
        /// 手写板地址，与平台给的 stboa_mac 是同一个值
        /// </summary>
        public string banziMac { get { return stboa_mac; } }
        public string stuser_id { get; set; }
    }

    /// <summary>
    /// 提交的答案
    /// </summary>
    public class AnswerInfo
    {
        public string Token { get; set; }
        public string mac { get; set; }
        public string keypad { get; set; }
        public string imgUrl { get; set; }
        public string tecla_id { get; set; }
        public uint question_type { get; set; }
        public uint teles_pra_id { get; set; }
        public string stuser_id { get; set; }
        public string gro_id { get; set; }
        public string AskContent { get; set; }
    }
}
