/*
 * Static helpers for the POS business code: a process-wide offline flag, a first-row lookup on a
 * DataTable, and thin forwards to ConvertService and GenericCommon for lenient conversion, row
 * checks and text logging.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Common;

namespace Regent.Generic
{
    public static class GenericObject
    {
        /// <summary>
        /// 是否离线（由前台根据服务连接情况设置）
        /// </summary>
        public static bool IsOffline { get; set; }

        public static DataRow GetDataRowByDataTableSelect(DataTable dt, string filter)
        {
            // Select takes a DataTable filter expression such as "PaymentPlatformID = 3"; a null
            // table or no matching row gives null, while a malformed expression throws.
            return dt?.Select(filter).FirstOrDefault();
        }

        public static decimal ConvertToDecimal(object value)
        {
            return ConvertService.ConvertToDecimal(value);
        }

        public static int ConvertToInt(object value)
        {
            return ConvertService.ConvertToInt(value);
        }

        public static string ConvertToString(object value)
        {
            return ConvertService.ConvertToString(value);
        }

        public static bool IsHasRow(DataTable dt)
        {
            return GenericCommon.IsHasRow(dt);
        }

        public static void WriteTextLog(string text)
        {
            GenericCommon.WriteTextLog(text);
        }

        /// <summary>
        /// 隐藏字符串不解码
        /// </summary>
        public static string EncryptEx(string text)
        {
            throw new NotSupportedException("Hidden strings are not decoded.");
        }
    }
}
