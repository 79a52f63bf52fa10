/*
 * Posts LcYunMi scan-pay and refund JSON unchanged to the back office with a 120-second timeout
 * and returns the raw answer; network errors reach the caller.
 */
using Regent.Generic;

namespace Regent.Pos
{
    /// <summary>
    /// LcYunMi 交易：把请求 JSON 发到后台，返回后台的应答 {code, message, result}
    /// </summary>
    public static class LcYunMiPayBusiness
    {
        public static string ScanPay(string json)
        {
            return WebServiceRegentGeneric.Post("lcyunmi/ScanPay", json, 120);
        }

        public static string ScanPayReturn(string json)
        {
            return WebServiceRegentGeneric.Post("lcyunmi/ScanPayReturn", json, 120);
        }
    }
}
