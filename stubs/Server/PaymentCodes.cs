// Stand-in server: the kinds of customer payment codes, and numbers as the providers make them.
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Server
{
    public static class PaymentCodes
    {
        public const string Alipay = "Alipay";
        public const string WeiXin = "WeiXin";
        public const string UnionPay = "UnionPay";

        private static readonly Random _random = new Random();

        /// <summary>
        /// Alipay: 25-30 then 14-22 digits; WeChat: 10-15 then 16 digits; UnionPay QuickPass: 62 then 16-17 digits; else null.
        /// </summary>
        public static string Kind(string code)
        {
            code = code ?? "";
            if (Regex.IsMatch(code, @"^(2[5-9]|30)\d{14,22}$")) return Alipay;
            if (Regex.IsMatch(code, @"^1[0-5]\d{16}$")) return WeiXin;
            if (Regex.IsMatch(code, @"^62\d{16,17}$")) return UnionPay;
            return null;
        }

        /// <summary>
        /// A new number: the date, then random digits up to the length.
        /// </summary>
        public static string Number(int length)
        {
            var text = new StringBuilder(DateTime.Now.ToString("yyyyMMdd"));
            lock (_random)
            {
                while (text.Length < length) text.Append(_random.Next(10));
            }
            return text.ToString(0, length);
        }

        public static string Mask(string number)
        {
            return number.Substring(0, 3) + "***" + number.Substring(number.Length - 4);
        }

        public static long Fen(object yuanOrFen, bool isYuan)
        {
            var value = decimal.Parse(Convert.ToString(yuanOrFen, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            return (long)Math.Round(isYuan ? value * 100 : value);
        }

        public static string Time(DateTime time)
        {
            return time.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// One line a trade on the console: there the cashier sees what the customer's phone or the card terminal shows.
        /// </summary>
        public static void Print(string provider, string text)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {provider} {text}");
        }
    }
}
