// Stand-in for the KuaiQian scan payment (ScanPay, ScanPayReturn): answers {code, message, result}.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class KuaiQian
    {
        private readonly BackOfficeServer _server;

        /// <summary>Sales by the POS's order ID (head.uuid)</summary>
        public Dictionary<string, Trade> Trades { get; } = new Dictionary<string, Trade>();

        public KuaiQian(BackOfficeServer server)
        {
            _server = server;
        }

        public string Handle(string action, JObject request)
        {
            var head = request["head"];
            var amount = PaymentCodes.Fen(request["totalAmount"], false);
            Trade sale;
            if (action == "ScanPay")
            {
                var kind = PaymentCodes.Kind((string)request["authNo"]);
                if (kind == null) return Answer(1, "付款码无效", null);
                sale = new Trade { OutTradeNo = (string)head["uuid"], TradeNo = PaymentCodes.Number(28), Kind = kind, Amount = amount, Terminal = (string)head["MachineID"] };
                Trades[sale.OutTradeNo] = sale;
                PaymentCodes.Print("KuaiQian pay", $"order {sale.OutTradeNo} channel {kind} {sale.TradeNo} {amount / 100m:f2} SUCCESS");
                return Answer(0, "", Result(head, sale, "PUR", amount));
            }
            if (action == "ScanPayReturn")
            {
                var billID = (string)request["refundClientOrderID"];
                var orderIDs = _server.Table("KuaiQianPayHistory").AsEnumerable()
                    .Where(x => x["CheckID"] as string == billID).Select(x => x["ExternalRefNumber"] as string);
                sale = orderIDs.Where(Trades.ContainsKey).Select(x => Trades[x]).FirstOrDefault();
                if (sale == null) return Answer(1, "原交易不存在", null);
                if (!sale.Refund(amount, (string)head["uuid"])) return Answer(1, "退款金额超过原交易可退金额", null);
                PaymentCodes.Print("KuaiQian refund", $"order {sale.OutTradeNo} {amount / 100m:f2} refunded {sale.Refunded / 100m:f2}");
                return Answer(0, "", Result(head, sale, "RFD", amount));
            }
            return Answer(1, "未知交易 " + action, null);
        }

        private static object Result(JToken head, Trade sale, string txnType, long amount)
        {
            return new
            {
                bizResponseCode = "0000", merchantId = "812" + head["CustomerID"], terminalId = head["MachineID"], idOrderCtrl = PaymentCodes.Number(20),
                idTxnCtrl = PaymentCodes.Number(20), entryTime = PaymentCodes.Time(DateTime.Now), txnStatus = "S", channelName = sale.Kind, amount, txnType,
                termTraceNo = PaymentCodes.Number(12), thirdPartyBuyerId = "buyer" + sale.TradeNo.Substring(20), channelTradeNo = sale.TradeNo
            };
        }

        /// <summary>
        /// The answer {code, message, result}: result is the JSON text of the provider's fields.
        /// </summary>
        internal static string Answer(int code, string message, object result)
        {
            return JsonConvert.SerializeObject(new { code, message, result = result == null ? null : JsonConvert.SerializeObject(result) });
        }
    }
}
