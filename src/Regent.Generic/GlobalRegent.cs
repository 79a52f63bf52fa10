/*
 * Process-wide holders for the POS machine number and the Alipay and WeiXin partner settings once
 * read. RegentObject.ShopID reads GlobalObject.ShopID on each access instead of keeping a copy, so
 * it follows later changes.
 */
using System.Data;
using Torvoza.Core;

namespace Regent.Generic
{
    /// <summary>
    /// 前台全局值及已读取的支付账号
    /// </summary>
    public static class GlobalRegent
    {
        public static RegentObject GlobalRegentObject { get; } = new RegentObject();

        public static string TaobaoPartner { get; set; }

        public static string TaobaoMD5Key { get; set; }

        public static string TaobaoSellerEmail { get; set; }

        public static string AlipayStoreID { get; set; }

        public static DataTable DtWeiXinPartner { get; set; }

        public class RegentObject
        {
            /// <summary>
            /// 机器号（登录时设置）
            /// </summary>
            public string Machine { get; set; }

            public string ShopID => GlobalObject.ShopID;
        }
    }
}
