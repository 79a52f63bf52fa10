/*
 * Holds the gateway answer to an alipay.trade.cancel call.
 */
namespace Torvoza.Taobao.Agent
{
    public class Alipay2F2FCancelResult
    {
        public Alipay2Response response { get; set; }
    }
}
