using Regent.Generic;
using Xunit;
using static Torvoza.Eip.Tests.BackOffice;

namespace Torvoza.Eip.Tests
{
    /// <summary>
    /// Tests the checks that WebPay makes before it calls any provider: when there is nothing to
    /// pay, when a sale has a negative amount, when the POS is offline, and when the only AllInPay
    /// terminal is disabled.
    /// </summary>
    public class ChecksTests
    {
        [Fact]
        public void ChecksBeforeAnyProviderIsCalled()
        {
            var webPay = Login();
            var bill = NewBill();
            using (var dialogs = new Dialogs())
            {
                // no row of the provider, or an amount of 0: nothing to do
                Assert.True(webPay.TaobaoPay2(Payment((0, 20m)), bill));
                // An amount of 0 counts as nothing to pay, so these calls succeed without a
                // dialog.
                Assert.True(webPay.WeixinPaySale(Payment((0, 20m), (2, 0m)), bill));
                Assert.True(webPay.LiChuYunMiReturn(Payment((1003, 0m)), "B0", bill, "1003"));
                Assert.Empty(dialogs.Messages);
                Assert.Empty(Saved("CheckAlipay", bill));

                // a negative amount on a sale
                Assert.False(webPay.TaobaoPay2(Payment((0, 20m), (1, -5m)), bill));
                // Each refusal shows one message, and they are recorded in call order.
                Assert.False(webPay.UnionPaySwipeCardPay(Payment((16, -5m)), bill));
                Assert.Equal(new[] { "选择撤销单号才能用支付宝退款", "开启按单退换货才能用银联支付退款" }, dialogs.Messages);

                // offline
                dialogs.Messages.Clear();
                // Login resets this flag, so forcing it here only affects this test.
                GenericObject.IsOffline = true;
                Assert.False(webPay.AllInPaySale(Payment((21, 5m)), bill));
                Assert.False(webPay.KuaiQianScanCodeReturn(Payment((24, -5m)), "B0", bill));
                Assert.Equal(new[] { "离线不能使用通联扫码支付", "离线不能使用快钱扫码支付" }, dialogs.Messages);
            }
        }

        [Fact]
        public void AllInPayRefusesAShopWhoseOnlyTerminalIsDisabled()
        {
            // The shop's only terminal has Enable=false, so the sale is refused.
            var shop = AddShop("CustomerAllInPay:OrgID=1,CusID=2,EncryKey=k,EncryVec=v", "AllInPayTerminalInfo:MachineID=,TermNo=T9,Enable=false");
            var webPay = Login(shop);
            using (var dialogs = new Dialogs())
            {
                Assert.False(webPay.AllInPaySale(Payment((21, 5m)), NewBill()));
                Assert.Equal(new[] { "请启用通联扫码支付终端信息" }, dialogs.Messages);
            }
        }
    }
}
