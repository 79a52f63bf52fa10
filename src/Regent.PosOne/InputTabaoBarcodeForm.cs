/*
 * Modal dialog that takes a customer's payment code from a scanner, which types it and presses
 * Enter. AcceptButton makes Enter click OK and CancelButton makes Esc click Cancel, each closing
 * the dialog with its DialogResult. The caller reads Barcode, trimmed, after ShowDialog returns
 * OK; no length or format check is made here.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Regent.PosOne
{
    /// <summary>
    /// 输入顾客付款码（扫码枪输入后回车）
    /// </summary>
    public class InputTabaoBarcodeForm : Form
    {
        private readonly TextBox _txtBarcode = new TextBox { Location = new Point(12, 36), Width = 296 };

        public InputTabaoBarcodeForm()
        {
            Text = "付款码";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(320, 110);
            var btnOK = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(152, 72) };
            var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(233, 72) };
            Controls.AddRange(new Control[] { new Label { Text = "请扫描顾客付款码：", Location = new Point(12, 12), AutoSize = true }, _txtBarcode, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        public string Barcode => _txtBarcode.Text.Trim();
    }
}
