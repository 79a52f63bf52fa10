/*
 * Shop-level lookups and UI helpers for the POS payment code. AllInPay and UnionPay merchant
 * settings are read from back-office tables keyed by GlobalObject.ShopID through
 * Torvoza.Com.Agent.Common, so the shop id must be set before any call. When no row is found, a
 * message box is shown and the method returns false with empty out values. It also pulls the
 * innermost message out of a chained exception text and writes separate AllInPay and UnionPay log
 * files.
 */
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Regent.Generic;
using Torvoza.Common;
using Torvoza.Core;

namespace Regent.Pos
{
    public static class BusinessCommon
    {
        public static void ShowMessage(string text, string caption = "提示")
        {
            MessageBox.Show(text, caption);
        }

        /// <summary>
        /// Customer_Name of the shop's first Customer row, or "" when there is none.
        /// </summary>
        public static string GetCustomerName(string shopID)
        {
            var dt = Torvoza.Com.Agent.Common.SelectTableDataByID("Customer", "", "Customer_ID", shopID);
            return GenericCommon.IsHasRow(dt) ? ConvertService.ConvertToString(dt.Rows[0]["Customer_Name"]) : "";
        }

        /// <summary>
        /// 异常信息中最后一个 ---> 之后到行尾的文字
        /// </summary>
        public static string GetExceptionMessage(string message)
        {
            // Example: "A ---> B ---> Refused\r\n   at X" gives "Refused": the last arrow is
            // found, its four characters skipped, the text cut at the first line break and
            // trimmed. Null or arrow-free text gives "".
            var index = message?.LastIndexOf("--->") ?? -1;
            if (index < 0) return "";
            var text = message.Substring(index + 4);
            var end = text.IndexOfAny(new[] { '\r', '\n' });
            return (end < 0 ? text : text.Substring(0, end)).Trim();
        }

        public static bool GetCustAllInPayRequestInfo(out string orgid, out string cusid, out string encryKey, out string encryVec, out string subject)
        {
            // Every out value starts empty, so all are assigned on the early false return too.
            orgid = cusid = encryKey = encryVec = subject = "";
            // The shop comes from GlobalObject.ShopID, not from a parameter.
            var dt = Torvoza.Com.Agent.Common.SelectTableDataByID("CustomerAllInPay", "", "Customer_ID", GlobalObject.ShopID);
            if (!GenericCommon.IsHasRow(dt))
            {
                ShowMessage("找不到通联扫码支付商户信息");
                return false;
            }
            var row = dt.Rows[0];
            orgid = ConvertService.ConvertToString(row["OrgID"]);
            cusid = ConvertService.ConvertToString(row["CusID"]);
            encryKey = ConvertService.ConvertToString(row["EncryKey"]);
            encryVec = ConvertService.ConvertToString(row["EncryVec"]);
            subject = ConvertService.ConvertToString(row["Subject"]);
            return true;
        }

        public static bool GetCustUnionPayScanCodeRequestInfo(string machine, out string merchantCode, out string orgCode, out string encryKey, out string termCode)
        {
            // Without a row, row?[...] yields null, which ConvertToString turns into "", so every
            // out value is empty and the result is false.
            var row = GetCustUnionPayRow(machine);
            merchantCode = ConvertService.ConvertToString(row?["MerchantCode"]);
            orgCode = ConvertService.ConvertToString(row?["OrgCode"]);
            encryKey = ConvertService.ConvertToString(row?["EncryKey"]);
            termCode = ConvertService.ConvertToString(row?["TermCode"]);
            return row != null;
        }

        public static bool GetCustUnionPaySwipeCardRequestInfo(string machine, out string merchantCode, out string orgCode, out string encryKey,
            out string cashSn, out string service, out string scanCodeSn, out string cashierCode)
        {
            var row = GetCustUnionPayRow(machine);
            merchantCode = ConvertService.ConvertToString(row?["MerchantCode"]);
            orgCode = ConvertService.ConvertToString(row?["OrgCode"]);
            encryKey = ConvertService.ConvertToString(row?["EncryKey"]);
            cashSn = ConvertService.ConvertToString(row?["CashSn"]);
            service = ConvertService.ConvertToString(row?["Service"]);
            scanCodeSn = ConvertService.ConvertToString(row?["ScanCodeSn"]);
            cashierCode = ConvertService.ConvertToString(row?["CashierCode"]);
            return row != null;
        }

        /// <summary>
        /// 本机的银联商户信息，没有时取门店的（机器号为空）
        /// </summary>
        private static DataRow GetCustUnionPayRow(string machine)
        {
            // Example: with rows whose MachineID is "01" and "" (or DBNull, which ConvertToString
            // also turns into ""), machine "01" gets its own row and machine "02" the shop-wide
            // one; with neither, null.
            var dt = Torvoza.Com.Agent.Common.SelectTableDataByID("CustomerUnionPay", "", "Customer_ID", GlobalObject.ShopID);
            var rows = dt.AsEnumerable();
            var row = rows.FirstOrDefault(x => ConvertService.ConvertToString(x["MachineID"]) == machine)
                ?? rows.FirstOrDefault(x => ConvertService.ConvertToString(x["MachineID"]) == "");
            // The message is shown here once, so neither caller shows one itself.
            if (row == null) ShowMessage("找不到银联支付商户信息");
            return row;
        }

        /// <summary>
        /// Appends to AllInPay plus the date in the Log folder, kept apart from the general Log
        /// file.
        /// </summary>
        public static void WriteAllInPayTextLog(string text)
        {
            GenericCommon.WriteTextLog(text, "AllInPay");
        }

        public static void WriteUnionPayTextLog(string text)
        {
            GenericCommon.WriteTextLog(text, "UnionPay");
        }
    }
}
