using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Regent.PosOne;

namespace Torvoza.Eip.Tests
{
    /// <summary>
    /// Answers the dialogs while a job runs: the next answer (a text, or a function that gives it when the dialog opens) is
    /// typed into the payment-code or trade-number dialog (null or none left: Cancel); message boxes are recorded and closed.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly Queue<object> _answers;
        private readonly Timer _timer = new Timer { Interval = 100 };
        private bool _busy;

        public List<string> Messages { get; } = new List<string>();

        public Dialogs(params object[] answers)
        {
            _answers = new Queue<object>(answers);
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
                var next = _answers.Count > 0 ? _answers.Dequeue() : null;
                var answer = next is Func<string> give ? give() : (string)next;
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
