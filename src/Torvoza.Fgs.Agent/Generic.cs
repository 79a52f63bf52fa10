/*
 * SaveDataTable sends only rows in Added state, as XML with schema, then accepts all changes, so a
 * repeat call sends nothing. When there are no added rows no request is made, and if the post
 * throws the rows stay Added. GetServerDate parses the answer with the invariant culture.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using Regent.Generic;

namespace Torvoza.Fgs.Agent
{
    public static class Generic
    {
        /// <summary>
        /// 把表中新增的行保存到后台
        /// </summary>
        public static void SaveDataTable(DataTable dt)
        {
            var added = dt.GetChanges(DataRowState.Added);
            if (added == null) return;
            var writer = new StringWriter();
            added.WriteXml(writer, XmlWriteMode.WriteSchema);
            WebServiceRegentGeneric.Post("data/save", writer.ToString(), 30);
            dt.AcceptChanges();
        }

        public static DateTime GetServerDate()
        {
            return DateTime.Parse(WebServiceRegentGeneric.Post("data/date", "", 30), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }
}
