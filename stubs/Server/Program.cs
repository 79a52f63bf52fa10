// Stand-in for the back-office server and the payment providers behind it (not the real services):
// Server.exe [port] [store file] [card number:card type]
using System;
using System.Threading;

namespace Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            var server = new BackOfficeServer(port, args.Length > 1 ? args[1] : "EipStore.xml");
            if (args.Length > 2)
            {
                var card = args[2].Split(':');
                server.UnionPay.CardNo = card[0];
                if (card.Length > 1) server.UnionPay.CardType = card[1];
            }
            server.Start();
            Console.WriteLine($"Back office stand-in on http://127.0.0.1:{port}/, store {server.StoreFile}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
