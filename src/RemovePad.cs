/*
 * Message naming an apmac and the pads whose MACs to remove.
 */
namespace QualaRix
{
    /// <summary>
    /// 移除手写板队列的消息，stboa_macs 用逗号分隔
    /// </summary>
    public class RemovePad
    {
        public string apmac { get; set; }
        public string stboa_macs { get; set; }
    }
}
