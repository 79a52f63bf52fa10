/*
 * Gateway answer, named after its JSON keys so Json.NET fills each property; a key absent from the
 * answer leaves that property null.
 */
namespace Torvoza.Taobao.Agent
{
    /// <summary>
    /// 支付宝接口应答
    /// </summary>
    public class Alipay2Response
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string sub_code { get; set; }
        public string sub_msg { get; set; }
        public string trade_no { get; set; }
        public string buyer_logon_id { get; set; }
        public string trade_status { get; set; }
    }
}
