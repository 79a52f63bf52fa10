// Example: pays or refunds one bill the way the POS checkout does.
// Example.exe METHOD PLATFORM:AMOUNT[,PLATFORM:AMOUNT...] BILL_ID [ORIGINAL_BILL_ID]
using System;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Linq;
using Regent.Generic;
using Torvoza.Core;
using Torvoza.Eip;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// WinForms message boxes and dialogs, such as BusinessCommon.ShowMessage, need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Exit code 2 marks bad usage, apart from 1 for a failed payment and 0 for success.
            if (args.Length < 3)
            {
                Console.WriteLine("Example.exe METHOD PLATFORM:AMOUNT[,PLATFORM:AMOUNT...] BILL_ID [ORIGINAL_BILL_ID]");
                return 2;
            }
            // Set these before WebPay runs: merchant lookups read GlobalObject.ShopID, and
            // IsOffline is true when the ping fails or answers anything but OK.
            GlobalObject.ShopID = ConfigurationManager.AppSettings["ShopID"];
            GlobalObject.UserID = ConfigurationManager.AppSettings["UserID"];
            GlobalRegent.GlobalRegentObject.Machine = ConfigurationManager.AppSettings["Machine"];
            GenericObject.IsOffline = !new WebServiceRegentGeneric().CanConnected();

            var payment = new DataTable();
            payment.Columns.Add("PaymentPlatformID", typeof(int));
            payment.Columns.Add("Amount", typeof(decimal));
            // "1:12.50,3:7" gives two rows, platform 1 with 12.50 and platform 3 with 7; the
            // invariant culture keeps the dot as decimal point on any locale, and a pair without a
            // colon or number throws.
            foreach (var pair in args[1].Split(','))
            {
                var parts = pair.Split(':');
                payment.Rows.Add(int.Parse(parts[0]), decimal.Parse(parts[1], CultureInfo.InvariantCulture));
            }

            var webPay = new WebPay();
            // The method is found by its exact public name; a name WebPay lacks gives null and the
            // call below throws.
            var method = typeof(WebPay).GetMethod(args[0]);
            // With an original bill, the arguments are the table, the original bill id, then the
            // bill id, the reverse of the command line; the result must be a bool.
            var result = (bool)method.Invoke(webPay, args.Length > 3
                ? new object[] { payment, args[3], args[2] }
                : new object[] { payment, args[2] });
            Console.WriteLine(result);
            // Each non-null public DataTable property of WebPay is printed after the call, one
            // line per row as "TableName: column=value, ...".
            foreach (var property in typeof(WebPay).GetProperties().Where(x => x.PropertyType == typeof(DataTable)))
            {
                if (!(property.GetValue(webPay) is DataTable saved)) continue;
                foreach (DataRow row in saved.Rows)
                {
                    Console.WriteLine(saved.TableName + ": " + string.Join(", ", saved.Columns.Cast<DataColumn>().Select(x => x.ColumnName + "=" + row[x])));
                }
            }
            return result ? 0 : 1;
        }
    }
}
