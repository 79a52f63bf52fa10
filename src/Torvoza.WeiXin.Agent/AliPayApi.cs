/*
 * Sends WeiXin payment requests through the back office. The transaction table is copied, renamed
 * WeiXinPay, written as XML with schema and posted under weixin/Pay, Query or Refund, and the XML
 * answer is loaded into a DataSet. An HTTP error that carries a response is rethrown as an
 * Exception whose message is that body.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using Torvoza.Common;

namespace Torvoza.WeiXin.Agent
{
    /// <summary>
    /// 微信刷卡支付接口：发送交易表，返回后台应答的 DataSet
    /// </summary>
    public static class AliPayApi
    {
        public static DataSet Pay(DataTable dt)
        {
            return Send("weixin/Pay", dt);
        }

        /// <summary>
        /// 查询交易，paid 为是否已支付成功
        /// </summary>
        public static DataSet Query(DataTable dt, ref bool paid)
        {
            var ds = Send("weixin/Query", dt);
            // Only trade_state "SUCCESS" in the first row of the first table sets paid; an answer
            // without that table or row throws.
            paid = ConvertService.ConvertToString(ds.Tables[0].Rows[0]["trade_state"]) == "SUCCESS";
            return ds;
        }

        public static DataSet Refund(DataTable dt)
        {
            return Send("weixin/Refund", dt);
        }

        private static DataSet Send(string action, DataTable dt)
        {
            // The copy lets the table be renamed without touching the caller's table.
            var request = dt.Copy();
            request.TableName = "WeiXinPay";
            var writer = new StringWriter();
            request.WriteXml(writer, XmlWriteMode.WriteSchema);
            var service = Service.GetWeiXinService();
            string answer;
            try
            {
                answer = HttpWebResponseUtility.PostResponse(service.Url + action, writer.ToString(), Encoding.UTF8, "text/xml",
                    service.Timeout / 1000, null);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Timeouts and connection failures have no Response and pass through as the
                // original WebException.
                using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                {
                    throw new Exception(reader.ReadToEnd(), ex);
                }
            }
            var ds = new DataSet();
            ds.ReadXml(new StringReader(answer));
            return ds;
        }
    }
}
