/*
 * Shop, user and service address shared across the process; ServiceUrl is read from app settings
 * once, when the class is first used, and is null if the key is missing.
 */
using System.Configuration;

namespace Torvoza.Core
{
    /// <summary>
    /// 登录后由前台设置的全局值
    /// </summary>
    public static class GlobalObject
    {
        public static string ShopID { get; set; }

        public static string UserID { get; set; }

        /// <summary>
        /// 后台服务地址（App.config 的 ServiceUrl）
        /// </summary>
        public static string ServiceUrl { get; set; } = ConfigurationManager.AppSettings["ServiceUrl"];
    }
}
