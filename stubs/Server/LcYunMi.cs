// Stand-in for the LcYunMi device service (ScanPay, ScanPayReturn): the YunMi device collects the customer's payment itself.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class LcYunMi
    {
        /// <summary>Sales by out_trade_no</summary>
        public Dictionary<string, Trade> Trades { get; } = new Dictionary<string, Trade>();

        public string Handle(string action, JObject request)
        {
            var head = request["head"];
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var merchantNo = "858" + head["CustomerID"];
            var terminalNo = "YM" + head["MachineID"];
            if (action == "ScanPay")
            {
                var amount = PaymentCodes.Fen(request["total_fee"], false);
                var typeCode = (string)request["type_code"];
                var sale = new Trade { OutTradeNo = PaymentCodes.Number(28), Kind = typeCode, Amount = amount, Terminal = (string)request["terminal_trace"] };
                Trades[sale.OutTradeNo] = sale;
                PaymentCodes.Print("LcYunMi pay", $"type {typeCode} out_trade_no {sale.OutTradeNo} {amount / 100m:f2} SUCCESS");
                return KuaiQian.Answer(0, "", new
                {
                    return_code = "01", result_code = "01", terminal_trace = sale.Terminal, out_trade_no = sale.OutTradeNo, terminal_time = now,
                    total_fee = amount, merchant_no = merchantNo, terminal_no = terminalNo, pay_type = typeCode
                });
            }
            if (action == "ScanPayReturn")
            {
                var refund = PaymentCodes.Fen(request["refund_fee"], false);
                var outTradeNo = (string)request["out_trade_no"];
                var terminalTrace = (string)request["terminal_trace"];
                if (!Trades.TryGetValue(outTradeNo ?? "", out var sale) || !sale.Refund(refund, terminalTrace))
                {
                    return KuaiQian.Answer(0, "", new { return_code = "02", result_code = "02", return_msg = "原交易不存在或退款金额超过可退金额" });
                }
                var outRefundNo = PaymentCodes.Number(28);
                PaymentCodes.Print("LcYunMi refund", $"out_trade_no {outTradeNo} out_refund_no {outRefundNo} {refund / 100m:f2} refunded {sale.Refunded / 100m:f2}");
                return KuaiQian.Answer(0, "", new
                {
                    return_code = "01", result_code = "01", terminal_trace = terminalTrace, out_trade_no = outTradeNo, out_refund_no = outRefundNo,
                    terminal_time = now, refund_fee = refund, merchant_no = merchantNo, terminal_id = terminalNo, pay_type = sale.Kind
                });
            }
            return KuaiQian.Answer(1, "未知交易 " + action, null);
        }
    }
}
