/*
 * Checks Alipay sales and refunds made through WebPay against the trades that the in-process back
 * office records. Each test logs in, runs a job while Dialogs answers the payment-code prompt, and
 * then compares the saved CheckAlipay row with the matching trade in StandIn.Alipay.Trades, using
 * OutTradeNo as the key. A refund test first makes its own sale, because a refund needs the sale's
 * bill number.
 */
using System;
using System.Linq;
using System.Threading;
using Torvoza.Taobao.Agent;
using Xunit;
using static Torvoza.Eip.Tests.BackOffice;

namespace Torvoza.Eip.Tests
{
    public class AlipayTests
    {
        private const string Code = "281234567890123456";

        [Fact]
        public void SaleSavesTheProvidersTrade()
        {
            var webPay = Login();
            var bill = NewBill();
            // Code is typed into the first payment-code dialog. The platform-0 tender of 20 is not
            // an Alipay tender, so only the 12.50 on platform 1 is charged and saved.
            using (new Dialogs(Code))
            {
                Assert.True(webPay.TaobaoPay2(Payment((0, 20m), (1, 12.50m)), bill));
            }
            var row = Saved("CheckAlipay", bill).Single();
            var trade = StandIn.Alipay.Trades[(string)row["OutTradeNo"]];
            Assert.Equal(trade.TradeNo, row["TradeNo"]);
            // The saved buyer ID keeps the first three and the last four characters of Code:
            // "281234567890123456" is stored as "281***3456".
            Assert.Equal("281***3456", row["BuyerID"]);
            Assert.Equal(12.50m, row["Amount"]);
            Assert.Equal(false, row["IsManual"]);
        }

        [Fact]
        public void SaleOf1000WaitsForTheBuyersPassword()
        {
            var webPay = Login();
            var bill = NewBill();
            using (new Dialogs(Code))
            {
                Assert.True(webPay.TaobaoPay2(Payment((1, 1000m)), bill));
            }
            var row = Saved("CheckAlipay", bill).Single();
            var trade = StandIn.Alipay.Trades[(string)row["OutTradeNo"]];
            // For this amount the trade is expected to reach TRADE_SUCCESS on its second query, so
            // the sale only completes after it polls the trade more than once.
            Assert.Equal(("TRADE_SUCCESS", 2), (trade.Status, trade.Queries));
            Assert.Equal(trade.TradeNo, row["TradeNo"]);
        }

        [Fact]
        public void SaleIsRefusedForABadCodeOrAShopWithoutPartner()
        {
            var webPay = Login();
            var bill = NewBill();
            // An answer of letters instead of a numeric code makes the back office reject the
            // payment, and no row is saved for the bill.
            using (var dialogs = new Dialogs("ABCDEFGHIJKLMNOPQR"))
            {
                Assert.False(webPay.TaobaoPay2(Payment((1, 12.50m)), bill));
                Assert.Contains("code: 40004; msg: Business Failed; sub_code: ACQ.PAYMENT_AUTH_CODE_INVALID", dialogs.Messages.Single());
            }
            Assert.Empty(Saved("CheckAlipay", bill));

            // A fresh shop from AddShop has only a Customer row and no Alipay partner, so the sale
            // stops before any trade is made and shows a single message.
            webPay = Login(AddShop());
            using (var dialogs = new Dialogs(Code))
            {
                Assert.False(webPay.TaobaoPay2(Payment((1, 12.50m)), bill));
                Assert.Equal(new[] { "找不到签约的支付宝账号" }, dialogs.Messages);
            }
        }

        [Fact]
        public void WhenThePayCallFailsTheCashierConfirmsOrGivesUp()
        {
            var webPay = Login();
            var service = Service.GetTaobaoService();
            var url = service.Url;
            // Nothing listens on port 1, so the pay call fails and WebPay falls back to asking the
            // cashier for a trade number.
            service.Url = "http://127.0.0.1:1/";
            var count = StandIn.Alipay.Trades.Count;
            Func<string> reconnected = () =>
            {
                service.Url = url;
                return "2026121400000000000000000001";
            };
            // The answers are used in order: Code for the payment, then the function, which
            // restores the service URL before it returns a trade number to confirm, then null,
            // which cancels.
            using (var dialogs = new Dialogs(Code, reconnected, null))
            {
                Assert.False(webPay.TaobaoPay2(Payment((1, 12.50m)), NewBill()));
                Assert.Equal(2, dialogs.Messages.Count);
                Assert.Equal("交易号为 [2026121400000000000000000001]的单据，未支付成功，请检查。", dialogs.Messages[1]);
            }
            service.Url = url;
            var trade = StandIn.Alipay.Trades.Values.Last();
            // The confirmed number does not match a paid trade, so the one trade this test created
            // is expected to end up TRADE_CLOSED.
            Assert.Equal((count + 1, "TRADE_CLOSED"), (StandIn.Alipay.Trades.Count, trade.Status));
        }

        [Fact]
        public void RefundSavesTheNegativeAmountUpToWhatIsLeft()
        {
            var webPay = Login();
            var sale = NewBill();
            using (new Dialogs(Code))
            {
                webPay.TaobaoPay2(Payment((1, 12.50m)), sale);
            }
            var refund = NewBill();
            using (var dialogs = new Dialogs())
            {
                // Only the platform-1 tender is refunded, and it is saved as a negative amount
                // with quantity -1, carrying the sale's TradeNo.
                Assert.True(webPay.TaobaoPayReturn2(Payment((0, -20m), (1, -12.50m)), sale, refund));
                var row = Saved("CheckAlipay", refund).Single();
                Assert.Equal((-12.50m, -1), (row["Amount"], row["Quantity"]));
                Assert.Equal(Saved("CheckAlipay", sale).Single()["TradeNo"], row["TradeNo"]);

                Thread.Sleep(1000); // a refund request number holds the second
                // The sale's 12.50 has already been fully refunded, so a further 1 is refused. A
                // bill that never used Alipay is refused before any request is sent.
                Assert.False(webPay.TaobaoPayReturn2(Payment((1, -1m)), sale, NewBill()));
                Assert.False(webPay.TaobaoPayReturn2(Payment((1, -1m)), NewBill(), NewBill()));
                Assert.Equal(new[] { "交易请求失败", "原单没有使用支付宝，不能使用支付宝退款！" }, dialogs.Messages);
            }
        }
    }
}
