// Stand-in for WeChat Pay's micropay (pay, query, refund): the POS's table comes in and goes back filled.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Server
{
    public class WeiXinPay
    {
        /// <summary>Trades by out_trade_no</summary>
        public Dictionary<string, Trade> Trades { get; } = new Dictionary<string, Trade>();

        public string Handle(string action, string xml)
        {
            var table = new DataTable();
            table.ReadXml(new StringReader(xml));
            if (!table.Columns.Contains("trade_state")) table.Columns.Add("trade_state", typeof(string));
            var row = table.Rows[0];
            if (new[] { "APPID", "MCHID", "KEY" }.Any(x => string.IsNullOrEmpty(row[x] as string)))
            {
                throw new InvalidOperationException("PARAM_ERROR: 缺少 appid、mch_id 或 key");
            }
            var outTradeNo = row["out_trade_no"] as string ?? "";
            switch (action)
            {
                case "Pay":
                    var code = row["auth_code"] as string;
                    if (PaymentCodes.Kind(code) != PaymentCodes.WeiXin) throw new InvalidOperationException("AUTH_CODE_INVALID: 付款码无效，请重新扫码");
                    if (Trades.ContainsKey(outTradeNo)) throw new InvalidOperationException("OUT_TRADE_NO_USED: 商户订单号重复");
                    var amount = Convert.ToInt64(row["total_fee"]);
                    // A fixed 100000 fen (1000.00) decides here whether the customer still has to
                    // confirm, and the next Query completes the sale. WeChat Pay decides that
                    // itself, and its trade stays USERPAYING until the customer confirms on the
                    // phone.
                    var trade = new Trade
                    {
                        OutTradeNo = outTradeNo, TradeNo = PaymentCodes.Number(28), Kind = PaymentCodes.WeiXin, PayCode = "oWx" + code.Substring(2, 12),
                        Amount = amount, Terminal = row["MCHID"] as string, Status = amount >= 100000 ? "USERPAYING" : "SUCCESS"
                    };
                    Trades[outTradeNo] = trade;
                    PaymentCodes.Print("WeChat Pay pay", $"out_trade_no {outTradeNo} transaction_id {trade.TradeNo} {amount / 100m:f2} {trade.Status}");
                    Fill(row, trade);
                    break;
                case "Query":
                    if (!Trades.TryGetValue(outTradeNo, out trade)) throw new InvalidOperationException("ORDERNOTEXIST: 此交易订单号不存在");
                    if (trade.Status == "USERPAYING") trade.Status = "SUCCESS";
                    Fill(row, trade);
                    break;
                case "Refund":
                    var transactionId = row["transaction_id"] as string;
                    // Only transaction_id finds the sale here, while WeChat Pay's refund also
                    // accepts out_trade_no in its place.
                    trade = Trades.Values.FirstOrDefault(x => x.TradeNo == transactionId && x.Status == "SUCCESS")
                        ?? throw new InvalidOperationException("ORDERNOTEXIST: 订单不存在");
                    if (Convert.ToInt64(row["total_fee"]) != trade.Amount) throw new InvalidOperationException("INVALID_REQUEST: 订单金额与原交易不一致");
                    var refund = Convert.ToInt64(row["refund_fee"]);
                    if (!trade.Refund(refund, row["out_refund_no"] as string)) throw new InvalidOperationException("REFUND_FEE_INVALID: 退款金额大于订单可退金额");
                    PaymentCodes.Print("WeChat Pay refund", $"transaction_id {trade.TradeNo} out_refund_no {row["out_refund_no"]} {refund / 100m:f2} refunded {trade.Refunded / 100m:f2}");
                    Fill(row, trade);
                    row["time_end"] = DateTime.Now;
                    break;
                default: throw new InvalidOperationException("Unknown WeChat Pay action " + action);
            }
            var answer = new DataSet();
            answer.Tables.Add(table);
            var writer = new StringWriter();
            answer.WriteXml(writer, XmlWriteMode.WriteSchema);
            return writer.ToString();
        }

        /// <summary>
        /// The trade's numbers go into the row once the customer has paid.
        /// </summary>
        private static void Fill(DataRow row, Trade trade)
        {
            row["trade_state"] = trade.Status;
            if (trade.Status != "SUCCESS") return;
            row["transaction_id"] = trade.TradeNo;
            row["openid"] = trade.PayCode;
            row["time_end"] = trade.Time;
        }
    }
}
