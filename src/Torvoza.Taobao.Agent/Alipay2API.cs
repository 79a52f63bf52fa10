/*
 * Alipay face-to-face calls routed through the back office. Each method puts its method name and
 * JSON biz_content into a copy of the caller's parameters, posts that as JSON to the Taobao
 * Service URL plus alipay/gateway, and wraps the parsed answer in its result type. Query and
 * cancel send only out_trade_no.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Torvoza.Common;

namespace Torvoza.Taobao.Agent
{
    /// <summary>
    /// 支付宝当面付接口
    /// </summary>
    public static class Alipay2API
    {
        public static Alipay2F2FPayResult alipay_trade_pay(Alipay2TradePayContentBuilder builder, Dictionary<string, string> parameters)
        {
            return new Alipay2F2FPayResult { response = Send("alipay.trade.pay", builder, parameters) };
        }

        public static Alipay2F2FQueryResult alipay_trade_query(string outTradeNo, Dictionary<string, string> parameters)
        {
            return new Alipay2F2FQueryResult { response = Send("alipay.trade.query", new { out_trade_no = outTradeNo }, parameters) };
        }

        public static Alipay2F2FRefundResult alipay_trade_refund(Alipay2TradeRefundContentBuilder builder, Dictionary<string, string> parameters)
        {
            return new Alipay2F2FRefundResult { response = Send("alipay.trade.refund", builder, parameters) };
        }

        public static Alipay2F2FCancelResult alipay_trade_cancel(string outTradeNo, Dictionary<string, string> parameters)
        {
            return new Alipay2F2FCancelResult { response = Send("alipay.trade.cancel", new { out_trade_no = outTradeNo }, parameters) };
        }

        private static Alipay2Response Send(string method, object bizContent, Dictionary<string, string> parameters)
        {
            // The keys method and biz_content replace same-named caller entries; biz_content is a
            // JSON string nested inside the JSON body. A null parameters dictionary throws here.
            var request = new Dictionary<string, string>(parameters) { ["method"] = method, ["biz_content"] = JsonConvert.SerializeObject(bizContent) };
            var service = Service.GetTaobaoService();
            // Milliseconds become seconds by integer division: 60000 gives 60, 1500 gives 1.
            var answer = HttpWebResponseUtility.PostResponse(service.Url + "alipay/gateway", JsonConvert.SerializeObject(request), Encoding.UTF8,
                "application/json", service.Timeout / 1000, null);
            // HTTP failures arrive as WebException; an answer that is not JSON makes Json.NET
            // throw.
            return JsonConvert.DeserializeObject<Alipay2Response>(answer);
        }
    }
}
