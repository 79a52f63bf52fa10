/*
 * Client for the back-office data service: Post sends a UTF-8 JSON body to GlobalObject.ServiceUrl
 * plus an action path through HttpWebResponseUtility and lets its exceptions through. GetOptions
 * and CanConnected catch only WebException, giving "" or false for a network or HTTP failure.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Torvoza.Common;
using Torvoza.Core;

namespace Regent.Generic
{
    /// <summary>
    /// 后台服务客户端
    /// </summary>
    public class WebServiceRegentGeneric
    {
        /// <summary>
        /// 选项值；未设置或连不上后台时为空
        /// </summary>
        public string GetOptions(string name)
        {
            try
            {
                return Post("data/option", JsonConvert.SerializeObject(new { name }), 30);
            }
            catch (WebException)
            {
                return "";
            }
        }

        public bool CanConnected()
        {
            try
            {
                // A 5-second timeout keeps the check short; any answer but exactly "OK" counts as
                // not connected.
                return Post("data/ping", "", 5) == "OK";
            }
            catch (WebException)
            {
                return false;
            }
        }

        public DateTime GetServerDate()
        {
            // The date comes from Torvoza.Fgs.Agent.Generic, which posts to data/date and parses
            // the answer.
            return Torvoza.Fgs.Agent.Generic.GetServerDate();
        }

        /// <summary>
        /// 向后台数据服务发送请求
        /// </summary>
        internal static string Post(string action, string body, int timeoutSeconds)
        {
            return HttpWebResponseUtility.PostResponse(GlobalObject.ServiceUrl + action, body, Encoding.UTF8, "application/json",
                timeoutSeconds, null);
        }
    }
}
