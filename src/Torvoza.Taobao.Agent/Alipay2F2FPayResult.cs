/*
 * Holds the gateway answer to an alipay.trade.pay call.
 */
namespace Torvoza.Taobao.Agent
{
    public class Alipay2F2FPayResult
    {
        public Alipay2Response response { get; set; }
    }
}
