using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Regent.PosOne;

namespace Torvoza.Eip.Tests
{
    /// <summary>
    /// Answers the dialogs while a job runs: the next answer is typed into the payment-code or trade-number dialog
    /// (null or none left: Cancel); message boxes are recorded and closed.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly Queue<string> _answers;
        private readonly Timer _timer = new Timer { Interval = 100 };
        private bool _busy;

        public List<string> Messages { get; } = new List<string>();

        /// <summary>
        /// Called when a trade-number dialog opens, before it is answered.
        /// </summary>
        public Action OnConfirm { get; set; }

        public Dialogs(params string[] answers)
        {
            _answers = new Queue<string>(answers);
            _timer.Tick += Tick;
            _timer.Start();
        }

        private void Tick(object sender, EventArgs e)
        {
            var forms = Application.OpenForms.Cast<Form>().Where(x => x.Visible).ToList();
            var box = forms.FirstOrDefault(x => x.GetType().Name == "MessageBoxForm");
            if (box != null)
            {
                Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                box.Close();
                return;
            }
            var form = forms.FirstOrDefault(x => x is InputTabaoBarcodeForm || x is PosPayConfirmForm);
            if (form == null || _busy) return;
            _busy = true;
            form.BeginInvoke(new Action(() =>
            {
                if (form is PosPayConfirmForm) OnConfirm?.Invoke();
                var answer = _answers.Count > 0 ? _answers.Dequeue() : null;
                form.Controls.OfType<TextBox>().First().Text = answer;
                try
                {
                    ((Button)(answer == null ? form.CancelButton : form.AcceptButton)).PerformClick();
                }
                finally
                {
                    _busy = false;
                }
            }));
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
