/*
 * Reads back-office tables: the request is serialized to JSON, posted to a data action, and the
 * XML answer loaded into a new DataTable. AcceptChanges leaves the loaded rows Unchanged, so
 * Torvoza.Fgs.Agent.Generic.SaveDataTable, which sends only Added rows, will not send them back.
 */
using System.Data;
using System.IO;
using Newtonsoft.Json;
using Regent.Generic;

namespace Torvoza.Com.Agent
{
    /// <summary>
    /// 后台表数据读取
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// 按主键读取表数据；无数据时也带完整的表结构
        /// </summary>
        public static DataTable SelectTableDataByID(string table, string fields, string keyField, string keyValue)
        {
            return Read("data/select", new { table, fields, keyField, keyValue });
        }

        /// <summary>
        /// 按给定的 SQL 条件读取表数据
        /// </summary>
        public static DataTable GetTableData(string table, string fields, string where, bool isWhereSql)
        {
            return Read("data/query", new { table, fields, where });
        }

        private static DataTable Read(string action, object request)
        {
            var dt = new DataTable();
            dt.ReadXml(new StringReader(WebServiceRegentGeneric.Post(action, JsonConvert.SerializeObject(request), 30)));
            dt.AcceptChanges();
            return dt;
        }
    }
}
