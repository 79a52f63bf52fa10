/*
 * Covers AllInPay and UnionPay sales and refunds through WebPay. Each test checks the row saved in
 * CheckAllInPay or UnionpayHistory against the trade recorded by StandIn. Refund tests make a sale
 * first and reuse its bill ID so the refund can find the original numbers. Unlike the Alipay
 * refunds, UnionPay refund rows keep a positive PayMoney and name the original order.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Torvoza.Eip.Tests.BackOffice;

namespace Torvoza.Eip.Tests
{
    public class AllInPayUnionPayTests
    {
        private const string Code = "134567890123456789";

        [Fact]
        public void AllInPaySaleSavesTheProvidersNumbers()
        {
            var webPay = Login();
            var bill = NewBill();
            // The two answers go to the two sales in order: Code pays the first, and the letters
            // make the second fail with a single message.
            using (var dialogs = new Dialogs(Code, "ABCDEFGHIJKLMNOPQR"))
            {
                Assert.True(webPay.AllInPaySale(Payment((0, 20m), (21, 15.20m)), bill));
                Assert.False(Login().AllInPaySale(Payment((21, 15.25m)), NewBill()));
                Assert.Equal(new[] { "付款码错误" }, dialogs.Messages);
            }
            // The failed sale is also written to a dated AllInPay log file under the application's
            // Log folder. Its last line should end with the amount and the error.
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", $"AllInPay{DateTime.Now:yyyyMMdd}.txt");
            Assert.EndsWith("交易金额:15.25,错误信息:付款码错误", File.ReadLines(log).Last());
            var row = Saved("CheckAllInPay", bill).Single();
            var trade = StandIn.AllInPay.Trades.Last();
            // TradeNo1 holds the pay code and OutTradeNo holds the merchant order number, each
            // taken from the recorded trade.
            Assert.Equal((trade.TradeNo, trade.PayCode, trade.OutTradeNo), (row["TradeNo"], row["TradeNo1"], row["OutTradeNo"]));
            Assert.Equal((15.20m, "VSP501", trade.Time.ToString("yyyyMMddHHmmss")), (row["Amount"], row["TradeType"], ((DateTime)row["TradeDate"]).ToString("yyyyMMddHHmmss")));
            // The default shop S001 on machine M01 is expected to pay through terminal T0000001.
            Assert.Equal("T0000001", trade.Terminal);
        }

        [Fact]
        public void AllInPayUsesTheMachinesOwnTerminalBeforeTheShops()
        {
            // The shop has two enabled terminals: one with an empty MachineID and one bound to
            // M07. Logging in as M07 should pick T7, not T1.
            var shop = AddShop("CustomerAllInPay:OrgID=1,CusID=2,EncryKey=k,EncryVec=v",
                "AllInPayTerminalInfo:MachineID=,TermNo=T1,Enable=true", "AllInPayTerminalInfo:MachineID=M07,TermNo=T7,Enable=true");
            var webPay = Login(shop, "M07");
            using (new Dialogs(Code))
            {
                Assert.True(webPay.AllInPaySale(Payment((21, 5m)), NewBill()));
            }
            Assert.Equal("T7", StandIn.AllInPay.Trades.Last().Terminal);
        }

        [Fact]
        public void AllInPayRefundCarriesTheSalesNumbersUpToWhatIsLeft()
        {
            var sale = NewBill();
            using (new Dialogs(Code))
            {
                Login().AllInPaySale(Payment((21, 15.20m)), sale);
            }
            var refund = NewBill();
            using (var dialogs = new Dialogs())
            {
                // The sale of 15.20 is refunded 10, leaving 5.20. A second refund of 5.21 is over
                // that by 0.01, so it is refused.
                Assert.True(Login().AllInPayReturn(Payment((21, -10m)), sale, refund));
                Assert.False(Login().AllInPayReturn(Payment((21, -5.21m)), sale, NewBill()));
                Assert.Equal(new[] { "退款金额超过原交易可退金额" }, dialogs.Messages);
            }
            var sold = Saved("CheckAllInPay", sale).Single();
            var row = Saved("CheckAllInPay", refund).Single();
            Assert.Equal((-10m, sold["TradeNo"], sold["TradeNo1"], sold["OutTradeNo"]), (row["Amount"], row["TradeNo"], row["TradeNo1"], row["OutTradeNo"]));
            // The refund gets its own refund trade number, while the sale's three numbers are
            // copied onto the refund row unchanged.
            Assert.NotEqual(DBNull.Value, row["RefundTradeNo"]);
        }

        [Fact]
        public void UnionPayScanCodeSaleAndRefund()
        {
            var sale = NewBill();
            // The scan-code sale reads its code from the dialog; the refund needs no answers.
            using (new Dialogs("6212345678901234567"))
            {
                Assert.True(Login().UnionPayScanCodePay(Payment((0, 20m), (15, 30m)), sale));
            }
            var refund = NewBill();
            using (new Dialogs())
            {
                Assert.True(Login().UnionPayScanCodeReturn(Payment((15, -30m)), sale, refund));
            }
            var sold = Saved("UnionpayHistory", sale).Single();
            var trade = StandIn.UnionPay.ScanTrades.Last();
            Assert.Equal(("CODE_SCAN", 30m, trade.OutTradeNo, "银联二维码"), (sold["PayMode"], sold["PayMoney"], sold["OrderId"], sold["ThirdPartyName"]));
            Assert.Equal(trade.Time.ToString("yyyyMMddHHmmss"), ((DateTime)sold["TransActionDate"]).ToString("yyyyMMddHHmmss"));
            var row = Saved("UnionpayHistory", refund).Single();
            Assert.Equal(("CODE_SCAN_REFUND", 30m, trade.OutTradeNo), (row["PayMode"], row["PayMoney"], row["OrderId"]));
            // A refund row is dated when it is saved, so only its date is compared with today.
            Assert.Equal(DateTime.Today, ((DateTime)row["TransActionDate"]).Date);
        }

        [Fact]
        public void UnionPayBankCardSaleAndRefundNameTheCardType()
        {
            // StandIn reports card type "01" for the card trades in this test. It is set back to
            // "02" afterwards because StandIn is shared with the other tests.
            StandIn.UnionPay.CardType = "01";
            var sale = NewBill();
            var refund = NewBill();
            using (var dialogs = new Dialogs())
            {
                Assert.True(Login().UnionPaySwipeCardPay(Payment((0, 20m), (16, 99.90m)), sale));
                Assert.True(Login().UnionPaySwipeCardReturn(Payment((16, -99.90m)), sale, refund));
                // A scan-code refund against a bank-card sale finds no original trade and is
                // refused.
                Assert.False(Login().UnionPayScanCodeReturn(Payment((15, -1m)), sale, NewBill()));
                Assert.Equal(new[] { "原交易不存在" }, dialogs.Messages);
            }
            StandIn.UnionPay.CardType = "02";
            var sold = Saved("UnionpayHistory", sale).Single();
            Assert.Equal(("BANKCARD", 99.90m, "贷记卡", "SVC001"), (sold["PayMode"], sold["PayMoney"], sold["ThirdPartyName"], sold["TerminalCode"]));
            var row = Saved("UnionpayHistory", refund).Single();
            Assert.Equal(("BANKCARDREFUND", 99.90m, "贷记卡"), (row["PayMode"], row["PayMoney"], row["ThirdPartyName"]));
            // The refund's trace number is expected to be one higher than the sale's trace number.
            Assert.Equal(int.Parse((string)sold["TraceNo"]) + 1, int.Parse((string)row["TraceNo"]));
        }

        [Fact]
        public void UnionPayRefusesAShopWithoutAccount()
        {
            // AddShop() with no rows creates a shop without UnionPay merchant data, so the sale is
            // refused with a message.
            var webPay = Login(AddShop());
            using (var dialogs = new Dialogs())
            {
                Assert.False(webPay.UnionPayScanCodePay(Payment((15, 5m)), NewBill()));
                Assert.Equal(new[] { "找不到银联支付商户信息" }, dialogs.Messages);
            }
        }
    }
}
