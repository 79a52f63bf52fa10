/*
 * Carries a value to an event handler, which sets Cancel to stop the action.
 */
using System;

namespace Torvoza.Controls
{
    public class CommonCustomerEventArgs : EventArgs
    {
        public object Value { get; set; }

        public bool Cancel { get; set; }
    }
}
