/*
 * Starts one BackOfficeServer for the whole test run and gives the tests helpers for it. The
 * helpers log in by setting the POS globals, build payment tables, read back saved rows and add
 * shops. Test parallelization is turned off because Login writes static globals and all tests
 * share the one server.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Regent.Generic;
using Server;
using Torvoza.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Eip.Tests
{
    /// <summary>
    /// The stand-in server in the test process, and the host values that the POS sets at login.
    /// </summary>
    public static class BackOffice
    {
        private const int Port = 18090;

        /// <summary>
        /// Start runs once, on first use of BackOffice, so every test class shares the same server
        /// and store.
        /// </summary>
        public static BackOfficeServer StandIn { get; } = Start();

        private static BackOfficeServer Start()
        {
            // A new GUID in the store file name gives every run its own empty store.
            var store = Path.Combine(Path.GetTempPath(), $"EipStore-{Guid.NewGuid():N}.xml");
            var server = new BackOfficeServer(Port, store);
            var url = $"http://127.0.0.1:{Port}/";
            // Every Options row is pointed at this server before it starts, so any option URL read
            // by the POS leads back here.
            foreach (DataRow option in server.Table("Options").Rows) option["OptionValue"] = url;
            server.Start();
            GlobalObject.ServiceUrl = url;
            return server;
        }

        /// <summary>
        /// Logs in at a shop and machine, online, with no cached accounts.
        /// </summary>
        public static WebPay Login(string shopID = "S001", string machine = "M01")
        {
            // Reading StandIn forces the server to start before the globals are set and before
            // CanConnected probes it.
            _ = StandIn;
            GlobalObject.ShopID = shopID;
            GlobalObject.UserID = "U01";
            GlobalRegent.GlobalRegentObject.Machine = machine;
            // Clearing the cached partner and store IDs makes each login look the accounts up
            // again for the chosen shop.
            GlobalRegent.TaobaoPartner = null;
            GlobalRegent.AlipayStoreID = null;
            GlobalRegent.DtWeiXinPartner = null;
            // IsOffline is recomputed at each login, which undoes a test that set it to true by
            // hand.
            GenericObject.IsOffline = !new WebServiceRegentGeneric().CanConnected();
            return new WebPay();
        }

        /// <summary>
        /// Each tuple becomes one row. For example, Payment((0, 20m), (1, 12.50m)) gives two rows,
        /// platform 0 with 20 and platform 1 with 12.50.
        /// </summary>
        public static DataTable Payment(params (int platform, decimal amount)[] tenders)
        {
            var payment = new DataTable();
            payment.Columns.Add("PaymentPlatformID", typeof(int));
            payment.Columns.Add("Amount", typeof(decimal));
            foreach (var tender in tenders) payment.Rows.Add(tender.platform, tender.amount);
            return payment;
        }

        /// <summary>
        /// The rows that the back office holds for a bill.
        /// </summary>
        public static DataRow[] Saved(string table, string billID)
        {
            // Rows are matched by a string compare on CheckID, so a bill with no rows gives an
            // empty array.
            return StandIn.Table(table).AsEnumerable().Where(x => x["CheckID"] as string == billID).ToArray();
        }

        public static string NewBill()
        {
            // The result is "B" followed by 12 hex digits of a new GUID.
            return "B" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Adds a new shop to the back office with the given rows, each "Table:Column=value,Column=value".
        /// </summary>
        public static string AddShop(params string[] rows)
        {
            var shopID = "S" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Rows are added under the store's lock.
            lock (StandIn.Store)
            {
                // The Customer row always comes first, so AddShop() with no arguments makes a shop
                // with only a name.
                foreach (var definition in rows.Prepend("Customer:Customer_Name=" + shopID))
                {
                    // Each definition is split at the first ':' into the table name and its
                    // fields, and every row gets Customer_ID set to the new shop ID.
                    var parts = definition.Split(new[] { ':' }, 2);
                    var table = StandIn.Table(parts[0]);
                    var row = table.NewRow();
                    row["Customer_ID"] = shopID;
                    // Empty pairs are skipped. A field is split at the first '=', so "MachineID="
                    // stores an empty string.
                    foreach (var pair in parts[1].Split(',').Where(x => x.Length > 0))
                    {
                        var field = pair.Split(new[] { '=' }, 2);
                        row[field[0]] = field[1];
                    }
                    table.Rows.Add(row);
                }
            }
            return shopID;
        }
    }
}
