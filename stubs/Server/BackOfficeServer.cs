// Stand-in for the back-office server: the data service over a DataSet store file, and the routes of the payment providers.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class BackOfficeServer
    {
        private readonly HttpListener _listener = new HttpListener();

        public string StoreFile { get; }

        public DataSet Store { get; } = new DataSet();

        public Alipay Alipay { get; } = new Alipay();
        public WeiXinPay WeiXinPay { get; } = new WeiXinPay();
        public AllInPay AllInPay { get; } = new AllInPay();
        public UnionPay UnionPay { get; } = new UnionPay();
        public KuaiQian KuaiQian { get; }
        public LcYunMi LcYunMi { get; } = new LcYunMi();

        public BackOfficeServer(int port, string storeFile)
        {
            StoreFile = Path.GetFullPath(storeFile);
            Store.ReadXml(File.Exists(StoreFile) ? StoreFile : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EipData.xml"), XmlReadMode.ReadSchema);
            Store.AcceptChanges();
            KuaiQian = new KuaiQian(this);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var status = 200;
                string answer;
                try
                {
                    lock (Store) answer = Handle(context.Request.Url.AbsolutePath.Trim('/'), body);
                }
                catch (Exception ex)
                {
                    status = 500;
                    answer = ex.Message;
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Handle(string path, string body)
        {
            var slash = path.IndexOf('/');
            var area = path.Substring(0, slash < 0 ? path.Length : slash).ToLowerInvariant();
            var action = slash < 0 ? "" : path.Substring(slash + 1);
            switch (area)
            {
                case "data": return Data(action, body);
                case "alipay": return Alipay.Handle(JObject.Parse(body));
                case "weixin": return WeiXinPay.Handle(action, body);
                case "api":
                    return action.StartsWith("allinpay/", StringComparison.OrdinalIgnoreCase)
                        ? AllInPay.Handle(action.Substring(9), JObject.Parse(body))
                        : UnionPay.Handle(action.Substring(action.IndexOf('/') + 1), JObject.Parse(body));
                case "kuaiqian": return KuaiQian.Handle(action, JObject.Parse(body));
                case "lcyunmi": return LcYunMi.Handle(action, JObject.Parse(body));
                default: throw new InvalidOperationException("Unknown path " + path);
            }
        }

        private string Data(string action, string body)
        {
            switch (action)
            {
                case "ping": return "OK";
                case "date": return DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
                case "option":
                    var name = (string)JObject.Parse(body)["name"];
                    var option = Store.Tables["Options"].AsEnumerable().FirstOrDefault(x => string.Equals(x["OptionName"] as string, name, StringComparison.OrdinalIgnoreCase));
                    return option?["OptionValue"] as string ?? "";
                case "select":
                    var select = JObject.Parse(body);
                    var table = Table((string)select["table"]);
                    var keyValue = (string)select["keyValue"];
                    return Write(table, table.AsEnumerable().Where(x => Convert.ToString(x[(string)select["keyField"]], CultureInfo.InvariantCulture) == keyValue).ToArray());
                case "query":
                    var query = JObject.Parse(body);
                    table = Table((string)query["table"]);
                    return Write(table, Select(table, (string)query["where"]));
                case "save":
                    Save(body);
                    return "OK";
                default: throw new InvalidOperationException("Unknown data action " + action);
            }
        }

        /// <summary>
        /// The rows that a where clause of the POS selects: a leading AND is dropped, ORDER BY becomes the sort.
        /// </summary>
        public static DataRow[] Select(DataTable table, string where)
        {
            var parts = Regex.Split(where ?? "", @"\bORDER\s+BY\b", RegexOptions.IgnoreCase);
            var filter = Regex.Replace(parts[0].Trim(), @"^AND\b", "", RegexOptions.IgnoreCase).Trim();
            return table.Select(filter, parts.Length > 1 ? parts[1].Trim() : "");
        }

        public DataTable Table(string name)
        {
            return Store.Tables[name] ?? throw new InvalidOperationException("Unknown table " + name);
        }

        private static string Write(DataTable table, DataRow[] rows)
        {
            var result = table.Clone();
            foreach (var row in rows) result.ImportRow(row);
            var writer = new StringWriter();
            result.WriteXml(writer, XmlWriteMode.WriteSchema);
            return writer.ToString();
        }

        private void Save(string xml)
        {
            var incoming = new DataTable();
            incoming.ReadXml(new StringReader(xml));
            var table = Table(incoming.TableName);
            foreach (DataRow row in incoming.Rows)
            {
                var stored = table.NewRow();
                foreach (DataColumn column in incoming.Columns)
                {
                    if (table.Columns.Contains(column.ColumnName)) stored[column.ColumnName] = row[column];
                }
                table.Rows.Add(stored);
            }
            Store.AcceptChanges();
            Store.WriteXml(StoreFile, XmlWriteMode.WriteSchema);
        }
    }
}
