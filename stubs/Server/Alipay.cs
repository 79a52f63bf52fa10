// Stand-in for Alipay's face-to-face payment gateway (alipay.trade.pay/query/refund/cancel).
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class Alipay
    {
        /// <summary>Trades by out_trade_no</summary>
        public Dictionary<string, Trade> Trades { get; } = new Dictionary<string, Trade>();

        public string Handle(JObject request)
        {
            // This stub answers 20001 to any call without app_auth_token and checks no signature,
            // whereas Alipay verifies each request's signature and needs app_auth_token only for
            // calls made for an authorized merchant.
            if (string.IsNullOrEmpty((string)request["app_auth_token"]))
            {
                return Answer("20001", "Insufficient Token Permissions", "aop.invalid-app-auth-token", "无效的应用授权令牌");
            }
            var biz = JObject.Parse((string)request["biz_content"]);
            var outTradeNo = (string)biz["out_trade_no"] ?? "";
            Trades.TryGetValue(outTradeNo, out var trade);
            switch ((string)request["method"])
            {
                case "alipay.trade.pay": return Pay(biz, outTradeNo, trade);
                case "alipay.trade.query":
                    // a trade that waits for the buyer is not found by the first query yet, and is paid by the second
                    if (trade == null || ++trade.Queries == 1 && trade.Status == "WAIT_BUYER_PAY") return NotExist();
                    if (trade.Status == "WAIT_BUYER_PAY") trade.Status = "TRADE_SUCCESS";
                    return Answer("10000", "Success", null, null, trade);
                case "alipay.trade.refund":
                    if (trade == null) return NotExist();
                    var amount = PaymentCodes.Fen(biz["refund_amount"], true);
                    if (trade.Status != "TRADE_SUCCESS" || !trade.Refund(amount, (string)biz["out_request_no"]))
                    {
                        return Answer("40004", "Business Failed", "ACQ.REFUND_AMT_NOT_EQUAL_TOTAL", "退款金额超限");
                    }
                    PaymentCodes.Print("Alipay refund", $"out_trade_no {outTradeNo} trade_no {trade.TradeNo} {amount / 100m:f2} refunded {trade.Refunded / 100m:f2}");
                    return Answer("10000", "Success", null, null, trade);
                case "alipay.trade.cancel":
                    if (trade == null) Trades[outTradeNo] = trade = new Trade { OutTradeNo = outTradeNo };
                    trade.Status = "TRADE_CLOSED";
                    PaymentCodes.Print("Alipay cancel", $"out_trade_no {outTradeNo} TRADE_CLOSED");
                    return Answer("10000", "Success", null, null, trade);
                default: return Answer("40004", "Business Failed", "ACQ.INVALID_PARAMETER", "参数无效");
            }
        }

        private string Pay(JObject biz, string outTradeNo, Trade trade)
        {
            var code = (string)biz["auth_code"];
            if (PaymentCodes.Kind(code) != PaymentCodes.Alipay)
            {
                return Answer("40004", "Business Failed", "ACQ.PAYMENT_AUTH_CODE_INVALID", "支付失败，获取顾客账户信息失败，请顾客刷新付款码后重新收款");
            }
            if (trade != null) return Answer("40004", "Business Failed", "ACQ.CONTEXT_INCONSISTENT", "交易信息被篡改");
            var amount = PaymentCodes.Fen(biz["total_amount"], true);
            // In this stub, a fixed amount threshold decides whether the payment waits for the
            // buyer; Alipay makes that decision itself.
            trade = new Trade
            {
                OutTradeNo = outTradeNo, TradeNo = PaymentCodes.Number(28), Kind = PaymentCodes.Alipay, PayCode = PaymentCodes.Mask(code),
                Amount = amount, Status = amount >= 100000 ? "WAIT_BUYER_PAY" : "TRADE_SUCCESS"
            };
            Trades[outTradeNo] = trade;
            PaymentCodes.Print("Alipay pay", $"out_trade_no {outTradeNo} trade_no {trade.TradeNo} buyer {trade.PayCode} {amount / 100m:f2} {trade.Status}");
            return trade.Status == "TRADE_SUCCESS"
                ? Answer("10000", "Success", null, null, trade)
                : Answer("10003", "Waiting for the buyer to pay", null, null, trade);
        }

        private static string NotExist()
        {
            return Answer("40004", "Business Failed", "ACQ.TRADE_NOT_EXIST", "交易不存在");
        }

        private static string Answer(string code, string msg, string subCode, string subMsg, Trade trade = null)
        {
            return JsonConvert.SerializeObject(new
            {
                code, msg, sub_code = subCode, sub_msg = subMsg, out_trade_no = trade?.OutTradeNo, trade_no = trade?.TradeNo,
                buyer_logon_id = trade?.PayCode, trade_status = trade?.Status, total_amount = (trade?.Amount / 100m)?.ToString("f2"),
                refund_fee = (trade?.Refunded / 100m)?.ToString("f2")
            });
        }
    }
}
