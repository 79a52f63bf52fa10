/*
 * Refund amount and merchant order number for an Alipay refund request.
 */
namespace Torvoza.Taobao.Agent.TaobaoService
{
    public class AlipayAcquireRefundRequest
    {
        public decimal RefundAmount { get; set; }
        public string OutTradeNo { get; set; }
    }
}
