/*
 * Barcode-pay biz_content, serialized under these snake_case names. Amounts are strings the caller
 * formats, such as "12.50"; unset properties are written as null rather than left out.
 */
namespace Torvoza.Taobao.Agent
{
    /// <summary>
    /// 条码支付请求内容
    /// </summary>
    public class Alipay2TradePayContentBuilder
    {
        public string scene { get; set; }
        public string auth_code { get; set; }
        public string total_amount { get; set; }
        public string subject { get; set; }
        public string out_trade_no { get; set; }
        public string operator_id { get; set; }
        public string body { get; set; }
        public string store_id { get; set; }
        public string terminal_id { get; set; }
        public string seller_id { get; set; }
        public string alipay_store_id { get; set; }
    }
}
