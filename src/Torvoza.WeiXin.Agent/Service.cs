/*
 * One shared settings object for the WeiXin calls. Url is copied from GlobalObject.ServiceUrl when
 * the type is first used; Timeout is in milliseconds, so 60000 gives 60 seconds after AliPayApi
 * divides it by 1000.
 */
using Torvoza.Core;

namespace Torvoza.WeiXin.Agent
{
    /// <summary>
    /// 微信支付服务客户端（经后台转发）
    /// </summary>
    public class Service
    {
        private static readonly Service _service = new Service();

        public static Service GetWeiXinService()
        {
            return _service;
        }

        /// <summary>
        /// 超时（毫秒）
        /// </summary>
        public int Timeout { get; set; } = 60000;

        public string Url { get; set; } = GlobalObject.ServiceUrl;
    }
}
