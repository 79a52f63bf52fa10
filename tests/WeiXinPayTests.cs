/*
 * Checks WeChat Pay sales and refunds through WebPay against StandIn.WeiXinPay.Trades. The tests
 * cover a normal sale, a rejected code, a sale the cashier must confirm by trade number, and a
 * refund with its refused follow-up. Rows are read from CheckWeixinPay and matched to trades by
 * OutTradeNo.
 */
using System;
using System.Linq;
using Xunit;
using static Torvoza.Eip.Tests.BackOffice;

namespace Torvoza.Eip.Tests
{
    public class WeiXinPayTests
    {
        private const string Code = "134567890123456789";

        [Fact]
        public void SaleSavesTheProvidersTrade()
        {
            var webPay = Login();
            var bill = NewBill();
            using (new Dialogs(Code))
            {
                Assert.True(webPay.WeixinPaySale(Payment((0, 20m), (2, 8.80m)), bill));
            }
            var row = Saved("CheckWeixinPay", bill).Single();
            var trade = StandIn.WeiXinPay.Trades[(string)row["OutTradeNo"]];
            // The pay code is stored in the Openid column.
            Assert.Equal((trade.TradeNo, trade.PayCode), (row["TradeNo"], row["Openid"]));
            Assert.Equal(("10000100", 8.80m, false), (row["MchID"], row["Amount"], row["IsManual"]));
        }

        [Fact]
        public void SaleIsRefusedForABadCode()
        {
            var webPay = Login();
            var bill = NewBill();
            // The same code that Alipay accepts is rejected here, and the message starts with the
            // provider's error code.
            using (var dialogs = new Dialogs("281234567890123456"))
            {
                Assert.False(webPay.WeixinPaySale(Payment((2, 8.80m)), bill));
                Assert.StartsWith("AUTH_CODE_INVALID", dialogs.Messages.Single());
            }
            Assert.Empty(Saved("CheckWeixinPay", bill));
        }

        [Fact]
        public void WhileTheUserIsPayingTheCashierConfirmsTheTransactionNumber()
        {
            var webPay = Login();
            var bill = NewBill();
            // Reading the last trade only when the dialog opens gives the number of the trade
            // created by this sale.
            Func<string> shownOnThePhone = () => StandIn.WeiXinPay.Trades.Values.Last().TradeNo;
            // The answers are used in order: the code, then a wrong number that produces the
            // recorded message, then the right number, which lets the sale succeed.
            using (var dialogs = new Dialogs(Code, "4200000000000000000000000000", shownOnThePhone))
            {
                Assert.True(webPay.WeixinPaySale(Payment((2, 1000m)), bill));
                Assert.Equal(new[] { "交易号为 [4200000000000000000000000000]的单据，未支付成功，请检查。" }, dialogs.Messages);
            }
            var row = Saved("CheckWeixinPay", bill).Single();
            // A sale confirmed by typed number is saved with IsManual true.
            Assert.Equal((StandIn.WeiXinPay.Trades.Values.Last().TradeNo, true, 1000m), (row["TradeNo"], row["IsManual"], row["Amount"]));
        }

        [Fact]
        public void RefundSavesTheNegativeAmount()
        {
            var webPay = Login();
            var sale = NewBill();
            using (new Dialogs(Code))
            {
                webPay.WeixinPaySale(Payment((2, 8.80m)), sale);
            }
            var refund = NewBill();
            webPay = Login(); // a new bill, a new WebPay
            using (var dialogs = new Dialogs())
            {
                Assert.True(webPay.WeixinPayReturn(Payment((2, -8.80m)), sale, refund));
                var row = Saved("CheckWeixinPay", refund).Single();
                Assert.Equal((-8.80m, Saved("CheckWeixinPay", sale).Single()["TradeNo"]), (row["Amount"], row["TradeNo"]));
                // StandIn keeps the refunded amount in cents, so 8.80 is recorded as 880.
                Assert.Equal(8.80m * 100, StandIn.WeiXinPay.Trades[(string)row["OutTradeNo"]].Refunded);

                // A bill that never used WeChat Pay is refused with one message.
                Assert.False(webPay.WeixinPayReturn(Payment((2, -1m)), NewBill(), NewBill()));
                Assert.Equal(new[] { "原单没有使用微信支付，不能使用微信支付退款！" }, dialogs.Messages);
            }
        }
    }
}
