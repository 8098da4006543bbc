namespace Whl.Tool
{
    public class DataPassByStaticField
    {
        /// <summary>
        /// 接收器（USB dongle）的 vid / pid
        /// </summary>
        public static string vid_value2 = "2FE3";
        public static string pid_value2 = "0100";
    }
}
