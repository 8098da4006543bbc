/*
 * Shapes a question-set message for Newtonsoft.Json, so property names must match the message
 * keys, case aside. question_ids keeps the order of the message, and each AskInfo pairs a question
 * id with its title.
 */
using System.Collections.Generic;

namespace QualaRix
{
    /// <summary>
    /// 题目队列的题目组消息
    /// </summary>
    public class ProblemView
    {
        public string apmac { get; set; }
        public string tecla_id { get; set; }
        /// <summary>
        /// 结束时间（Unix 秒）
        /// </summary>
        public long teacla_end_time { get; set; }
        public int question_type { get; set; }
        public string gro_id { get; set; }
        public List<AskInfo> question_ids { get; set; }
    }

    /// <summary>
    /// 一道题
    /// </summary>
    public struct AskInfo
    {
        public string question_id { get; set; }
        public string question_title { get; set; }
    }
}
