namespace QualaRix
{
    /// <summary>
    /// RabbitMQ 连接信息（在线配置 MQ_server_connect 解密后的 JSON）
    /// </summary>
    public class MQ_ServerInfo
    {
        public string MQ_server { get; set; }
        public string MQ_port { get; set; }
        public string MQ_user { get; set; }
        public string MQ_Password { get; set; }
    }
}
