/*
 * Checks KuaiQian scan-code and LcYunMi sales and refunds. Each test compares the rows saved in
 * KuaiQianPayHistory and LcYunMiPayHistory with the trades that StandIn records. Refunds reuse the
 * sale's bill ID to find the original trade, and an unknown or over-large refund is refused with
 * one message.
 */
using System.Linq;
using Xunit;
using static Torvoza.Eip.Tests.BackOffice;

namespace Torvoza.Eip.Tests
{
    public class KuaiQianLcYunMiTests
    {
        [Fact]
        public void KuaiQianSaleAndRefundAreSaved()
        {
            var sale = NewBill();
            using (new Dialogs("281234567890123456"))
            {
                // Only the platform-24 tender of 18.60 goes to KuaiQian; the platform-0 row is
                // skipped.
                Assert.True(Login().KuaiQianScanCodePay(Payment((0, 20m), (24, 18.60m)), sale));
            }
            var refund = NewBill();
            using (var dialogs = new Dialogs())
            {
                Assert.True(Login().KuaiQianScanCodeReturn(Payment((24, -18.60m)), sale, refund));
                // A bill with no KuaiQian sale has no original trade, so the refund is refused.
                Assert.False(Login().KuaiQianScanCodeReturn(Payment((24, -1m)), NewBill(), NewBill()));
                Assert.Equal(new[] { "原交易不存在" }, dialogs.Messages);
            }
            var sold = Saved("KuaiQianPayHistory", sale).Single();
            // The saved ExternalRefNumber is the key of the trade in StandIn.
            var trade = StandIn.KuaiQian.Trades[(string)sold["ExternalRefNumber"]];
            Assert.Equal((18.60m, "PUR", trade.TradeNo, "M01"), (sold["Amount"], sold["TxnType"], sold["ChannelTradeNo"], sold["MachineID"]));
            var row = Saved("KuaiQianPayHistory", refund).Single();
            // The refund row is saved with a positive amount and type RFD, and the whole sale
            // amount is marked refunded on the trade.
            Assert.Equal((18.60m, "RFD", trade.TradeNo), (row["Amount"], row["TxnType"], row["ChannelTradeNo"]));
            Assert.Equal(trade.Amount, trade.Refunded);
        }

        [Fact]
        public void LcYunMiMobileAndCardSalesAreSavedWithTheirPayTypes()
        {
            var bill = NewBill();
            // No answers are given; these LcYunMi calls are expected to complete without a
            // payment-code dialog.
            using (new Dialogs())
            {
                Assert.True(Login().LiChuYunMiScanPay(Payment((0, 20m), (1002, 6.60m)), bill));
                Assert.True(Login().LiChuYunMiCardPay(Payment((1003, 7.70m)), bill));
            }
            var rows = Saved("LcYunMiPayHistory", bill);
            // Platform 1002 is saved with type "000" and platform 1003 with "030", in the order of
            // the two sales on the same bill.
            Assert.Equal(new[] { ("000", 6.60m), ("030", 7.70m) }, rows.Select(x => ((string)x["TradeType"], (decimal)x["Amount"])));
            Assert.All(rows, x => Assert.True(StandIn.LcYunMi.Trades.ContainsKey((string)x["OutTradeNo"])));
        }

        [Fact]
        public void LcYunMiRefundKeepsBothTracesUpToWhatIsLeft()
        {
            var sale = NewBill();
            var refund = NewBill();
            using (var dialogs = new Dialogs())
            {
                Login().LiChuYunMiCardPay(Payment((1003, 7.70m)), sale);
                // After 5 of the 7.70 is refunded, 2.70 is left, so 2.71 is refused with one
                // message.
                Assert.True(Login().LiChuYunMiCardPayReturn(Payment((1003, -5m)), sale, refund));
                Assert.False(Login().LiChuYunMiScanPayReturn(Payment((1002, -2.71m)), sale, NewBill()));
                Assert.Equal(new[] { "利楚扫呗云秘退款失败：未知错误" }, dialogs.Messages);
            }
            var sold = Saved("LcYunMiPayHistory", sale).Single();
            var row = Saved("LcYunMiPayHistory", refund).Single();
            Assert.Equal((-5m, sold["OutTradeNo"], sold["TerminalTrace"]), (row["Amount"], row["OutTradeNo"], row["TerminalTrace"]));
            // The refund keeps the sale's TerminalTrace and gets a new 32-character refund trace.
            Assert.Equal(32, ((string)row["RefundTerminalTrace"]).Length);
            Assert.NotEqual(row["TerminalTrace"], row["RefundTerminalTrace"]);
        }
    }
}
