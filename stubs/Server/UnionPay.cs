// Stand-in for the UnionPay relay (api/unionpay/ScanCodePay, ScanCodeRefund, SwipeCardPay, SwipeCardRefund) and a plain
// stand-in for the bank-card terminal: the card "swiped" is the one given on the server's command line.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class UnionPay
    {
        private static readonly Dictionary<string, string> WalletNames = new Dictionary<string, string>
        {
            { PaymentCodes.WeiXin, "微信钱包" }, { PaymentCodes.Alipay, "支付宝钱包" }, { PaymentCodes.UnionPay, "银联二维码" }
        };

        public string CardNo { get; set; } = "6217002870001234567";

        /// <summary>01 credit, 02 debit, 03 WeChat, 04 Alipay, 05 QuickPass, 06 JD, 07 other, 08 digital RMB</summary>
        public string CardType { get; set; } = "02";

        /// <summary>Scan sales: OutTradeNo is the orderId</summary>
        public List<Trade> ScanTrades { get; } = new List<Trade>();

        /// <summary>Card sales: Terminal and TradeNo (the trace number)</summary>
        public List<Trade> CardTrades { get; } = new List<Trade>();

        private readonly Dictionary<string, int> _traceNos = new Dictionary<string, int>();

        public string Handle(string action, JObject request)
        {
            if (string.IsNullOrEmpty((string)request["encryKey"])) return AllInPay.Answer(1, "密钥不能为空", null);
            var amount = PaymentCodes.Fen(request["amount"], false);
            var now = DateTime.Now;
            switch (action)
            {
                case "ScanCodePay":
                    var code = (string)request["authCode"];
                    var kind = PaymentCodes.Kind(code);
                    if (kind == null) return AllInPay.Answer(1, "付款码无效", null);
                    var trade = new Trade { OutTradeNo = PaymentCodes.Number(20), TradeNo = PaymentCodes.Number(28), Kind = kind, PayCode = code, Amount = amount };
                    ScanTrades.Add(trade);
                    PaymentCodes.Print("UnionPay scan pay", $"orderId {trade.OutTradeNo} {WalletNames[kind]} {amount / 100m:f2} SUCCESS");
                    return AllInPay.Answer(0, "交易成功", new
                    {
                        orderId = trade.OutTradeNo, thirdPartyOrderId = trade.TradeNo, thirdPartyName = WalletNames[kind], originalPayCode = code,
                        amount, originalTransactionTime = PaymentCodes.Time(trade.Time)
                    });
                case "ScanCodeRefund":
                    trade = ScanTrades.FirstOrDefault(x => x.OutTradeNo == (string)request["originalTradeNo"]);
                    if (trade == null) return AllInPay.Answer(1, "原交易不存在", null);
                    if (!trade.Refund(amount, (string)request["outTradeNo"])) return AllInPay.Answer(1, "退款金额超过原交易可退金额", null);
                    PaymentCodes.Print("UnionPay scan refund", $"orderId {trade.OutTradeNo} {amount / 100m:f2} refunded {trade.Refunded / 100m:f2}");
                    return AllInPay.Answer(0, "退款成功", new
                    {
                        orderId = trade.OutTradeNo, thirdPartyOrderId = trade.TradeNo, thirdPartyName = WalletNames[trade.Kind], payCode = trade.PayCode,
                        refundInvoiceAmount = amount, dealDate = now.ToString("yyyyMMdd"), dealTime = now.ToString("HHmmss")
                    });
                case "SwipeCardPay":
                case "SwipeCardRefund":
                    var terminal = (string)request["service"];
                    Trade sale = null;
                    if (action == "SwipeCardRefund")
                    {
                        sale = CardTrades.FirstOrDefault(x => x.Terminal == terminal && x.TradeNo == (string)request["traceNo"]);
                        if (sale == null) return AllInPay.Answer(1, "原交易不存在", null);
                        if (!sale.Refund(amount, (string)request["outTradeNo"])) return AllInPay.Answer(1, "退款金额超过原交易可退金额", null);
                    }
                    _traceNos.TryGetValue(terminal ?? "", out var traceNo);
                    _traceNos[terminal ?? ""] = ++traceNo;
                    trade = new Trade { Terminal = terminal, TradeNo = traceNo.ToString("D6"), OutTradeNo = PaymentCodes.Number(12), Kind = CardType, PayCode = CardNo, Amount = amount };
                    if (sale == null) CardTrades.Add(trade);
                    PaymentCodes.Print("UnionPay card " + (sale == null ? "pay" : "refund of trace " + sale.TradeNo),
                        $"terminal {terminal} trace {trade.TradeNo} card {PaymentCodes.Mask(CardNo)} type {CardType} {amount / 100m:f2}");
                    return AllInPay.Answer(0, "交易成功", new
                    {
                        tid = terminal, mid = (string)request["merchantCode"], umsTraceNo = trade.OutTradeNo, transactionId = PaymentCodes.Number(20),
                        cardType = CardType, realFee = amount, traceTime = PaymentCodes.Time(now), traceNo = trade.TradeNo, cardNo = PaymentCodes.Mask(CardNo)
                    });
                default: return AllInPay.Answer(1, "未知交易 " + action, null);
            }
        }
    }
}
