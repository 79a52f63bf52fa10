/*
 * Refund biz_content; out_request_no tells apart several partial refunds of one trade.
 */
namespace Torvoza.Taobao.Agent
{
    /// <summary>
    /// 退款请求内容
    /// </summary>
    public class Alipay2TradeRefundContentBuilder
    {
        public string refund_amount { get; set; }
        public string out_trade_no { get; set; }
        public string out_request_no { get; set; }
    }
}
