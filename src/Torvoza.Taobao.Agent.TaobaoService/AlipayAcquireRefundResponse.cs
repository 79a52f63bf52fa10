/*
 * Alipay trade number and buyer login id returned from a refund.
 */
namespace Torvoza.Taobao.Agent.TaobaoService
{
    public class AlipayAcquireRefundResponse
    {
        public string TradeNo { get; set; }
        public string BuyerLogonId { get; set; }
    }
}
