/*
 * Modal dialog where the cashier types the trade number shown on the customer's phone to confirm a
 * payment by hand. OK first checks the length, then raises BeforeOK so the caller can check the
 * number and keep the dialog open by setting Cancel. Only after both checks pass is TradeNo set
 * and the dialog closed with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Torvoza.Controls;

namespace Regent.PosOne
{
    /// <summary>
    /// 输入顾客手机上显示的交易单号，手工确认支付
    /// </summary>
    public class PosPayConfirmForm : Form
    {
        public enum PayType
        {
            Alipay,
            WeiXin
        }

        private readonly int _length;
        private readonly TextBox _txtTradeNo = new TextBox { Location = new Point(12, 36), Width = 296 };

        public event EventHandler<CommonCustomerEventArgs> BeforeOK;

        public string TradeNo { get; private set; }

        public PosPayConfirmForm(int length, PayType type)
        {
            _length = length;
            Text = type == PayType.Alipay ? "支付宝交易确认" : "微信支付交易确认";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(320, 110);
            // Unlike Cancel, OK has no DialogResult, so a click does not close the form before
            // BtnOK_Click has checked the entry.
            var btnOK = new Button { Text = "确定", Location = new Point(152, 72) };
            var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(233, 72) };
            btnOK.Click += BtnOK_Click;
            Controls.AddRange(new Control[] { new Label { Text = $"请输入{length}位交易单号：", Location = new Point(12, 12), AutoSize = true }, _txtTradeNo, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            var tradeNo = _txtTradeNo.Text.Trim();
            // With length 28, a 27-character entry only shows the message and leaves the dialog
            // open.
            if (tradeNo.Length != _length)
            {
                MessageBox.Show($"交易单号应为{_length}位", Text);
                return;
            }
            var args = new CommonCustomerEventArgs { Value = tradeNo };
            // With no subscriber nothing can veto; a handler gets the trimmed number in Value.
            BeforeOK?.Invoke(this, args);
            if (args.Cancel) return;
            TradeNo = tradeNo;
            DialogResult = DialogResult.OK;
        }
    }
}
