/*
 * Holds the gateway answer to an alipay.trade.query call.
 */
namespace Torvoza.Taobao.Agent
{
    public class Alipay2F2FQueryResult
    {
        public Alipay2Response response { get; set; }
    }
}
