// Stand-in for the AllInPay scan-payment relay (api/allinpay/Pay, Refund): answers {Code, Message, Data}.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class AllInPay
    {
        private static readonly Dictionary<string, string> TrxCodes = new Dictionary<string, string>
        {
            { PaymentCodes.WeiXin, "VSP501" }, { PaymentCodes.Alipay, "VSP511" }, { PaymentCodes.UnionPay, "VSP551" }
        };

        /// <summary>Sales: TradeNo is the trxid, OutTradeNo the reqsn</summary>
        public List<Trade> Trades { get; } = new List<Trade>();

        public string Handle(string action, JObject request)
        {
            if (string.IsNullOrEmpty((string)request["key"]) || string.IsNullOrEmpty((string)request["vec"])) return Answer(1, "商户密钥不能为空", null);
            var reqsn = (string)request["reqsn"];
            var amount = PaymentCodes.Fen(request["trxamt"], false);
            var cusid = (string)request["cusid"];
            if (action == "Pay")
            {
                var kind = PaymentCodes.Kind((string)request["authcode"]);
                if (kind == null) return Answer(1, "付款码错误", null);
                if (Trades.Any(x => x.OutTradeNo == reqsn)) return Answer(1, "商户订单号重复", null);
                var trade = new Trade
                {
                    OutTradeNo = reqsn, TradeNo = PaymentCodes.Number(20), Kind = kind, PayCode = PaymentCodes.Number(28), Amount = amount,
                    Terminal = (string)JObject.Parse((string)request["payinfo"])["termno"]
                };
                Trades.Add(trade);
                PaymentCodes.Print("AllInPay pay", $"terminal {trade.Terminal} reqsn {reqsn} trxid {trade.TradeNo} {kind} {amount / 100m:f2} SUCCESS");
                return Answer(0, "交易成功", new
                {
                    trxid = trade.TradeNo, chnltrxid = trade.PayCode, reqsn, trxcode = TrxCodes[kind], cusid, fintime = PaymentCodes.Time(trade.Time), trxamt = amount
                });
            }
            if (action == "Refund")
            {
                var sale = Trades.FirstOrDefault(x => x.TradeNo == (string)request["oldTradeNo"] || x.OutTradeNo == (string)request["oldtrxid"]);
                if (sale == null) return Answer(1, "原交易不存在", null);
                if (!sale.Refund(amount, reqsn)) return Answer(1, "退款金额超过原交易可退金额", null);
                var trxid = PaymentCodes.Number(20);
                PaymentCodes.Print("AllInPay refund", $"reqsn {reqsn} trxid {trxid} of {sale.TradeNo} {amount / 100m:f2} refunded {sale.Refunded / 100m:f2}");
                return Answer(0, "退款成功", new
                {
                    trxid, reqsn, trxcode = TrxCodes[sale.Kind].Substring(0, 5) + "3", cusid, fintime = PaymentCodes.Time(DateTime.Now)
                });
            }
            return Answer(1, "未知交易 " + action, null);
        }

        /// <summary>
        /// The relay's answer: Data is the JSON text of the trade's fields.
        /// </summary>
        internal static string Answer(int code, string message, object data)
        {
            return JsonConvert.SerializeObject(new { Code = code, Message = message, Data = data == null ? null : JsonConvert.SerializeObject(data) });
        }
    }
}
