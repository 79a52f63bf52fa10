/*
 * Holds the gateway answer to an alipay.trade.refund call.
 */
namespace Torvoza.Taobao.Agent
{
    public class Alipay2F2FRefundResult
    {
        public Alipay2Response response { get; set; }
    }
}
