/*
 * Alipay trade number and buyer login id returned from create-and-pay.
 */
namespace Torvoza.Taobao.Agent.TaobaoService
{
    public class AlipayAcquireCreateandpayResponse
    {
        public string TradeNo { get; set; }
        public string BuyerLogonId { get; set; }
    }
}
