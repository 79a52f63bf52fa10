// Stand-in server: one trade as a payment provider records it.
using System;
using System.Collections.Generic;

namespace Server
{
    public class Trade
    {
        public string OutTradeNo { get; set; }
        public string TradeNo { get; set; }
        /// <summary>Kind of the customer's payment code (Alipay, WeiXin, UnionPay) or of card</summary>
        public string Kind { get; set; }
        public string PayCode { get; set; }
        public string Terminal { get; set; }
        /// <summary>Amount in fen</summary>
        public long Amount { get; set; }
        public long Refunded { get; private set; }
        public string Status { get; set; }
        public int Queries { get; set; }
        public DateTime Time { get; } = DateTime.Now;

        private readonly HashSet<string> _refundRequests = new HashSet<string>();

        /// <summary>
        /// Refunds at most what is left; the same request number refunds once. False when past what is left.
        /// </summary>
        public bool Refund(long amount, string requestNo)
        {
            if (requestNo != null && _refundRequests.Contains(requestNo)) return true;
            if (amount <= 0 || Refunded + amount > Amount) return false;
            Refunded += amount;
            if (requestNo != null) _refundRequests.Add(requestNo);
            return true;
        }
    }
}
