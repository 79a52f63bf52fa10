// Stand-in for DevExpress.Utils.WaitDialogForm (DevExpress is not served by any package registry):
// a plain WinForms window that shows its caption while a payment request is sent.
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public class WaitDialogForm : Form
    {
        private readonly Label _label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public WaitDialogForm()
        {
            Text = "请稍候";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 80);
            ShowInTaskbar = false;
            Controls.Add(_label);
        }

        public string Caption
        {
            get { return _label.Text; }
            set { _label.Text = value; }
        }
    }
}
