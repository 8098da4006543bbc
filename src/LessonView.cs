namespace QualaRix
{
    /// <summary>
    /// 上课队列的课程消息
    /// </summary>
    public struct LessonView
    {
        public string apmac { get; set; }
        public string tecla_id { get; set; }
        /// <summary>
        /// 下课时间（Unix 秒）
        /// </summary>
        public long teaclaEndTime { get; set; }
        public string token { get; set; }
    }
}
