/*
 * Amount and merchant order number for an Alipay create-and-pay request.
 */
namespace Torvoza.Taobao.Agent.TaobaoService
{
    public class AlipayAcquireCreateandpayRequest
    {
        public decimal TotalFee { get; set; }
        public string OutTradeNo { get; set; }
    }
}
