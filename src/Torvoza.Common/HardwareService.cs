using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Torvoza.Common
{
    public static class HardwareService
    {
        /// <summary>
        /// 本机第一个 IPv4 地址
        /// </summary>
        public static string GetIPAddress()
        {
            var address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
            return (address ?? IPAddress.Loopback).ToString();
        }
    }
}
