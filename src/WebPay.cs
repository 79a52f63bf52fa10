using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Regent.Generic;
using Regent.Pos;
using Regent.PosOne;
using Regent.Security;
using Torvoza.Common;
using Torvoza.Com.Agent;
using Torvoza.Controls;
using Torvoza.Core;
using Torvoza.Fgs.Agent;
using Torvoza.Taobao.Agent;
using Torvoza.Taobao.Agent.TaobaoService;
using Torvoza.WeiXin.Agent;
using KuaiQianModel = Torvoza.Pos.KuaiQianPay.Model;
using LcYunMiModel = Torvoza.Pos.LcYunMiPay.Model;

namespace Torvoza.Eip
{
    /// <summary>
    /// 第三方支付交易
    /// </summary>
    public class WebPay
    {
        /// <summary>
        /// 连接注册服务类
        /// </summary>
        private Regent.Generic.WebServiceRegentGeneric _RegentGeneric = new Regent.Generic.WebServiceRegentGeneric();

        /// <summary>
        /// Trade number and buyer logon id of the Alipay sale in progress, taken from the gateway
        /// reply or filled in by manual confirmation; TaobaoPay2 copies them into the CheckAlipay
        /// row it saves.
        /// </summary>
        private AlipayAcquireCreateandpayResponse _AlipayResponse = null;
        /// <summary>
        /// Amount and merchant out_trade_no of the Alipay sale in progress.
        /// posPayConfirmForm2_BeforeOK queries the gateway with OutTradeNo from this object, so
        /// TaobaoPay2 must assign it before the confirmation form is shown, which it does just
        /// before building that form.
        /// </summary>
        private AlipayAcquireCreateandpayRequest _AlipayRequest = null;
        /// <summary>
        /// Rebuilt on every successful Alipay refund; its trade number and buyer id go into the
        /// negative CheckAlipay row.
        /// </summary>
        private AlipayAcquireRefundResponse _AlipayResponseReturn = null;
        /// <summary>
        /// Holds the original merchant out_trade_no and the absolute refund amount for the refund
        /// row written by TaobaoPayReturn2.
        /// </summary>
        private AlipayAcquireRefundRequest _AlipayRequestReturn = null;
        /// <summary>
        /// One-row table that carries WeChat request fields into AliPayApi and is then replaced by
        /// the table the call returns. The sale confirmation handler and SaveWeixin read it
        /// afterwards, so it is the hand-off between those steps. Columns are created only when the
        /// field is null; later calls clear the rows and reuse whatever columns the table already
        /// has.
        /// </summary>
        private DataTable _DtWeixin = null;

        /// <summary>
        /// Set by TaobaoPay2 and TaobaoPayReturn2 to the table holding the CheckAlipay row they
        /// just saved; it stays null until one of them reaches its save step.
        /// </summary>
        private DataTable _DtCheckAlipay = null;
        public DataTable DtCheckAlipay
        {
            get { return _DtCheckAlipay; }
        }

        /// <summary>
        /// Set by SaveWeixin to the CheckWeixinPay table it saved; it stays null until a WeChat
        /// sale or refund is recorded.
        /// </summary>
        private DataTable _DtCheckWeixinPay = null;
        public DataTable DtCheckWeixinPay
        {
            get { return _DtCheckWeixinPay; }
        }

        /// <summary>
        /// Replaced by SaveAllInPay on each recorded AllInPay sale or refund; a null reply data
        /// object leaves the previous value in place.
        /// </summary>
        public DataTable DtCheckAllInPay { get; private set; } = null;

        /// <summary>
        /// Replaced by SaveKuaiQianPayHistory each time a KuaiQian payment or refund succeeds.
        /// </summary>
        public DataTable DtKuaiQianPayHistory { get; private set; } = null;

        /// <summary>
        /// Replaced by SaveLcYunMiPayHistory on each successful LiChuYunMi payment or refund.
        /// </summary>
        public DataTable DtLcYunMiPayHistory { get; private set; } = null;

        /// <summary>
        /// Replaced by SaveUnionPayHistory for both scan-code and swipe-card transactions, sales
        /// and refunds alike.
        /// </summary>
        public DataTable DtUnionPayHistory { get; private set; } = null;

        /// <summary>
        /// Base address of the AllInPay relay service; "api/allinpay/Pay" and "api/allinpay/Refund"
        /// are appended to it. Because the field is static, an override from one constructor call
        /// applies to every instance.
        /// </summary>
        private static string AllInPayApiUrl = "http://payment.example/MyRegentAllInPayService/";

        /// <summary>
        /// Base address of the UnionPay relay service, to which the scan-code and swipe-card
        /// endpoint paths are appended. It is static and may be overridden by the constructor.
        /// </summary>
        private static string UnionPayApiUrl = "http://payment.example/MyRegentUnionPayService/";

        /// <summary>
        /// Reads two options whose keys equal the static field names and replaces a default URL
        /// only when the option is non-blank. An empty or whitespace value keeps the address
        /// already held, which may be a value set by an earlier instance.
        /// </summary>
        public WebPay()
        {
            // nameof gives the literal "AllInPayApiUrl", so renaming the field also changes the
            // option key that is looked up.
            var apiUrl = _RegentGeneric.GetOptions(nameof(AllInPayApiUrl));
            if (!string.IsNullOrWhiteSpace(apiUrl))
            {
                AllInPayApiUrl = apiUrl;
            }

            apiUrl = _RegentGeneric.GetOptions(nameof(UnionPayApiUrl));
            if (!string.IsNullOrWhiteSpace(apiUrl))
            {
                UnionPayApiUrl = apiUrl;
            }
        }

        /// <summary>
        /// 设置服务超时时间
        /// </summary>
        private void SetTaobaoServiceTimeOut()
        {
            // Timeout in seconds with a default of 60. The "AlipayTimeOut" option is read twice
            // and used only when it converts to a positive number, so 0, negative or non-numeric
            // values keep 60.
            int iTimeOut = 60;
            if (ConvertService.ConvertToInt(_RegentGeneric.GetOptions("AlipayTimeOut")) > 0) iTimeOut = ConvertService.ConvertToInt(_RegentGeneric.GetOptions("AlipayTimeOut"));
            // Converts seconds to milliseconds for the Taobao service proxy: an option value of 90
            // gives 90000.
            Taobao.Agent.Service.GetTaobaoService().Timeout = iTimeOut * 1000;
        }

        /// <summary>
        /// 支付宝交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <param name="billID"></param>
        /// <returns></returns>
        public bool TaobaoPay2(DataTable dtPayment, string billID)
        {
            // Alipay barcode sale for PaymentPlatformID 1. It returns true when there is nothing
            // to charge or the sale is recorded, and false on a negative amount, offline mode,
            // cancelled barcode entry, no signed partner, a rejected request (code 40004 or 20001)
            // or a declined manual confirmation. Exceptions thrown after the gateway step, such as
            // the inconsistency check or the save, reach the caller, and the finally block closes
            // the wait dialog on every path.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                // The filter already excludes zero amounts; the checks below act on the converted
                // decimal value of the chosen row.
                DataRow drAlipay = GenericObject.GetDataRowByDataTableSelect(dtPayment, "PaymentPlatformID = 1 And Amount <> 0");
                if (drAlipay == null)
                {
                    return true;
                }
                decimal dTotalFee = GenericObject.ConvertToDecimal(drAlipay["Amount"]);
                if (dTotalFee == 0)
                {
                    return true;
                }
                else if (dTotalFee < 0)
                {
                    BusinessCommon.ShowMessage("选择撤销单号才能用支付宝退款");
                    return false;
                }
                // The offline check comes after the amount checks, so a bill with no Alipay amount
                // passes even while offline.
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用支付宝");
                    return false;
                }
                #endregion

                #region 获取交易条码
                // Cancelling here returns before any request is sent, so there is nothing to undo
                // at the gateway.
                InputTabaoBarcodeForm dlgForm = new InputTabaoBarcodeForm();
                if (dlgForm.ShowDialog() == DialogResult.Cancel)
                {
                    return false;
                }
                #endregion

                #region 发送交易请求
                // Shown before the request and closed on success, before manual confirmation, and
                // again in finally.
                dlg = new WaitDialogForm();
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();
                Alipay2TradePayContentBuilder aliPayRequst = new Alipay2TradePayContentBuilder();
                // "bar_code" is the scene for a code scanned from the buyer's phone, taken from
                // the form's Barcode.
                aliPayRequst.scene = "bar_code";
                aliPayRequst.auth_code = dlgForm.Barcode;
                // Two decimals are written: 12.5 becomes "12.50". The same string is parsed back
                // into _AlipayRequest.TotalFee, which is the amount saved.
                aliPayRequst.total_amount = dTotalFee.ToString("f2");
                string subject = BusinessCommon.GetCustomerName(GlobalObject.ShopID);
                aliPayRequst.subject = string.Format("Pos条码支付-{0}", subject);
                // The merchant-side order number is a fresh dashed GUID (36 characters). The
                // polling query, the confirmation query and the cancel call all use it, and it is
                // saved as OutTradeNo so refunds can refer back to the sale.
                aliPayRequst.out_trade_no = System.Guid.NewGuid().ToString();
                aliPayRequst.operator_id = GlobalObject.UserID;
                aliPayRequst.body = subject;
                aliPayRequst.store_id = GlobalObject.ShopID;
                aliPayRequst.terminal_id = GlobalRegent.GlobalRegentObject.Machine;
                // Partner data is loaded only when the cached GlobalRegent.TaobaoPartner is empty,
                // then cached in GlobalRegent statics for later calls. TaobaoMD5Key is what every
                // Alipay2API call below sends as app_auth_token, and AlipayStoreID is read only if
                // the table has that column.
                if (string.IsNullOrEmpty(GlobalRegent.TaobaoPartner))
                {
                    string sPartner = "";
                    DataTable dt = Com.Agent.Common.SelectTableDataByID("CustomerTaobaoPartner", "", "Customer_ID", GlobalObject.ShopID);
                    if (GenericObject.IsHasRow(dt))
                    {
                        sPartner = GenericObject.ConvertToString(dt.Rows[0]["Partner"]);
                        GlobalRegent.TaobaoMD5Key = GenericObject.ConvertToString(dt.Rows[0]["MD5Key"]);
                        GlobalRegent.TaobaoSellerEmail = GenericObject.ConvertToString(dt.Rows[0]["SellerEmail"]);
                        if (dt.Columns.Contains("AlipayStoreID")) GlobalRegent.AlipayStoreID = GenericObject.ConvertToString(dt.Rows[0]["AlipayStoreID"]);
                    }
                    // No partner row or an empty Partner value ends the sale here; the dialog is
                    // closed before the message so the message is not hidden behind it.
                    if (string.IsNullOrEmpty(sPartner))
                    {
                        if (dlg != null) dlg.Close();
                        BusinessCommon.ShowMessage("找不到签约的支付宝账号");
                        return false;
                    }
                    GlobalRegent.TaobaoPartner = sPartner;
                }
                aliPayRequst.seller_id = GlobalRegent.TaobaoPartner;
                if (!string.IsNullOrEmpty(GlobalRegent.AlipayStoreID)) aliPayRequst.alipay_store_id = GlobalRegent.AlipayStoreID;
                // Applies the configured timeout just before the pay call.
                SetTaobaoServiceTimeOut();

                Alipay2F2FPayResult alipayResut = null;
                bool isPayResultSuccess = false;
                try
                {
                    alipayResut = Alipay2API.alipay_trade_pay(aliPayRequst, new Dictionary<string, string> { { "app_auth_token", GlobalRegent.TaobaoMD5Key } });
                    // Every reply is logged with code, msg, sub_code and sub_msg, whatever the
                    // outcome.
                    string str = string.Format("交易日志 code: {0}; msg: {1}; sub_code: {2}; sub_msg: {3}", alipayResut.response.code, alipayResut.response.msg,
                    alipayResut.response.sub_code, alipayResut.response.sub_msg);
                    GenericObject.WriteTextLog(str);

                    // Only "10000" is an immediate success. "10003" starts polling; "40004" and
                    // "20001" abort with the error text; any other code falls through to the
                    // manual confirmation below, because the check there sees a non-success code.
                    if (alipayResut.response.code != "10000")
                    {
                        string strErr =
                            $"交易请求失败 \ncode: {alipayResut.response.code}; msg: {alipayResut.response.msg}; sub_code: {alipayResut.response.sub_code}; sub_msg: {alipayResut.response.sub_msg}";
                        GenericObject.WriteTextLog(strErr);
                        if (alipayResut.response.code == "10003")
                        {
                            // Polls by out_trade_no while the trade is pending. count grows by 2
                            // per pending answer and the loop stops at 60, so there are at most 30
                            // queries with 29 sleeps of 2 seconds between them, about 58 seconds,
                            // all on the calling thread.
                            int count = 0;
                            while (true)
                            {
                                var result = Alipay2API.alipay_trade_query(aliPayRequst.out_trade_no, new Dictionary<string, string> { { "app_auth_token", GlobalRegent.TaobaoMD5Key } });
                                // Pending means the query itself returned 10003, no trade_status
                                // yet, or WAIT_BUYER_PAY. The null test comes before Equals, so
                                // the later Equals calls never see a null status.
                                if (result.response.code == "10003" || result.response.trade_status == null || result.response.trade_status.Equals("WAIT_BUYER_PAY", StringComparison.OrdinalIgnoreCase))
                                {
                                    count += 2;
                                    if (count == 60)
                                    {
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(2000);
                                }
                                else
                                {
                                    // Only a successful query with TRADE_SUCCESS copies the
                                    // gateway trade number and buyer id and sets
                                    // isPayResultSuccess. Any other settled state, such as a
                                    // closed trade, breaks out with the flag false, which leads to
                                    // manual confirmation.
                                    if (result.response.code == "10000" && result.response.trade_status.Equals("TRADE_SUCCESS", StringComparison.OrdinalIgnoreCase))
                                    {
                                        alipayResut.response.trade_no = result.response.trade_no;
                                        alipayResut.response.buyer_logon_id = result.response.buyer_logon_id;
                                        isPayResultSuccess = true;
                                    }
                                    break;
                                }
                            }
                        }
                        else if (alipayResut.response.code == "40004" || alipayResut.response.code == "20001")
                        {
                            if (dlg != null) dlg.Close();
                            BusinessCommon.ShowMessage(strErr);
                            return false;
                        }
                    }

                    // Reached after success, after polling and after codes not handled above. The
                    // short sleep and DoEvents let the closed dialog repaint away before the next
                    // window appears.
                    dlg.Caption = "发送交易请求成功";
                    dlg.Close();
                    System.Threading.Thread.Sleep(100);
                    Application.DoEvents();
                }
                catch (Exception ex)
                {
                    string err = BusinessCommon.GetExceptionMessage(ex.Message);
                    if (string.IsNullOrWhiteSpace(err)) err = ex.Message;
                    BusinessCommon.ShowMessage(err, "支付宝");
                    GenericObject.WriteTextLog(ex.ToString());
                    GenericObject.IsOffline = !_RegentGeneric.CanConnected();
                }
                // Both snapshot objects are rebuilt here whatever happened above; the confirmation
                // handler relies on _AlipayRequest.OutTradeNo being set before the form opens.
                _AlipayResponse = new AlipayAcquireCreateandpayResponse();
                if (alipayResut != null)
                {
                    _AlipayResponse.TradeNo = alipayResut.response.trade_no;
                    _AlipayResponse.BuyerLogonId = alipayResut.response.buyer_logon_id;
                }
                _AlipayRequest = new AlipayAcquireCreateandpayRequest();
                _AlipayRequest.TotalFee = GenericObject.ConvertToDecimal(aliPayRequst.total_amount);
                _AlipayRequest.OutTradeNo = aliPayRequst.out_trade_no;
                // && binds tighter than ||, so confirmation is asked when there is no reply, when
                // trade_no or buyer_logon_id is empty, or when the code is not 10000 and polling
                // did not succeed. A polled success with both fields filled skips the form.
                if (alipayResut == null || string.IsNullOrEmpty(alipayResut.response.trade_no) || string.IsNullOrEmpty(alipayResut.response.buyer_logon_id)
                    || alipayResut.response.code != "10000" && !isPayResultSuccess)
                {
                    // "AliPayTranNoLen" sets the form's first argument; values of 0 or less fall
                    // back to 28.
                    var payConfirmLength = GenericObject.ConvertToInt(_RegentGeneric.GetOptions("AliPayTranNoLen"));
                    if (payConfirmLength <= 0) payConfirmLength = 28;
                    PosPayConfirmForm posPayConfirmForm2 = new PosPayConfirmForm(payConfirmLength, PosPayConfirmForm.PayType.Alipay);
                    // The handler checks the typed number against a live query and cancels OK when
                    // it does not match; offline, it accepts any number.
                    posPayConfirmForm2.BeforeOK += new EventHandler<CommonCustomerEventArgs>(posPayConfirmForm2_BeforeOK);
                    // The wait dialog is set back from TopMost so the confirmation form is not
                    // covered by it.
                    dlg.TopMost = false;
                    if (posPayConfirmForm2.ShowDialog() == DialogResult.OK)
                    {
                        // Only the trade number is replaced; BuyerLogonId keeps whatever the
                        // gateway gave, and when that is empty the saved row gets IsManual true.
                        _AlipayResponse.TradeNo = posPayConfirmForm2.TradeNo;
                    }
                    else
                    {
                        // Declining confirmation asks the gateway to cancel the order by its
                        // out_trade_no before reporting failure to the caller.
                        TaobaoPayCancel2(aliPayRequst.out_trade_no);
                        return false;
                    }
                }
                // Throws only when both a trade number and a buyer id are missing, after logging
                // them, so no CheckAlipay row is written without any gateway reference.
                if (string.IsNullOrEmpty(GenericObject.ConvertToString(_AlipayResponse.TradeNo)) &&
                    string.IsNullOrEmpty(GenericObject.ConvertToString(_AlipayResponse.BuyerLogonId)))
                {
                    string str =
                        string.Format(
                            "支付宝交易异常 \nTradeNo: {0}; BuyerID: {1}", _AlipayResponse.TradeNo, _AlipayResponse.BuyerLogonId);
                    GenericObject.WriteTextLog(str);
                    throw new Exception("支付宝交易异常");
                }

                #endregion

                #region 保存
                // The lookup uses a freshly generated GUID as CheckID, so it is expected to return
                // no rows and serves to get an empty table with the CheckAlipay columns for the
                // new row.
                _DtCheckAlipay = Com.Agent.Common.SelectTableDataByID("CheckAlipay", "", "CheckID", Guid.NewGuid().ToString());
                DataRow drNew = _DtCheckAlipay.NewRow();
                _DtCheckAlipay.Rows.Add(drNew);
                drNew["CheckID"] = billID;
                drNew["Customer_ID"] = GlobalRegent.GlobalRegentObject.ShopID;
                drNew["Amount"] = _AlipayRequest.TotalFee;
                // Quantity is 1 for a sale; TaobaoPayReturn2 writes -1 together with a negative
                // amount.
                drNew["Quantity"] = 1;
                drNew["SellerID"] = GlobalRegent.TaobaoPartner;
                drNew["BuyerID"] = GenericObject.ConvertToString(_AlipayResponse.BuyerLogonId);
                drNew["TradeNo"] = GenericObject.ConvertToString(_AlipayResponse.TradeNo);
                // The trade date comes from the server clock, not the till.
                drNew["TradeDate"] = _RegentGeneric.GetServerDate();
                drNew["OutTradeNo"] = GenericObject.ConvertToString(_AlipayRequest.OutTradeNo);
                // IsManual is true whenever BuyerLogonId is empty, which is the case after manual
                // entry when the gateway supplied no buyer id.
                drNew["IsManual"] = string.IsNullOrEmpty(GenericObject.ConvertToString(_AlipayResponse.BuyerLogonId));
                Fgs.Agent.Generic.SaveDataTable(_DtCheckAlipay);
                #endregion

                return true;
            }
            finally
            {
                // Runs on every exit, including exceptions; calling Close again after an earlier
                // close is part of the normal path.
                if (dlg != null) dlg.Close();
            }
        }

        /// <summary>
        /// 输入支付宝单号确认事件
        /// </summary>
        void posPayConfirmForm2_BeforeOK(object sender, CommonCustomerEventArgs e)
        {
            // Accepts the typed number only when the query by the current sale's out_trade_no
            // returns code 10000, status TRADE_SUCCESS and a trade_no equal to e.Value, compared
            // case-insensitively. Any mismatch shows the number and sets e.Cancel. While offline
            // no query is made and the typed value is accepted as it is.
            if (!GenericObject.IsOffline)
            {
                Alipay2F2FQueryResult queryResult = Alipay2API.alipay_trade_query(_AlipayRequest.OutTradeNo, new Dictionary<string, string> { { "app_auth_token", GlobalRegent.TaobaoMD5Key } });
                if (queryResult.response.code == "10000" && queryResult.response.trade_status.Equals("TRADE_SUCCESS", StringComparison.OrdinalIgnoreCase) && queryResult.response.trade_no.Equals(GenericObject.ConvertToString(e.Value), StringComparison.OrdinalIgnoreCase))
                {
                    //正确
                }
                else
                {
                    BusinessCommon.ShowMessage(string.Format("交易号为 [{0}]的单据，未支付成功，请检查。", e.Value));
                    e.Cancel = true;
                }
            }
            else
            {
                //离线不能做第三方支付核对
            }
        }

        /// <summary>
        /// 支付宝退款交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <returns></returns>
        public bool TaobaoPayReturn2(DataTable dtPayment, string oldBillID, string billID)
        {
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                // Alipay refund for PaymentPlatformID 1. Unlike the sale, the amount may be
                // negative, since only its absolute value is sent. It returns true when there is
                // nothing to refund or the refund is recorded, and false when offline, when the
                // original bill has no CheckAlipay row, when no partner is set up or when the
                // gateway answers with any code other than 10000. No polling or manual
                // confirmation is done here.
                DataRow drAlipay = GenericObject.GetDataRowByDataTableSelect(dtPayment, "PaymentPlatformID = 1 And Amount <> 0");
                if (drAlipay == null)
                {
                    return true;
                }
                decimal dTotalFee = GenericObject.ConvertToDecimal(drAlipay["Amount"]);
                if (dTotalFee == 0)
                {
                    return true;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用支付宝");
                    return false;
                }
                // Loads the original bill's Alipay records; the first row's OutTradeNo identifies
                // the trade to refund.
                DataTable dtCheckAlipay = Com.Agent.Common.SelectTableDataByID("CheckAlipay", "", "CheckID", oldBillID);
                if (!GenericObject.IsHasRow(dtCheckAlipay))
                {
                    BusinessCommon.ShowMessage("原单没有使用支付宝，不能使用支付宝退款！");
                    return false;
                }
                #endregion

                #region 发送交易请求
                dlg = new WaitDialogForm();
                dlg.TopMost = true;
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                Alipay2TradeRefundContentBuilder aliPayRequst = new Alipay2TradeRefundContentBuilder();
                // Sent unsigned in default decimal formatting: an amount of -12.50 gives "12.50".
                aliPayRequst.refund_amount = Math.Abs(dTotalFee).ToString();
                string strOutTradeNo = "";
                if (GenericObject.IsHasRow(dtCheckAlipay)) strOutTradeNo = GenericObject.ConvertToString(dtCheckAlipay.Rows[0]["OutTradeNo"]);
                aliPayRequst.out_trade_no = strOutTradeNo;
                // The refund request number is the original bill id followed by the local time to
                // the second (14 digits), so requests for the same original bill differ only when
                // made in different seconds.
                aliPayRequst.out_request_no = oldBillID + DateTime.Now.ToString("yyyyMMddHHmmss");

                // Same lazy partner lookup as the sale, except that AlipayStoreID is not read
                // here.
                if (string.IsNullOrEmpty(GlobalRegent.TaobaoPartner))
                {
                    string sPartner = "";
                    DataTable dt = Com.Agent.Common.SelectTableDataByID("CustomerTaobaoPartner", "", "Customer_ID", GlobalObject.ShopID);
                    if (GenericObject.IsHasRow(dt))
                    {
                        sPartner = GenericObject.ConvertToString(dt.Rows[0]["Partner"]);
                        GlobalRegent.TaobaoMD5Key = GenericObject.ConvertToString(dt.Rows[0]["MD5Key"]);
                        GlobalRegent.TaobaoSellerEmail = GenericObject.ConvertToString(dt.Rows[0]["SellerEmail"]);
                    }
                    if (string.IsNullOrEmpty(sPartner))
                    {
                        if (dlg != null) dlg.Close();
                        BusinessCommon.ShowMessage("找不到签约的支付宝账号");
                        return false;
                    }
                    GlobalRegent.TaobaoPartner = sPartner;
                }

                SetTaobaoServiceTimeOut();
                // The refund call sends the cached TaobaoMD5Key as app_auth_token, just as the
                // sale does.
                Alipay2F2FRefundResult alipayResut = Alipay2API.alipay_trade_refund(aliPayRequst, new Dictionary<string, string> { { "app_auth_token", GlobalRegent.TaobaoMD5Key } });

                // Any code other than 10000 closes the dialog, shows a generic failure and logs
                // the detailed codes; nothing is saved.
                if (alipayResut.response.code != "10000")
                {
                    if (dlg != null) dlg.Close();
                    BusinessCommon.ShowMessage("交易请求失败");

                    string str = string.Format("交易请求失败 code: {0}; msg: {1}; sub_code: {2}; sub_msg: {3}", alipayResut.response.code, alipayResut.response.msg,
                    alipayResut.response.sub_code, alipayResut.response.sub_msg);
                    GenericObject.WriteTextLog(str);
                    return false;
                }
                _AlipayResponseReturn = new AlipayAcquireRefundResponse();
                // The gateway's trade number and buyer id for the refund are copied into the row
                // saved below.
                _AlipayResponseReturn.TradeNo = alipayResut.response.trade_no;
                _AlipayResponseReturn.BuyerLogonId = alipayResut.response.buyer_logon_id;
                _AlipayRequestReturn = new AlipayAcquireRefundRequest();
                _AlipayRequestReturn.OutTradeNo = aliPayRequst.out_trade_no;
                _AlipayRequestReturn.RefundAmount = GenericObject.ConvertToDecimal(aliPayRequst.refund_amount);
                // The same close, pause and DoEvents sequence as the sale, so the dialog is gone
                // before the row is saved.
                dlg.Caption = "发送交易请求成功";
                dlg.Close();
                System.Threading.Thread.Sleep(100);
                Application.DoEvents();

                if (_AlipayRequestReturn != null && _AlipayResponseReturn != null)
                {
                    _DtCheckAlipay = Com.Agent.Common.SelectTableDataByID("CheckAlipay", "", "CheckID", Guid.NewGuid().ToString());
                    DataRow drNew = _DtCheckAlipay.NewRow();
                    _DtCheckAlipay.Rows.Add(drNew);
                    drNew["CheckID"] = billID;
                    drNew["Customer_ID"] = GlobalRegent.GlobalRegentObject.ShopID;
                    // Amount and Quantity are negated, so a refund of 12.50 is stored as -12.50
                    // with quantity -1, mirroring the sale row.
                    drNew["Amount"] = -_AlipayRequestReturn.RefundAmount;
                    drNew["Quantity"] = -1;
                    drNew["SellerID"] = GlobalRegent.TaobaoPartner;
                    drNew["BuyerID"] = GenericObject.ConvertToString(_AlipayResponseReturn.BuyerLogonId);
                    drNew["TradeNo"] = GenericObject.ConvertToString(_AlipayResponseReturn.TradeNo);
                    drNew["TradeDate"] = _RegentGeneric.GetServerDate();
                    drNew["OutTradeNo"] = GenericObject.ConvertToString(_AlipayRequestReturn.OutTradeNo);
                    Fgs.Agent.Generic.SaveDataTable(_DtCheckAlipay);
                }
                #endregion

                return true;
            }
            finally
            {
                // Closes the wait dialog on every exit, including exceptions from the gateway call
                // or the save.
                if (dlg != null) dlg.Close();
            }
        }

        /// <summary>
        /// 交易撤销
        /// </summary>
        /// <param name="outTradeNo"></param>
        private void TaobaoPayCancel2(string outTradeNo)
        {
            // Requests cancellation by merchant order number and logs the reply under a failure
            // caption whatever the codes say. The result is not checked, and TaobaoPay2 returns
            // false after this call in every case.
            Alipay2F2FCancelResult alipayResut = Alipay2API.alipay_trade_cancel(outTradeNo, new Dictionary<string, string> { { "app_auth_token", GlobalRegent.TaobaoMD5Key } });
            string str = string.Format("取消交易失败 code: {0}; msg: {1}; sub_code: {2}; sub_msg: {3}", alipayResut.response.code, alipayResut.response.msg,
                alipayResut.response.sub_code, alipayResut.response.sub_msg);
            GenericObject.WriteTextLog(str);
        }

        /// <summary>
        /// 设置服务超时时间
        /// </summary>
        private void SetWeiXinServiceTimeOut()
        {
            // Same rule as the Alipay timeout, using the "WeiXinTimeOut" option: a positive value
            // in seconds replaces 60, and the proxy timeout is set in milliseconds.
            int iTimeOut = 60;
            if (GenericObject.ConvertToInt(_RegentGeneric.GetOptions("WeiXinTimeOut")) > 0) iTimeOut = GenericObject.ConvertToInt(_RegentGeneric.GetOptions("WeiXinTimeOut"));
            WeiXin.Agent.Service.GetWeiXinService().Timeout = iTimeOut * 1000;
        }

        /// <summary>
        /// 微信支付交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <param name="billID"></param>
        /// <returns></returns>
        public bool WeixinPaySale(DataTable dtPayment, string billID)
        {
            // WeChat barcode sale for PaymentPlatformID 2. It returns true when there is nothing
            // to charge or the sale is recorded, and false on a negative amount, offline mode,
            // cancelled barcode entry, an invalid or expired auth code, or declined manual
            // confirmation. SaveWeixin may throw when neither a transaction id nor an openid is
            // present, and the finally block closes the wait dialog.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                DataRow drWeixin = GenericObject.GetDataRowByDataTableSelect(dtPayment, "PaymentPlatformID = 2 And Amount <> 0");
                if (drWeixin == null)
                {
                    return true;
                }
                decimal dTotalFee = GenericObject.ConvertToDecimal(drWeixin["Amount"]);
                if (dTotalFee == 0)
                {
                    return true;
                }
                else if (dTotalFee < 0)
                {
                    // Negative WeChat amounts must go through WeixinPayReturn with the original
                    // bill.
                    BusinessCommon.ShowMessage("开启按单退换货才能用微信支付退款");
                    return false;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用微信支付");
                    return false;
                }
                #endregion

                #region 获取交易条码
                // The same barcode form as the Alipay flow supplies the buyer's payment code.
                InputTabaoBarcodeForm dlgForm = new InputTabaoBarcodeForm();
                if (dlgForm.ShowDialog() == DialogResult.Cancel)
                {
                    return false;
                }
                #endregion

                #region 发送交易请求
                // Shown before credentials are resolved, so a lookup delay is also covered by the
                // dialog.
                dlg = new WaitDialogForm();
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                string sAppid = "";
                string sMchID = "";
                string sKey = "";
                string sub_mch_id = "";
                // Credentials are cached as a whole table in GlobalRegent.DtWeiXinPartner; the
                // database is read only while that cache is null, and later calls read the first
                // row of the cached table.
                if (GlobalRegent.DtWeiXinPartner == null)
                {
                    DataTable dt = Com.Agent.Common.SelectTableDataByID("CustomerWeiXinPartner", "", "Customer_ID", GlobalObject.ShopID);
                    if (GenericObject.IsHasRow(dt))
                    {
                        sAppid = GenericObject.ConvertToString(dt.Rows[0]["APPID"]);
                        sMchID = GenericObject.ConvertToString(dt.Rows[0]["MCHID"]);
                        sKey = GenericObject.ConvertToString(dt.Rows[0]["KEY"]);
                        // sub_mch_id is optional and read only when the table has that column,
                        // staying empty otherwise.
                        if (dt.Columns.Contains("sub_mch_id")) sub_mch_id = GenericObject.ConvertToString(dt.Rows[0]["sub_mch_id"]);
                    }

                    // When APPID, MCHID or KEY is empty, values produced by
                    // GenericObject.EncryptEx replace all three and are written into the first row
                    // of the looked-up table, so the cache below holds them.
                    if (string.IsNullOrEmpty(sAppid) || string.IsNullOrEmpty(sMchID) || string.IsNullOrEmpty(sKey))
                    {
                        sAppid = GenericObject.EncryptEx("nBdQ4kKgUi,8U%fhIh");
                        sMchID = GenericObject.EncryptEx("+5d5Z-,2R#");
                        sKey = GenericObject.EncryptEx("t88888+ Xot88888+ Xot88888+ XoK") + "b";
                        dt.Rows[0]["APPID"] = sAppid;
                        dt.Rows[0]["MCHID"] = sMchID;
                        dt.Rows[0]["KEY"] = sKey;
                    }
                    // The table is cached after the fallback too, so the next call takes the else
                    // branch and reads the same three values.
                    GlobalRegent.DtWeiXinPartner = dt;
                }
                else
                {
                    sAppid = GenericObject.ConvertToString(GlobalRegent.DtWeiXinPartner.Rows[0]["APPID"]);
                    sMchID = GenericObject.ConvertToString(GlobalRegent.DtWeiXinPartner.Rows[0]["MCHID"]);
                    sKey = GenericObject.ConvertToString(GlobalRegent.DtWeiXinPartner.Rows[0]["KEY"]);
                    if (GlobalRegent.DtWeiXinPartner.Columns.Contains("sub_mch_id")) sub_mch_id = GenericObject.ConvertToString(GlobalRegent.DtWeiXinPartner.Rows[0]["sub_mch_id"]);
                }

                // The twelve request and result columns are created only on first use; otherwise
                // the old rows are cleared so the table always carries exactly one request row.
                if (_DtWeixin == null)
                {
                    _DtWeixin = new DataTable();
                    _DtWeixin.Columns.Add("APPID", typeof(string));
                    _DtWeixin.Columns.Add("MCHID", typeof(string));
                    _DtWeixin.Columns.Add("KEY", typeof(string));
                    _DtWeixin.Columns.Add("sub_mch_id", typeof(string));
                    _DtWeixin.Columns.Add("total_fee", typeof(int));
                    _DtWeixin.Columns.Add("out_trade_no", typeof(string));
                    _DtWeixin.Columns.Add("auth_code", typeof(string));
                    _DtWeixin.Columns.Add("body", typeof(string));
                    _DtWeixin.Columns.Add("transaction_id", typeof(string));
                    _DtWeixin.Columns.Add("time_end", typeof(DateTime));
                    _DtWeixin.Columns.Add("openid", typeof(string));
                    _DtWeixin.Columns.Add("out_refund_no", typeof(string));
                }
                else
                {
                    _DtWeixin.Rows.Clear();
                }
                DataRow drNew = _DtWeixin.NewRow();
                _DtWeixin.Rows.Add(drNew);
                drNew["APPID"] = sAppid;
                drNew["MCHID"] = sMchID;
                drNew["KEY"] = sKey;
                drNew["sub_mch_id"] = sub_mch_id;
                // Converted to the smallest currency unit (fen) for the integer column: 12.34
                // becomes 1234.
                drNew["total_fee"] = dTotalFee * 100;
                // Merchant order number is a GUID without dashes, 32 hex characters; the
                // confirmation query and SaveWeixin read it back from the table.
                drNew["out_trade_no"] = System.Guid.NewGuid().ToString().Replace("-", "");
                drNew["auth_code"] = dlgForm.Barcode;
                string sSubject = BusinessCommon.GetCustomerName(GlobalObject.ShopID);
                drNew["body"] = sSubject;

                try
                {
                    SetWeiXinServiceTimeOut();
                    // AliPayApi.Pay takes the one-row request table and returns a DataSet; its
                    // first table replaces _DtWeixin, so transaction_id, openid and time_end are
                    // read from the returned table from here on.
                    DataTable dt = AliPayApi.Pay(_DtWeixin).Tables[0];
                    _DtWeixin = dt;
                }
                catch (Exception ex)
                {
                    string err = BusinessCommon.GetExceptionMessage(ex.Message);
                    if (string.IsNullOrWhiteSpace(err)) err = ex.Message;
                    BusinessCommon.ShowMessage(err, "微信支付");
                    GenericObject.WriteTextLog(ex.Message);
                    // An invalid or expired payment code ends the sale so the buyer can present a
                    // new one. Other errors refresh the offline flag and fall through with
                    // _DtWeixin still holding the request row, whose empty transaction_id leads to
                    // manual confirmation.
                    if (ex.Message.Contains("AUTH_CODE_INVALID") || ex.Message.Contains("AUTHCODEEXPIRE")) return false;
                    GenericObject.IsOffline = !_RegentGeneric.CanConnected();
                }

                if (GenericObject.IsHasRow(_DtWeixin))
                {
                    // Confirmation is asked when either transaction_id or openid is missing.
                    if (string.IsNullOrEmpty(GenericObject.ConvertToString(_DtWeixin.Rows[0]["transaction_id"]))
                        || string.IsNullOrEmpty(GenericObject.ConvertToString(_DtWeixin.Rows[0]["openid"])))
                    {
                        var payConfirmLength = GenericObject.ConvertToInt(_RegentGeneric.GetOptions("WeiXinPayTranNoLen"));
                        // "WeiXinPayTranNoLen" sets the form's first argument and defaults to 28
                        // when not positive.
                        if (payConfirmLength <= 0) payConfirmLength = 28;
                        PosPayConfirmForm posPayConfirmForm2 = new PosPayConfirmForm(payConfirmLength, PosPayConfirmForm.PayType.WeiXin);
                        posPayConfirmForm2.BeforeOK += new EventHandler<CommonCustomerEventArgs>(posPayConfirmFormWeiXin_BeforeOK);
                        dlg.TopMost = false;
                        if (posPayConfirmForm2.ShowDialog() == DialogResult.OK)
                        {
                            // The typed number becomes transaction_id and openid is blanked, which
                            // makes SaveWeixin mark the row as manual.
                            _DtWeixin.Rows[0]["transaction_id"] = posPayConfirmForm2.TradeNo;
                            _DtWeixin.Rows[0]["openid"] = "";
                            DateTime dtTime = DateTime.Now;
                            // Server time is used when online; if the failure above just set
                            // IsOffline, the local clock is used instead.
                            if (!GenericObject.IsOffline) dtTime = _RegentGeneric.GetServerDate();
                            _DtWeixin.Rows[0]["time_end"] = dtTime;
                        }
                        else
                        {
                            // Declining returns false without any cancel call to the gateway,
                            // unlike the Alipay flow.
                            return false;
                        }
                    }
                }

                dlg.Caption = "交易成功";
                dlg.Close();

                // Records the row from _DtWeixin as a sale, after the dialog has been closed.
                SaveWeixin(billID, false);
                #endregion

                return true;
            }
            finally
            {
                if (dlg != null) dlg.Close();
            }
        }

        /// <summary>
        /// 输入微信单号确认事件
        /// </summary>
        void posPayConfirmFormWeiXin_BeforeOK(object sender, CommonCustomerEventArgs e)
        {
            // Queries with the current _DtWeixin row and accepts only when bResult comes back true
            // and the first returned row's transaction_id equals the typed value, compared
            // case-insensitively; otherwise it shows the number and sets e.Cancel. Offline, no
            // check is made.
            if (!GenericObject.IsOffline)
            {
                bool bResult = false;
                DataSet dsQuery;
                using (WaitDialogForm dlg = new WaitDialogForm())
                {
                    dlg.Caption = "正在查询交易......";
                    // bResult is passed by ref and set by the query; the query reads the request
                    // fields still held in _DtWeixin.
                    dsQuery = AliPayApi.Query(_DtWeixin, ref bResult);
                    dlg.Caption = "查询完成......";
                }

                string sTransaction_id = GenericObject.ConvertToString(_DtWeixin.Rows[0]["transaction_id"]);
                string sTransaction_id2 = GenericObject.ConvertToString(dsQuery.Tables[0].Rows[0]["transaction_id"]);

                if (bResult && sTransaction_id2.Equals(GenericObject.ConvertToString(e.Value), StringComparison.OrdinalIgnoreCase))
                {
                    //正确
                }
                else
                {
                    BusinessCommon.ShowMessage(string.Format("交易号为 [{0}]的单据，未支付成功，请检查。", e.Value));
                    e.Cancel = true;
                }
            }
            else
            {
                //离线不能做第三方支付核对
            }
        }

        /// <summary>
        /// 微信支付退款交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <returns></returns>
        public bool WeixinPayReturn(DataTable dtPayment, string oldBillID, string billID)
        {
            // WeChat refund for PaymentPlatformID 2; the amount sign does not matter. It requires
            // a CheckWeiXinPay row for the original bill, reuses the cached or looked-up
            // credentials, and returns false on any exception from the refund call without manual
            // confirmation. A successful call is recorded through SaveWeixin as a negative amount.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                DataRow drWeixin = GenericObject.GetDataRowByDataTableSelect(dtPayment, "PaymentPlatformID = 2 And Amount <> 0");
                if (drWeixin == null)
                {
                    return true;
                }
                decimal dTotalFee = GenericObject.ConvertToDecimal(drWeixin["Amount"]);
                if (dTotalFee == 0)
                {
                    return true;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用微信支付");
                    return false;
                }
                // The original bill's first record supplies TradeNo, OutTradeNo, Amount and openid
                // for the refund request.
                DataTable dtCheckWeixin = Com.Agent.Common.SelectTableDataByID("CheckWeiXinPay", "", "CheckID", oldBillID);
                if (!GenericObject.IsHasRow(dtCheckWeixin))
                {
                    BusinessCommon.ShowMessage("原单没有使用微信支付，不能使用微信支付退款！");
                    return false;
                }
                #endregion

                #region 发送交易请求
                dlg = new WaitDialogForm();
                dlg.TopMost = true;
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                string sAppid = "";
                string sMchID = "";
                string sKey = "";
                string sub_mch_id = "";
                // Same credential resolution and caching as WeixinPaySale, including the EncryptEx
                // fallback.
                if (GlobalRegent.DtWeiXinPartner == null)
                {
                    DataTable dt = Com.Agent.Common.SelectTableDataByID("CustomerWeiXinPartner", "", "Customer_ID", GlobalObject.ShopID);
                    if (GenericObject.IsHasRow(dt))
                    {
                        sAppid = GenericObject.ConvertToString(dt.Rows[0]["APPID"]);
                        sMchID = GenericObject.ConvertToString(dt.Rows[0]["MCHID"]);
                        sKey = GenericObject.ConvertToString(dt.Rows[0]["KEY"]);
                        if (dt.Columns.Contains("sub_mch_id")) sub_mch_id = GenericObject.ConvertToString(dt.Rows[0]["sub_mch_id"]);
                    }

                    if (string.IsNullOrEmpty(sAppid) || string.IsNullOrEmpty(sMchID) || string.IsNullOrEmpty(sKey))
                    {
                        sAppid = GenericObject.EncryptEx("nBdQ4kKgUi,8U%fhIh");
                        sMchID = GenericObject.EncryptEx("+5d5Z-,2R#");
                        sKey = GenericObject.EncryptEx("t88888+ Xot88888+ Xot88888+ XoK") + "b";
                        dt.Rows[0]["APPID"] = sAppid;
                        dt.Rows[0]["MCHID"] = sMchID;
                        dt.Rows[0]["KEY"] = sKey;
                    }
                    GlobalRegent.DtWeiXinPartner = dt;
                }
                else
                {
                    sAppid = GenericObject.ConvertToString(GlobalRegent.DtWeiXinPartner.Rows[0]["APPID"]);
                    sMchID = GenericObject.ConvertToString(GlobalRegent.DtWeiXinPartner.Rows[0]["MCHID"]);
                    sKey = GenericObject.ConvertToString(GlobalRegent.DtWeiXinPartner.Rows[0]["KEY"]);
                    if (GlobalRegent.DtWeiXinPartner.Columns.Contains("sub_mch_id")) sub_mch_id = GenericObject.ConvertToString(GlobalRegent.DtWeiXinPartner.Rows[0]["sub_mch_id"]);
                }

                // When created here the table also gets refund_fee and Customer_ID. If an earlier
                // call on this instance already set _DtWeixin, its existing columns are reused
                // after clearing the rows.
                if (_DtWeixin == null)
                {
                    _DtWeixin = new DataTable();
                    _DtWeixin.Columns.Add("APPID", typeof(string));
                    _DtWeixin.Columns.Add("MCHID", typeof(string));
                    _DtWeixin.Columns.Add("KEY", typeof(string));
                    _DtWeixin.Columns.Add("sub_mch_id", typeof(string));
                    _DtWeixin.Columns.Add("total_fee", typeof(int));
                    _DtWeixin.Columns.Add("out_trade_no", typeof(string));
                    _DtWeixin.Columns.Add("auth_code", typeof(string));
                    _DtWeixin.Columns.Add("body", typeof(string));
                    _DtWeixin.Columns.Add("transaction_id", typeof(string));
                    _DtWeixin.Columns.Add("time_end", typeof(DateTime));
                    _DtWeixin.Columns.Add("openid", typeof(string));
                    _DtWeixin.Columns.Add("out_refund_no", typeof(string));
                    _DtWeixin.Columns.Add("refund_fee", typeof(int));
                    _DtWeixin.Columns.Add("Customer_ID", typeof(string));
                }
                else
                {
                    _DtWeixin.Rows.Clear();
                }
                DataRow drNew = _DtWeixin.NewRow();
                _DtWeixin.Rows.Add(drNew);
                drNew["APPID"] = sAppid;
                drNew["MCHID"] = sMchID;
                drNew["KEY"] = sKey;
                drNew["sub_mch_id"] = sub_mch_id;

                // The refund amount in fen is taken unsigned: -20.00 gives 2000.
                drNew["refund_fee"] = Math.Abs(dTotalFee) * 100;
                string sTradeNo = GenericObject.ConvertToString(dtCheckWeixin.Rows[0]["TradeNo"]);
                drNew["transaction_id"] = sTradeNo;
                drNew["out_trade_no"] = dtCheckWeixin.Rows[0]["OutTradeNo"];
                // total_fee is the original sale amount in fen, taken from the original record: an
                // original 50.00 gives 5000, so a 20.00 refund sends total_fee 5000 with
                // refund_fee 2000.
                drNew["total_fee"] = GenericObject.ConvertToDecimal(dtCheckWeixin.Rows[0]["Amount"]) * 100;
                // Each refund gets a new 32-character out_refund_no, which SaveWeixin stores as
                // OutRefundNo.
                drNew["out_refund_no"] = Guid.NewGuid().ToString().Replace("-", "");
                drNew["time_end"] = _RegentGeneric.GetServerDate();
                // The original buyer's openid is sent along; it comes from the original record,
                // not from a scan.
                drNew["openid"] = dtCheckWeixin.Rows[0]["openid"];
                drNew["Customer_ID"] = GlobalObject.ShopID;

                try
                {
                    SetWeiXinServiceTimeOut();
                    // AliPayApi.Refund returns a DataSet whose first table replaces _DtWeixin
                    // before saving.
                    DataTable dt = AliPayApi.Refund(_DtWeixin).Tables[0];
                    _DtWeixin = dt;
                }
                catch (Exception ex)
                {
                    string err = BusinessCommon.GetExceptionMessage(ex.Message);
                    if (string.IsNullOrWhiteSpace(err)) err = ex.Message;
                    BusinessCommon.ShowMessage(err, "微信支付");
                    GenericObject.WriteTextLog(ex.Message);
                    // Any refund error is final: message, log, false; nothing is saved.
                    return false;
                }

                dlg.Caption = "交易成功";
                dlg.Close();

                // Records the returned row as a refund, so SaveWeixin negates refund_fee.
                SaveWeixin(billID, true);
                #endregion

                return true;
            }
            finally
            {
                if (dlg != null) dlg.Close();
            }
        }

        /// <summary>
        /// 保存微信支付记录
        /// </summary>
        /// <param name="billID"></param>
        /// <param name="isReturn">是否退款交易</param>
        private void SaveWeixin(string billID, bool isReturn)
        {
            // Writes one CheckWeixinPay row from the first row of _DtWeixin and does nothing when
            // that table has no rows. Column lookups on a DataRow are case-insensitive when only
            // one spelling exists, so "Openid" and "MchID" match "openid" and "MCHID".
            if (GenericObject.IsHasRow(_DtWeixin))
            {
                DataRow dr = _DtWeixin.Rows[0];
                // Refuses to save a row with neither a transaction id nor an openid, logging both
                // values and throwing, which the calling sale or refund method does not catch.
                if (string.IsNullOrEmpty(GenericObject.ConvertToString(dr["transaction_id"])) && string.IsNullOrEmpty(GenericObject.ConvertToString(dr["Openid"])))
                {
                    string str = string.Format("微信支付交易异常 \nTradeNo: {0}; Openid: {1}", dr["transaction_id"], dr["Openid"]);
                    GenericObject.WriteTextLog(str);
                    throw new Exception("微信支付交易异常");
                }
                // A new GUID as CheckID yields an empty CheckWeixinPay table to add the row to.
                _DtCheckWeixinPay = Com.Agent.Common.SelectTableDataByID("CheckWeixinPay", "", "CheckID", Guid.NewGuid().ToString());
                DataRow drNew = _DtCheckWeixinPay.NewRow();
                _DtCheckWeixinPay.Rows.Add(drNew);
                drNew["CheckID"] = billID;
                drNew["Customer_ID"] = GlobalRegent.GlobalRegentObject.ShopID;
                decimal dAmount = 0;
                if (isReturn)
                {
                    // Fen back to currency with a negative sign for refunds: refund_fee 2000
                    // becomes -20.00, while a sale total_fee of 1234 becomes 12.34.
                    dAmount = -GenericObject.ConvertToDecimal(dr["refund_fee"]) / 100;
                }
                else
                {
                    dAmount = GenericObject.ConvertToDecimal(dr["total_fee"]) / 100;
                    // IsManual is written only for sales and is true when openid is empty, as
                    // after manual entry.
                    drNew["IsManual"] = string.IsNullOrEmpty(GenericObject.ConvertToString(dr["Openid"])); //手工单号
                }
                drNew["Amount"] = dAmount;
                // For sales out_refund_no is normally empty, so OutRefundNo stays empty.
                drNew["OutRefundNo"] = dr["out_refund_no"];
                drNew["MchID"] = dr["MchID"];
                drNew["Openid"] = dr["Openid"];
                drNew["TradeNo"] = dr["transaction_id"];
                // TradeDate is the returned time_end, or the time set during manual confirmation.
                drNew["TradeDate"] = dr["time_end"];
                drNew["OutTradeNo"] = dr["out_trade_no"];
                Fgs.Agent.Generic.SaveDataTable(_DtCheckWeixinPay);
            }
        }

        /// <summary>
        /// 通联交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <param name="billID"></param>
        /// <returns></returns>
        public bool AllInPaySale(DataTable dtPayment, string billID)
        {
            // AllInPay barcode sale for PaymentPlatformID 21. It requires request settings from
            // BusinessCommon and an enabled terminal row for this shop, then sends a JSON request
            // through the relay service at AllInPayApiUrl. It returns true when there is nothing
            // to charge or the relay answers Code 0, and false on a negative amount, offline mode,
            // missing settings or terminal, cancelled barcode entry or a non-zero Code.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                var drAllInPay = GenericObject.GetDataRowByDataTableSelect(dtPayment,
                    "PaymentPlatformID = 21 And Amount <> 0");
                if (drAllInPay == null)
                {
                    return true;
                }
                var dTotalFee = GenericObject.ConvertToDecimal(drAllInPay["Amount"]);
                if (dTotalFee == 0)
                {
                    return true;
                }
                else if (dTotalFee < 0)
                {
                    BusinessCommon.ShowMessage("开启按单退换货才能用通联扫码支付退款");
                    return false;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用通联扫码支付");
                    return false;
                }

                // The helper supplies orgid, cusid, the key and vector to encode, and the subject;
                // when it returns false this method returns false without a message of its own.
                if (!BusinessCommon.GetCustAllInPayRequestInfo(out var orgid, out var cusid, out var encryKey,
                    out var encryVec, out var subject))
                {
                    return false;
                }

                //获取终端号信息
                var table = Com.Agent.Common.GetTableData("AllInPayTerminalInfo", "",
                    " AND Customer_ID = '" + EscapeSql(GlobalObject.ShopID) + "' AND (MachineID = '" +
                    EscapeSql(GlobalRegent.GlobalRegentObject.Machine) + "' OR ISNULL(MachineID,'') = '') ORDER BY MachineID DESC", true);
                // Rows for this shop whose MachineID equals this till or is empty or null. Sorting
                // MachineID descending puts this till's row before the blank shop-wide rows, which
                // sort last, and EscapeSql doubles quotes in both values before they go into the
                // condition.
                if (!GenericObject.IsHasRow(table))
                {
                    BusinessCommon.ShowMessage("请配置通联扫码支付终端信息");
                    return false;
                }
                // Takes the first enabled row in that order: with an enabled row for this till and
                // an enabled blank row, the till's own row is used.
                var termRow = table.AsEnumerable().FirstOrDefault(x => ConvertService.ConvertToBool(x["Enable"]));
                if (termRow == null)
                {
                    BusinessCommon.ShowMessage("请启用通联扫码支付终端信息");
                    return false;
                }
                #endregion

                #region 获取交易条码
                var inputTabaoBarcodeForm = new InputTabaoBarcodeForm();
                if (inputTabaoBarcodeForm.ShowDialog() == DialogResult.Cancel)
                {
                    return false;
                }
                #endregion

                #region 发送交易请求
                dlg = new WaitDialogForm();
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                // Amount in fen, truncated toward zero by the cast: 12.34 gives 1234 and 12.345
                // gives 1234.
                var trxamt = (long)(dTotalFee * 100);
                var reqsn = Guid.NewGuid().ToString().Replace("-", "");
                // payinfo is a JSON text built by concatenation with the terminal number, device
                // type "11" and the till's IP address; it is sent as a string field inside the
                // outer request.
                var payinfo = @"{""termno"":""" + termRow["TermNo"].ToString() + @""",""devicetype"":""11"",""deviceip"":""" +
                    HardwareService.GetIPAddress() + @"""}";
                // The key and vector from the settings are encoded with EncryptNew before they go
                // into the request.
                var encrypt = new EncryptNew();
                encrypt.SetKEY = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                encrypt.SetVI = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                // Property names of the anonymous object become the JSON keys, so renaming a
                // variable here changes the field name the relay receives.
                var request = new
                {
                    orgid,
                    appid = "",
                    cusid,
                    key = encrypt.Encode(encryKey),
                    vec = encrypt.Encode(encryVec),
                    trxamt,
                    reqsn,
                    authcode = inputTabaoBarcodeForm.Barcode,
                    subject,
                    payinfo
                };
                //发送请求
                var response = HttpWebResponseUtility.PostResponse(AllInPayApiUrl + @"api/allinpay/Pay",
                    JsonConvert.SerializeObject(request),
                    Encoding.UTF8, "application/json", 100,
                    new Dictionary<string, string> { { "Authorization", "YOUR_ALLINPAY_AUTH_TOKEN" } });

                // The relay answers with JSON holding Code, Message and Data, where Data is itself
                // a JSON text that has to be deserialized a second time.
                var result = JsonConvert.DeserializeObject(response) as JObject;
                // Code is compared as a string with "0"; any other value, or a missing Code, is
                // treated as failure.
                if (ConvertService.ConvertToString(result["Code"]) == 0.ToString())
                {
                    var data = JsonConvert.DeserializeObject(
                        ConvertService.ConvertToString(result["Data"])) as JObject;
                    // The relay's data object (trxid, chnltrxid, reqsn, trxamt, fintime and so on)
                    // goes straight into the CheckAllInPay row.
                    SaveAllInPay(billID, data, false, string.Empty);
                }
                else
                {
                    var err = ConvertService.ConvertToString(result["Message"]);
                    // The log shows the amount back in currency: trxamt / 100m turns 1234 into
                    // 12.34.
                    BusinessCommon.WriteAllInPayTextLog($"支付失败；商户交易单号:{reqsn},交易金额:{trxamt / 100m},错误信息:{err}");
                    BusinessCommon.ShowMessage(err);

                    return false;
                }

                dlg.Caption = "交易成功";
                dlg.Close();

                #endregion

                return true;
            }
            finally
            {
                // The null-conditional Close covers exits taken before the dialog was created.
                dlg?.Close();
            }
        }

        /// <summary>
        /// 通联扫码支付退款交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <returns></returns>
        public bool AllInPayReturn(DataTable dtPayment, string oldBillID, string billID)
        {
            // AllInPay refund for PaymentPlatformID 21; the amount sign does not matter. It needs
            // a CheckAllInPay row for the original bill and the request settings, posts to the
            // relay's Refund endpoint with the original numbers, and saves a negative row when
            // Code is 0.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                var drAllInPay = GenericObject.GetDataRowByDataTableSelect(dtPayment,
                    "PaymentPlatformID = 21 And Amount <> 0");
                if (drAllInPay == null)
                {
                    return true;
                }
                var dTotalFee = GenericObject.ConvertToDecimal(drAllInPay["Amount"]);
                if (dTotalFee == 0)
                {
                    return true;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用通联扫码支付");
                    return false;
                }
                // The first CheckAllInPay row of the original bill supplies OutTradeNo, sent as
                // oldtrxid, and TradeNo, sent as oldTradeNo.
                var dtCheckAllInPay = Com.Agent.Common.SelectTableDataByID("CheckAllInPay", "", "CheckID", oldBillID);
                if (!GenericObject.IsHasRow(dtCheckAllInPay))
                {
                    BusinessCommon.ShowMessage("原单没有使用通联扫码支付，不能使用通联扫码支付退款！");
                    return false;
                }

                if (!BusinessCommon.GetCustAllInPayRequestInfo(out var orgid, out var cusid, out var encryKey,
                    out var encryVec, out var subject))
                {
                    return false;
                }
                #endregion

                #region 发送交易请求
                dlg = new WaitDialogForm() { TopMost = true };
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                var oldtrxid = ConvertService.ConvertToString(dtCheckAllInPay.Rows[0]["OutTradeNo"]);
                // Refund amount in fen from the absolute value: -20.00 gives 2000.
                var trxamt = (long)(Math.Abs(dTotalFee) * 100);
                var oldTradeNo = GenericObject.ConvertToString(dtCheckAllInPay.Rows[0]["TradeNo"]);
                // Each refund gets its own 32-character request number, which SaveAllInPay stores
                // as OutRefundNo.
                var reqsn = Guid.NewGuid().ToString().Replace("-", "");
                var encrypt = new EncryptNew();
                encrypt.SetKEY = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                encrypt.SetVI = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                var request = new
                {
                    orgid,
                    appid = "",
                    cusid,
                    key = encrypt.Encode(encryKey),
                    vec = encrypt.Encode(encryVec),
                    trxamt,
                    reqsn,
                    oldTradeNo,
                    oldtrxid
                };

                //发送请求
                var response = HttpWebResponseUtility.PostResponse(AllInPayApiUrl + @"api/allinpay/Refund",
                    JsonConvert.SerializeObject(request),
                    Encoding.UTF8, "application/json", 100,
                    new Dictionary<string, string> { { "Authorization", "YOUR_ALLINPAY_AUTH_TOKEN" } });

                var result = JsonConvert.DeserializeObject(response) as JObject;
                // Same envelope rule as the sale: only Code "0" counts as success.
                if (ConvertService.ConvertToString(result["Code"]) == 0.ToString())
                {
                    var data = JsonConvert.DeserializeObject(
                        ConvertService.ConvertToString(result["Data"])) as JObject;
                    // The refund reply data must contain "reqsn"; the requested amount in fen is
                    // inserted right after it as "trxamt" because SaveAllInPay computes the row
                    // amount from that key.
                    data.Property("reqsn").AddAfterSelf(new JProperty("trxamt", trxamt));
                    // oldBillID is passed so the refund row can copy the original trade numbers.
                    SaveAllInPay(billID, data, true, oldBillID);
                }
                else
                {
                    var err = ConvertService.ConvertToString(result["Message"]);
                    BusinessCommon.WriteAllInPayTextLog($"退款失败；商户退款交易单号:{reqsn},商户交易单号:{oldtrxid},交易金额:{trxamt / 100m},错误信息:{err}");
                    BusinessCommon.ShowMessage(err);

                    return false;
                }

                dlg.Caption = "交易成功";
                dlg.Close();
                #endregion

                return true;
            }
            finally
            {
                dlg?.Close();
            }
        }

        /// <summary>
        /// 保存支付记录
        /// </summary>
        /// <param name="billID"></param>
        /// <param name="isReturn">是否退款交易</param>
        private void SaveAllInPay(string billID, JObject data, bool isReturn, string oldBillID)
        {
            // Writes one CheckAllInPay row from the relay's data object; a null data object saves
            // nothing while the caller still reports success.
            if (data != null)
            {
                DtCheckAllInPay = Com.Agent.Common.SelectTableDataByID("CheckAllInPay", "", "CheckID", Guid.NewGuid().ToString());
                var drNew = DtCheckAllInPay.NewRow();
                DtCheckAllInPay.Rows.Add(drNew);
                // trxamt in fen converted to currency and negated for refunds: 2000 becomes 20.00
                // for a sale or -20.00 for a refund.
                var amount = ConvertService.ConvertToDecimal(data["trxamt"]) / 100; //交易金额
                if (isReturn)
                {
                    amount = -amount;
                }
                drNew["CheckID"] = billID;
                drNew["Customer_ID"] = GlobalObject.ShopID;
                // fintime must be exactly yyyyMMddHHmmss when present, or ParseExact throws; an
                // empty value falls back to the server date.
                drNew["TradeDate"] = !string.IsNullOrWhiteSpace(ConvertService.ConvertToString(data["fintime"])) ?
                DateTime.ParseExact(ConvertService.ConvertToString(data["fintime"]), "yyyyMMddHHmmss",
                CultureInfo.CurrentCulture) : Fgs.Agent.Generic.GetServerDate();
                drNew["Amount"] = amount;
                drNew["TradeType"] = data["trxcode"];
                drNew["MchID"] = data["cusid"];
                // A sale row stores the relay's trxid as TradeNo, the channel number as TradeNo1
                // and the request number as OutTradeNo; AllInPayReturn later reads TradeNo and
                // OutTradeNo from this row.
                if (!isReturn)
                {
                    drNew["TradeNo"] = data["trxid"];
                    drNew["TradeNo1"] = data["chnltrxid"];
                    drNew["OutTradeNo"] = data["reqsn"];
                }
                else
                {
                    // A refund row stores its own request number and trxid in the refund columns
                    // and copies the three trade numbers from the original bill's first row, so it
                    // carries the same references as the sale it reverses.
                    drNew["OutRefundNo"] = data["reqsn"];
                    drNew["RefundTradeNo"] = data["trxid"];
                    var dt = Com.Agent.Common.SelectTableDataByID("CheckAllInPay", "", "CheckID", oldBillID);
                    if (Common.GenericCommon.IsHasRow(dt))
                    {
                        drNew["TradeNo"] = dt.Rows[0]["TradeNo"];
                        drNew["TradeNo1"] = dt.Rows[0]["TradeNo1"];
                        drNew["OutTradeNo"] = dt.Rows[0]["OutTradeNo"];
                    }
                }
                Fgs.Agent.Generic.SaveDataTable(DtCheckAllInPay);
            }
        }

        /// <summary>
        /// 银联扫码支付交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <param name="billID"></param>
        /// <returns></returns>
        public bool UnionPayScanCodePay(DataTable dtPayment, string billID)
        {
            // UnionPay scan-code sale for PaymentPlatformID 15. It takes settings for this machine
            // from BusinessCommon, reads the buyer's code, posts to the ScanCodePay endpoint and
            // saves a UnionpayHistory row when Code is 0. It returns true when there is nothing to
            // charge or the sale is recorded, and false on a negative amount, offline mode,
            // missing settings, cancelled entry or a non-zero Code.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                var drUnionPay = GenericObject.GetDataRowByDataTableSelect(dtPayment, "PaymentPlatformID = 15 And Amount <> 0");
                if (drUnionPay == null)
                {
                    return true;
                }
                var dTotalFee = GenericObject.ConvertToDecimal(drUnionPay["Amount"]);
                if (dTotalFee == 0)
                {
                    return true;
                }
                else if (dTotalFee < 0)
                {
                    BusinessCommon.ShowMessage("开启按单退换货才能用银联支付退款");
                    return false;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用银联扫码支付");
                    return false;
                }

                // Settings are looked up for this machine; a false result ends the method without
                // a message of its own.
                if (!BusinessCommon.GetCustUnionPayScanCodeRequestInfo(GlobalRegent.GlobalRegentObject.Machine, out var merchantCode,
                    out var orgCode, out var encryKey, out var termCode))
                {
                    return false;
                }
                #endregion

                #region 获取交易条码
                var inputTabaoBarcodeForm = new InputTabaoBarcodeForm();
                if (inputTabaoBarcodeForm.ShowDialog() == DialogResult.Cancel)
                {
                    return false;
                }
                #endregion

                #region 发送交易请求
                dlg = new WaitDialogForm();
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                var trxamt = (long)(dTotalFee * 100); //商户的交易金额（单位：分）
                var payjnlno = Guid.NewGuid().ToString().Replace("-", ""); //交易请求流水号
                var encrypt = new EncryptNew();
                encrypt.SetKEY = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                encrypt.SetVI = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                var request = new
                {
                    orgCode,
                    encryKey = encrypt.Encode(encryKey),
                    merchantCode, //银联商编
                    termCode, //终端号
                    amount = trxamt, //交易金额
                    outTradeNo = payjnlno, //交易请求流水号
                    authCode = inputTabaoBarcodeForm.Barcode //付款码
                };
                //发送请求
                var requestParams = JsonConvert.SerializeObject(request);
                // The fifth argument is 600 here, where the AllInPay calls pass 100.
                var response = HttpWebResponseUtility.PostResponse(UnionPayApiUrl + @"api/unionpay/ScanCodePay",
                    requestParams,
                    Encoding.UTF8, "application/json", 600,
                    new Dictionary<string, string> { { "Authorization", "YOUR_UNIONPAY_AUTH_TOKEN" } });
                // Logs request and raw response for every call, with the encoded key replaced by
                // asterisks through MaskSecret.
                BusinessCommon.WriteUnionPayTextLog("ScanCodePay；请求:" + MaskSecret(requestParams, request.encryKey) + ",返回:" + response);

                var result = JsonConvert.DeserializeObject(response) as JObject;
                if (ConvertService.ConvertToString(result["Code"]) == 0.ToString())
                {
                    var data = JsonConvert.DeserializeObject(
                        ConvertService.ConvertToString(result["Data"])) as JObject;
                    // The merchant order number, merchant code and terminal code are added to the
                    // reply because SaveUnionPayHistory reads them from the data object for
                    // scan-code rows.
                    data.Add(new JProperty("out_trade_no", payjnlno));
                    data.Add(new JProperty("merchantCode", merchantCode));
                    data.Add(new JProperty("termCode", termCode));
                    // isSwipeCard false and isReturnAmount false select the scan-code sale field
                    // names.
                    SaveUnionPayHistory(billID, data, false, false);
                }
                else
                {
                    var err = ConvertService.ConvertToString(result["Message"]);
                    BusinessCommon.WriteUnionPayTextLog($"扫码支付失败；商户交易单号:{payjnlno},交易金额:{trxamt / 100m},错误信息:{err}");
                    BusinessCommon.ShowMessage(err);

                    return false;
                }

                dlg.Caption = "交易成功";
                dlg.Close();

                #endregion

                return true;
            }
            finally
            {
                dlg?.Close();
            }
        }

        /// <summary>
        /// 银联扫码支付退款交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <returns></returns>
        public bool UnionPayScanCodeReturn(DataTable dtPayment, string oldBillID, string billID)
        {
            // UnionPay scan-code refund for PaymentPlatformID 15; the amount sign does not matter.
            // It needs a UnionpayHistory row for the original bill, refunds against that row's
            // OrderId, and saves a scan-code refund row when Code is 0.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                var drUnionPay = GenericObject.GetDataRowByDataTableSelect(dtPayment, "PaymentPlatformID = 15 And Amount <> 0");
                if (drUnionPay == null)
                {
                    return true;
                }
                var dTotalFee = GenericObject.ConvertToDecimal(drUnionPay["Amount"]);
                if (dTotalFee == 0)
                {
                    return true;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用银联扫码支付");
                    return false;
                }
                // UnionpayHistory holds scan-code and swipe-card records alike; the first row of
                // the original bill is used.
                var dtCheckUnionPay = Com.Agent.Common.SelectTableDataByID("UnionpayHistory", "", "CheckID", oldBillID);
                if (!GenericObject.IsHasRow(dtCheckUnionPay))
                {
                    BusinessCommon.ShowMessage("原单没有使用银联扫码支付，不能使用银联扫码支付退款！");
                    return false;
                }

                if (!BusinessCommon.GetCustUnionPayScanCodeRequestInfo(GlobalRegent.GlobalRegentObject.Machine, out var merchantCode,
                out var orgCode, out var encryKey, out var termCode))
                {
                    return false;
                }
                #endregion

                #region 发送交易请求
                dlg = new WaitDialogForm() { TopMost = true };
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                // OrderId was saved from the gateway's orderId on the scan-code sale and is sent
                // as originalTradeNo.
                var oldpayjnlno = ConvertService.ConvertToString(dtCheckUnionPay.Rows[0]["OrderId"]);
                var trxamt = (long)(Math.Abs(dTotalFee) * 100);
                var reqsseqno = Guid.NewGuid().ToString().Replace("-", "");
                var encrypt = new EncryptNew();
                encrypt.SetKEY = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                encrypt.SetVI = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                // amount equals trxamt: the absolute value of the bill amount in fen, truncated by
                // the cast.
                var request = new
                {
                    orgCode,
                    encryKey = encrypt.Encode(encryKey),
                    merchantCode, //银联商编
                    termCode, //终端号
                    amount = (long)Math.Abs(dTotalFee * 100), //交易金额
                    originalTradeNo = oldpayjnlno, //退款交易的原交易订单号
                    outTradeNo = reqsseqno //商户退款交易单号
                };
                //发送请求
                var requestParams = JsonConvert.SerializeObject(request);
                var response = HttpWebResponseUtility.PostResponse(UnionPayApiUrl + @"api/unionpay/ScanCodeRefund",
                    requestParams,
                    Encoding.UTF8, "application/json", 600,
                    new Dictionary<string, string> { { "Authorization", "YOUR_UNIONPAY_AUTH_TOKEN" } });
                BusinessCommon.WriteUnionPayTextLog("ScanCodeRefund；请求:" + MaskSecret(requestParams, request.encryKey) + ",返回:" + response);

                var result = JsonConvert.DeserializeObject(response) as JObject;
                if (ConvertService.ConvertToString(result["Code"]) == 0.ToString())
                {
                    var data = JsonConvert.DeserializeObject(
                        ConvertService.ConvertToString(result["Data"])) as JObject;
                    // The refund's own request number is stored under out_trade_no, so it lands in
                    // PaySheetId of the refund row.
                    data.Add(new JProperty("out_trade_no", reqsseqno));
                    data.Add(new JProperty("merchantCode", merchantCode));
                    data.Add(new JProperty("termCode", termCode));
                    // isReturnAmount true makes the save read refundInvoiceAmount, dealDate plus
                    // dealTime and payCode.
                    SaveUnionPayHistory(billID, data, false, true);
                }
                else
                {
                    var err = ConvertService.ConvertToString(result["Message"]);
                    BusinessCommon.WriteUnionPayTextLog($"扫码退款失败；商户退款交易单号:{reqsseqno},商户交易单号:{oldpayjnlno},交易金额:{trxamt / 100m},错误信息:{err}");
                    BusinessCommon.ShowMessage(err);

                    return false;
                }

                dlg.Caption = "交易成功";
                dlg.Close();
                #endregion

                return true;
            }
            finally
            {
                dlg?.Close();
            }
        }

        /// <summary>
        /// 银联刷卡支付交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <param name="billID"></param>
        /// <returns></returns>
        public bool UnionPaySwipeCardPay(DataTable dtPayment, string billID)
        {
            // UnionPay swipe-card sale for PaymentPlatformID 16. No barcode is asked for; the
            // request carries the cashier, service and till codes from the swipe-card settings. It
            // saves a row with swipe-card field names when Code is 0 and otherwise fails like the
            // scan-code sale.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                var drUnionPay = GenericObject.GetDataRowByDataTableSelect(dtPayment, "PaymentPlatformID = 16 And Amount <> 0");
                if (drUnionPay == null)
                {
                    return true;
                }
                var dTotalFee = GenericObject.ConvertToDecimal(drUnionPay["Amount"]);
                if (dTotalFee == 0)
                {
                    return true;
                }
                else if (dTotalFee < 0)
                {
                    BusinessCommon.ShowMessage("开启按单退换货才能用银联支付退款");
                    return false;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用银联刷卡支付");
                    return false;
                }

                // The swipe-card settings helper returns seven values for this machine; a false
                // result ends the method without a message of its own.
                if (!BusinessCommon.GetCustUnionPaySwipeCardRequestInfo(GlobalRegent.GlobalRegentObject.Machine, out var merchantCode,
                out var orgCode, out var encryKey, out var cashSn, out var service, out var scanCodeSn, out var cashierCode))
                {
                    return false;
                }
                #endregion

                #region 发送交易请求
                dlg = new WaitDialogForm();
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                var trxamt = (long)(dTotalFee * 100); //商户的交易金额（单位：分）
                var payjnlno = Guid.NewGuid().ToString().Replace("-", ""); //交易请求流水号
                var encrypt = new EncryptNew();
                encrypt.SetKEY = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                encrypt.SetVI = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                // cashierCode is sent in the termCode field of the request.
                var request = new
                {
                    orgCode,
                    encryKey = encrypt.Encode(encryKey),
                    merchantCode, //银联商编
                    termCode = cashierCode, //收银机号
                    amount = trxamt, //交易金额
                    cashSn, //收银员工号
                    outTradeNo = payjnlno, //交易请求流水号
                    service //服务终端号
                };
                //发送请求
                var requestParams = JsonConvert.SerializeObject(request);
                var response = HttpWebResponseUtility.PostResponse(UnionPayApiUrl + @"api/unionpay/SwipeCardPay",
                    requestParams,
                    Encoding.UTF8, "application/json", 600,
                    new Dictionary<string, string> { { "Authorization", "YOUR_UNIONPAY_AUTH_TOKEN" } });
                // Same masked logging as the scan-code calls, under the SwipeCardPay caption.
                BusinessCommon.WriteUnionPayTextLog("SwipeCardPay；请求:" + MaskSecret(requestParams, request.encryKey) + ",返回:" + response);

                var result = JsonConvert.DeserializeObject(response) as JObject;
                if (ConvertService.ConvertToString(result["Code"]) == 0.ToString())
                {
                    var data = JsonConvert.DeserializeObject(
                        ConvertService.ConvertToString(result["Data"])) as JObject;
                    // Only the merchant order number and cashier code are added; terminal and
                    // merchant codes come from the reply's tid and mid.
                    data.Add(new JProperty("out_trade_no", payjnlno));
                    data.Add(new JProperty("cashSn", cashSn));
                    // isSwipeCard true selects tid, mid, umsTraceNo, realFee, traceTime and the
                    // card fields.
                    SaveUnionPayHistory(billID, data, true, false);
                }
                else
                {
                    var err = ConvertService.ConvertToString(result["Message"]);
                    BusinessCommon.WriteUnionPayTextLog($"刷卡支付失败；商户交易单号:{payjnlno},交易金额:{trxamt / 100m},错误信息:{err}");
                    BusinessCommon.ShowMessage(err);

                    return false;
                }

                dlg.Caption = "交易成功";
                dlg.Close();

                #endregion

                return true;
            }
            finally
            {
                dlg?.Close();
            }
        }

        /// <summary>
        /// 银联刷卡支付退款交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <returns></returns>
        public bool UnionPaySwipeCardReturn(DataTable dtPayment, string oldBillID, string billID)
        {
            // UnionPay swipe-card refund for PaymentPlatformID 16; the amount sign does not
            // matter. It needs a UnionpayHistory row for the original bill and refunds by that
            // row's TraceNo, which only swipe-card rows fill in.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                var drUnionPay = GenericObject.GetDataRowByDataTableSelect(dtPayment, "PaymentPlatformID = 16 And Amount <> 0");
                if (drUnionPay == null)
                {
                    return true;
                }
                var dTotalFee = GenericObject.ConvertToDecimal(drUnionPay["Amount"]);
                if (dTotalFee == 0)
                {
                    return true;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用银联刷卡支付");
                    return false;
                }
                var dtCheckUnionPay = Com.Agent.Common.SelectTableDataByID("UnionpayHistory", "", "CheckID", oldBillID);
                if (!GenericObject.IsHasRow(dtCheckUnionPay))
                {
                    BusinessCommon.ShowMessage("原单没有使用银联刷卡支付，不能使用银联刷卡支付退款！");
                    return false;
                }

                if (!BusinessCommon.GetCustUnionPaySwipeCardRequestInfo(GlobalRegent.GlobalRegentObject.Machine, out var merchantCode,
                out var orgCode, out var encryKey, out var cashSn, out var service, out var scanCodeSn, out var cashierCode))
                {
                    return false;
                }
                #endregion

                #region 发送交易请求
                dlg = new WaitDialogForm() { TopMost = true };
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                // TraceNo of the original bill's first UnionpayHistory row; SaveUnionPayHistory
                // writes it from the reply's traceNo on swipe-card sales.
                var oldTraceNo = ConvertService.ConvertToString(dtCheckUnionPay.Rows[0]["TraceNo"]);
                var trxamt = (long)(Math.Abs(dTotalFee) * 100);
                var reqsn = Guid.NewGuid().ToString().Replace("-", "");
                var encrypt = new EncryptNew();
                encrypt.SetKEY = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                encrypt.SetVI = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };
                var request = new
                {
                    orgCode,
                    encryKey = encrypt.Encode(encryKey),
                    merchantCode, //银联商编
                    termCode = cashierCode, //收银机号
                    amount = (long)Math.Abs(dTotalFee * 100), //交易金额
                    cashSn, //收银员工号
                    outTradeNo = reqsn, //商户退款交易单号
                    service, //服务终端号
                    traceNo = oldTraceNo
                };
                //发送请求
                var requestParams = JsonConvert.SerializeObject(request);
                var response = HttpWebResponseUtility.PostResponse(UnionPayApiUrl + @"api/unionpay/SwipeCardRefund",
                    requestParams,
                    Encoding.UTF8, "application/json", 600,
                    new Dictionary<string, string> { { "Authorization", "YOUR_UNIONPAY_AUTH_TOKEN" } });
                BusinessCommon.WriteUnionPayTextLog("SwipeCardRefund；请求:" + MaskSecret(requestParams, request.encryKey) + ",返回:" + response);

                var result = JsonConvert.DeserializeObject(response) as JObject;
                if (ConvertService.ConvertToString(result["Code"]) == 0.ToString())
                {
                    var data = JsonConvert.DeserializeObject(
                        ConvertService.ConvertToString(result["Data"])) as JObject;
                    data.Add(new JProperty("out_trade_no", reqsn));
                    data.Add(new JProperty("cashSn", cashSn));
                    // Saved as a swipe-card refund, giving PayMode "BANKCARDREFUND".
                    SaveUnionPayHistory(billID, data, true, true);
                }
                else
                {
                    var err = ConvertService.ConvertToString(result["Message"]);
                    BusinessCommon.WriteUnionPayTextLog($"刷卡退款失败；商户退款交易单号:{reqsn},商户交易单号:{oldTraceNo},交易金额:{trxamt / 100m},错误信息:{err}");
                    BusinessCommon.ShowMessage(err);

                    return false;
                }

                dlg.Caption = "交易成功";
                dlg.Close();
                #endregion

                return true;
            }
            finally
            {
                dlg?.Close();
            }
        }

        /// <summary>
        /// 保存支付记录
        /// </summary>
        /// <param name="billID"></param>
        /// <param name="isReturnAmount">是否退款交易</param>
        private void SaveUnionPayHistory(string billID, JObject data, bool isSwipeCard, bool isReturnAmount)
        {
            // Maps a UnionPay reply into one UnionpayHistory row, picking field names by the two
            // flags; a null data object saves nothing.
            if (data != null)
            {
                DtUnionPayHistory = Com.Agent.Common.SelectTableDataByID("UnionpayHistory", "", "CheckID", Guid.NewGuid().ToString());
                var drNew = DtUnionPayHistory.NewRow();
                DtUnionPayHistory.Rows.Add(drNew);

                drNew["CheckID"] = billID;
                // PaySheetId holds the merchant request number the calling method added as
                // out_trade_no: the sale number for sales, the refund request number for refunds.
                drNew["PaySheetId"] = data["out_trade_no"];
                drNew["TerminalCode"] = data[isSwipeCard ? "tid" : "termCode"];
                drNew["MerchantCode"] = data[isSwipeCard ? "mid" : "merchantCode"];
                // OrderId comes from umsTraceNo for swipe-card rows and orderId for scan-code
                // rows; the scan-code refund reads it back as the original trade number.
                drNew["OrderId"] = data[isSwipeCard ? "umsTraceNo" : "orderId"];
                drNew["ThirdPartyOrderId"] = data[isSwipeCard ? "transactionId" : "thirdPartyOrderId"];
                drNew["Customer_ID"] = GlobalObject.ShopID;
                drNew["MachineID"] = GlobalRegent.GlobalRegentObject.Machine;
                drNew["ThirdPartyName"] = data[isSwipeCard ? "cardType" : "thirdPartyName"];
                // Empty for swipe-card rows; scan-code refunds read payCode and scan-code sales
                // read originalPayCode.
                drNew["PayCode"] = isSwipeCard ? "" : data[isReturnAmount ? "payCode" : "originalPayCode"];
                // Nested choice: swipe-card uses realFee, scan-code refund uses
                // refundInvoiceAmount, scan-code sale uses amount, all in fen divided by 100, so
                // 2000 becomes 20.00. The value is not negated for refunds; PayMode tells refunds
                // apart.
                drNew["PayMoney"] = ConvertService.ConvertToDecimal(data[isSwipeCard ? "realFee" : isReturnAmount ? "refundInvoiceAmount" : "amount"]) / 100;

                // Four modes: BANKCARD, CODE_SCAN, BANKCARDREFUND and CODE_SCAN_REFUND.
                drNew["PayMode"] = isReturnAmount ? (isSwipeCard ? "BANKCARDREFUND" : "CODE_SCAN_REFUND") : isSwipeCard ? "BANKCARD" : "CODE_SCAN";
                // Swipe-card rows use traceTime, scan-code refunds join dealDate and dealTime into
                // one string, and scan-code sales use originalTransactionTime. The result must be
                // exactly yyyyMMddHHmmss or ParseExact throws; an empty string falls back to the
                // server date.
                var trxTime = isSwipeCard ? ConvertService.ConvertToString(data["traceTime"]) :
                    isReturnAmount ? ConvertService.ConvertToString(data["dealDate"]) + ConvertService.ConvertToString(data["dealTime"]) :
                    ConvertService.ConvertToString(data["originalTransactionTime"]);
                drNew["TransActionDate"] = string.IsNullOrWhiteSpace(trxTime) ? Fgs.Agent.Generic.GetServerDate() :
                DateTime.ParseExact(trxTime, "yyyyMMddHHmmss",
                CultureInfo.CurrentCulture);
                if (isSwipeCard)
                {
                    // The card type code stored just above is replaced by its display name, such
                    // as "02" becoming 借记卡.
                    drNew["ThirdPartyName"] = ConvertCardType(ConvertService.ConvertToString(drNew["ThirdPartyName"]));
                    // TraceNo and CardNo are written only for swipe-card rows;
                    // UnionPaySwipeCardReturn needs TraceNo.
                    drNew["TraceNo"] = data["traceNo"];
                    drNew["CardNo"] = data["cardNo"];
                }

                Fgs.Agent.Generic.SaveDataTable(DtUnionPayHistory);
            }
        }

        /// <summary>
        /// Turns the two-digit card type codes listed below into their display names; any other
        /// value, including null, is returned unchanged.
        /// </summary>
        private static string ConvertCardType(string cardType)
        {
            //01：贷记卡、02：借记卡、03：微信、04：支付宝、05：银联云闪付、06：京东、07：其他、08：数字人民币
            switch (cardType)
            {
                case "01":
                    return "贷记卡";
                case "02":
                    return "借记卡";
                case "03":
                    return "微信";
                case "04":
                    return "支付宝";
                case "05":
                    return "银联云闪付";
                case "06":
                    return "京东";
                case "07":
                    return "其他";
                case "08":
                    return "数字人民币";
                default:
                    return cardType;
            }
        }

        /// <summary>
        /// 快钱扫码支付交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <param name="billID"></param>
        /// <returns></returns>
        public bool KuaiQianScanCodePay(DataTable dtPayment, string billID)
        {
            // KuaiQian barcode sale for PaymentPlatformID 24. It posts a request head with the
            // scanned code and amount through KuaiQianPayBusiness.ScanPay and succeeds only when
            // the service envelope code is 0 and the business response code is "0000". It returns
            // true when there is nothing to charge or the sale is recorded, and false on a
            // negative amount, offline mode, cancelled entry or either failure code.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                var drTotal = GenericObject.GetDataRowByDataTableSelect(dtPayment, "PaymentPlatformID = 24 And Amount <> 0");
                if (drTotal == null)
                {
                    return true;
                }
                var amount = GenericObject.ConvertToDecimal(drTotal["Amount"]);
                if (amount == 0)
                {
                    return true;
                }
                else if (amount < 0)
                {
                    BusinessCommon.ShowMessage("开启按单退换货才能用快钱支付退款");
                    return false;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用快钱扫码支付");
                    return false;
                }
                #endregion

                #region 获取交易条码
                var inputTabaoBarcodeForm = new InputTabaoBarcodeForm();
                if (inputTabaoBarcodeForm.ShowDialog() == DialogResult.Cancel)
                {
                    return false;
                }
                #endregion

                #region 发送交易请求
                dlg = new WaitDialogForm();
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                // The amount stays a decimal in fen (12.34 becomes 1234.00) and is not cast to a
                // whole number as in the AllInPay and UnionPay calls.
                var trxamt = amount * 100; //商户的交易金额（单位：分）
                // The head carries shop, machine and a new uuid; that uuid is logged as the
                // merchant order number and saved as ExternalRefNumber.
                var request = KuaiQianGetRequestHead();
                var param = new { head = request, authNo = inputTabaoBarcodeForm.Barcode, totalAmount = trxamt };
                string requestParams = JsonConvert.SerializeObject(param);
                var response = KuaiQianPayBusiness.ScanPay(requestParams);

                var serviceResponse = JsonConvert.DeserializeObject<KuaiQianModel.ServiceResponse>(response);
                // Two levels of success: the service envelope code must be 0, and the business
                // result inside it must report "0000".
                if (serviceResponse.code == 0)
                {
                    var appData = JsonConvert.DeserializeObject(serviceResponse.result) as JObject;
                    if (ConvertService.ConvertToString(appData["bizResponseCode"]) != "0000")
                    {
                        // trxamt / 100 converts fen back to currency for the log; the user sees
                        // only a generic message.
                        Common.GenericCommon.WriteTextLog($"快钱扫码支付失败；商户交易单号:{request.uuid},交易金额:{trxamt / 100},错误信息:{ response}");
                        BusinessCommon.ShowMessage("支付失败：未知错误", "提示");
                        return false;
                    }

                    // The uuid, machine and shop are added to the reply so SaveKuaiQianPayHistory
                    // can store the client order id as ExternalRefNumber.
                    appData.Add("KuaiQianPayClientOrderID", request.uuid);
                    appData.Add("KuaiQianPayMachineID", request.MachineID);
                    appData.Add("KuaiQianPayCustomerID", request.CustomerID);

                    SaveKuaiQianPayHistory(billID, appData);
                }
                else
                {
                    Common.GenericCommon.WriteTextLog($"快钱扫码支付失败；商户交易单号:{request.uuid},交易金额:{trxamt / 100},错误信息:{ response}");
                    BusinessCommon.ShowMessage(serviceResponse.message, "提示");
                    return false;
                }

                dlg.Caption = "交易成功";
                dlg.Close();

                #endregion

                return true;
            }
            finally
            {
                dlg?.Close();
            }
        }

        /// <summary>
        /// 快钱扫码支付退款交易
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <returns></returns>
        public bool KuaiQianScanCodeReturn(DataTable dtPayment, string oldBillID, string billID)
        {
            // KuaiQian refund for PaymentPlatformID 24; the amount sign does not matter. It does
            // not load an earlier history row and identifies the original by refundClientOrderID
            // set to oldBillID. The envelope and business code checks are the same as for the
            // sale, and a success is saved through SaveKuaiQianPayHistory.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                var drTotal = GenericObject.GetDataRowByDataTableSelect(dtPayment, "PaymentPlatformID = 24 And Amount <> 0");
                if (drTotal == null)
                {
                    return true;
                }
                var amount = GenericObject.ConvertToDecimal(drTotal["Amount"]);
                if (amount == 0)
                {
                    return true;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用快钱扫码支付");
                    return false;
                }
                #endregion

                #region 发送交易请求
                dlg = new WaitDialogForm() { TopMost = true };
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                // Absolute amount in fen as a decimal: -20.00 gives 2000.00.
                var amt = Math.Abs(amount) * 100; //商户交易撤销单的交易金额（单位：分）
                var request = KuaiQianGetRequestHead();
                var param = new { head = request, refundClientOrderID = oldBillID, totalAmount = amt };

                string requestParams = JsonConvert.SerializeObject(param);
                var response = KuaiQianPayBusiness.ScanPayReturn(requestParams);

                var serviceResponse = JsonConvert.DeserializeObject<KuaiQianModel.ServiceResponse>(response);
                // Same two-level check as the sale; only a business code of "0000" leads to a
                // saved row.
                if (serviceResponse.code == 0)
                {
                    var appData = JsonConvert.DeserializeObject(serviceResponse.result) as JObject;
                    if (ConvertService.ConvertToString(appData["bizResponseCode"]) != "0000")
                    {
                        Common.GenericCommon.WriteTextLog($"快钱扫码退款失败；商户交易单号:{request.uuid},交易金额:{amt / 100},错误信息:{response}");
                        BusinessCommon.ShowMessage("快钱扫码退款失败：未知错误", "提示");
                        return false;
                    }

                    appData.Add("KuaiQianPayClientOrderID", request.uuid);
                    appData.Add("KuaiQianPayMachineID", request.MachineID);
                    appData.Add("KuaiQianPayCustomerID", request.CustomerID);

                    SaveKuaiQianPayHistory(billID, appData);
                }
                else
                {
                    Common.GenericCommon.WriteTextLog($"快钱扫码退款失败；商户交易单号:{request.uuid},交易金额:{amt / 100},错误信息:{response}");
                    BusinessCommon.ShowMessage(serviceResponse.message, "提示");
                    return false;
                }

                dlg.Caption = "交易成功";
                dlg.Close();

                #endregion

                return true;
            }
            finally
            {
                dlg?.Close();
            }
        }

        /// <summary>
        /// 保存记录
        /// </summary>
        /// <param name="billID"></param>
        /// <param name="appData"></param>
        private void SaveKuaiQianPayHistory(string billID, JObject appData)
        {
            // Writes one KuaiQianPayHistory row copied field by field from the reply. The amount
            // is the reply's amount in fen divided by 100 with no sign change, so refunds are told
            // apart by TxnType and the other reply fields.
            if (appData != null)
            {
                DtKuaiQianPayHistory = Com.Agent.Common.SelectTableDataByID("KuaiQianPayHistory", "", "CheckID", Guid.NewGuid().ToString());
                var drNew = DtKuaiQianPayHistory.NewRow();
                DtKuaiQianPayHistory.Rows.Add(drNew);
                drNew["CheckID"] = billID;
                drNew["MerchantId"] = appData["merchantId"];
                drNew["TerminalId"] = appData["terminalId"];
                drNew["IdOrderCtrl"] = appData["idOrderCtrl"];
                drNew["IdTxnCtrl"] = appData["idTxnCtrl"];
                drNew["EntryTimeOriginalString"] = appData["entryTime"];
                drNew["Customer_ID"] = GlobalObject.ShopID;
                drNew["MachineID"] = GlobalRegent.GlobalRegentObject.Machine;
                drNew["TxnStatus"] = appData["txnStatus"];
                drNew["ChannelName"] = appData["channelName"];
                drNew["Amount"] = ConvertService.ConvertToDecimal(appData["amount"]) / 100;
                drNew["TxnType"] = appData["txnType"];
                drNew["TermTraceNo"] = appData["termTraceNo"];
                drNew["ThirdPartyBuyerId"] = appData["thirdPartyBuyerId"];
                drNew["ChannelTradeNo"] = appData["channelTradeNo"];
                drNew["ExternalRefNumber"] = appData["KuaiQianPayClientOrderID"];
                // entryTime is kept both as the raw string and, when not blank, parsed as
                // yyyyMMddHHmmss into EntryTime; a string in another format makes ParseExact throw
                // before the save.
                var st = drNew["EntryTimeOriginalString"].ToString();
                if (!string.IsNullOrWhiteSpace(st))
                {
                    DateTime entryTime = DateTime.ParseExact(st, "yyyyMMddHHmmss", CultureInfo.CurrentCulture);
                    drNew["EntryTime"] = entryTime;
                }

                Fgs.Agent.Generic.SaveDataTable(DtKuaiQianPayHistory);
            }
        }

        /// <summary>
        /// 快钱请求公共部分
        /// </summary>
        /// <returns></returns>
        private static KuaiQianModel.RequestHead KuaiQianGetRequestHead()
        {
            // Each call creates a new 32-character uuid ("N" format has no dashes), so sale and
            // refund heads never share an id.
            return new KuaiQianModel.RequestHead()
            {
                CustomerID = GlobalObject.ShopID,
                MachineID = GlobalRegent.GlobalRegentObject.Machine,
                uuid = Guid.NewGuid().ToString("N"),
            };
        }

        /// <summary>
        /// 利楚扫呗云秘移动支付
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <param name="billID"></param>
        /// <returns></returns>
        public bool LiChuYunMiScanPay(DataTable dtPayment, string billID)
        {
            // LiChuYunMi mobile payment for PaymentPlatformID 1002. After the usual amount and
            // offline checks it shows the wait dialog and delegates to DoLiChuYunMiApi with type
            // code "000"; no barcode is read here. A false result is passed on and the finally
            // block closes the dialog.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                var drTotal = GenericObject.GetDataRowByDataTableSelect(dtPayment,
                    //2024年06月12日，现移动支付开放，需求变更。
                    // 调用“扫呗云秘移动支付”交易接口
                    // 入参中type_code传000
                    "PaymentPlatformID = 1002 And Amount <> 0"
                );
                if (drTotal == null)
                {
                    return true;
                }
                var amount = GenericObject.ConvertToDecimal(drTotal["Amount"]);
                if (amount == 0)
                {
                    return true;
                }
                else if (amount < 0)
                {
                    BusinessCommon.ShowMessage("开启按单退换货才能用利楚扫呗云秘移动支付退款");
                    return false;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用利楚扫呗云秘移动支付");
                    return false;
                }
                #endregion

                #region 交易请求
                dlg = new WaitDialogForm();
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                // The amount becomes a decimal in fen: 12.34 gives 1234.00.
                var total_fee = amount * 100; //商户的交易金额（单位：分）

                var ret = DoLiChuYunMiApi("000", billID, total_fee);
                if (!ret)
                {
                    return ret;
                }

                dlg.Caption = "交易成功";
                dlg.Close();
                #endregion

                return true;
            }
            finally
            {
                dlg?.Close();
            }
        }

        /// <summary>
        /// 利楚扫呗云秘刷卡支付
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <param name="billID"></param>
        /// <returns></returns>
        public bool LiChuYunMiCardPay(DataTable dtPayment, string billID)
        {
            // LiChuYunMi card payment for PaymentPlatformID 1003. It follows the same steps as
            // LiChuYunMiScanPay but passes type code "030".
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                var drTotal = GenericObject.GetDataRowByDataTableSelect(dtPayment,
                    //2024年06月12日，现刷卡支付开放，需求变更。
                    // 调用“扫呗云秘刷卡支付”交易接口
                    // 入参中type_code传030
                    "PaymentPlatformID = 1003 And Amount <> 0"
                );
                if (drTotal == null)
                {
                    return true;
                }
                var amount = GenericObject.ConvertToDecimal(drTotal["Amount"]);
                if (amount == 0)
                {
                    return true;
                }
                else if (amount < 0)
                {
                    BusinessCommon.ShowMessage("开启按单退换货才能用利楚扫呗云秘刷卡支付退款");
                    return false;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用利楚扫呗云秘刷卡支付");
                    return false;
                }
                #endregion
                #region 交易请求
                dlg = new WaitDialogForm();
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                var total_fee = amount * 100; //商户的交易金额（单位：分）

                var ret = DoLiChuYunMiApi("030", billID, total_fee);
                if (!ret)
                {
                    return ret;
                }

                dlg.Caption = "交易成功";
                dlg.Close();
                #endregion

                return true;
            }
            finally
            {
                dlg?.Close();
            }
        }

        /// <summary>
        /// Sends one LiChuYunMi payment with a new head and a new 32-character terminal_trace. It
        /// succeeds only when the service envelope code is 0 and both return_code and result_code
        /// are "01". Any other code, including those listed below for password or user confirmation
        /// and for processing, is reported as failure without a follow-up call. On success the
        /// reply is saved as a sale.
        /// </summary>
        private bool DoLiChuYunMiApi(string typeCode, string billID, decimal total_fee)
        {
            var request = LcYunMiGetRequestHead();
            var param = new
            {
                head = request,
                type_code = typeCode,
                terminal_trace = Guid.NewGuid().ToString("N"),
                total_fee,
            };

            string requestParams = JsonConvert.SerializeObject(param);
            var response = LcYunMiPayBusiness.ScanPay(requestParams);
            var serviceResponse = JsonConvert.DeserializeObject<LcYunMiModel.ServiceResponse>(response);
            if (serviceResponse.code == 0)
            {
                var appData = JsonConvert.DeserializeObject(serviceResponse.result) as JObject;
                //01 交易成功
                //02 转到输入密码 （调用支付确认接口）
                //03 转用户确认（调用支付确认接口）
                //04 交易失败
                //05 交易处理中
                //99 其他
                if (ConvertService.ConvertToString(appData["return_code"]) != "01" || ConvertService.ConvertToString(appData["result_code"]) != "01")
                {
                    // total_fee / 100 turns fen back into currency for the log line.
                    Common.GenericCommon.WriteTextLog($"利楚扫呗云秘支付失败；商户交易单号:{param.terminal_trace},交易金额:{total_fee / 100},错误信息:{ response}");
                    BusinessCommon.ShowMessage("支付失败：未知错误", "提示");
                    return false;
                }

                SaveLcYunMiPayHistory(billID, appData, false, string.Empty);
            }
            else
            {
                Common.GenericCommon.WriteTextLog($"利楚扫呗云秘支付失败；商户交易单号:{param.terminal_trace},交易金额:{total_fee / 100},错误信息:{ response}");
                BusinessCommon.ShowMessage(serviceResponse.message, "提示");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 利楚扫呗云秘移动支付退款
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <returns></returns>
        public bool LiChuYunMiScanPayReturn(DataTable dtPayment, string oldBillID, string billID)
        {
            // Refund for the mobile payment platform 1002, delegated to LiChuYunMiReturn.
            return LiChuYunMiReturn(dtPayment, oldBillID, billID, "1002");
        }

        /// <summary>
        /// 利楚扫呗云秘刷卡支付退款
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <returns></returns>
        public bool LiChuYunMiCardPayReturn(DataTable dtPayment, string oldBillID, string billID)
        {
            // Refund for the card payment platform 1003, delegated to LiChuYunMiReturn.
            return LiChuYunMiReturn(dtPayment, oldBillID, billID, "1003");
        }

        /// <summary>
        /// 利楚扫呗云秘退款
        /// </summary>
        /// <param name="dtPayment"></param>
        /// <returns></returns>
        public bool LiChuYunMiReturn(DataTable dtPayment, string oldBillID, string billID, string paymentPlatformID)
        {
            // Shared LiChuYunMi refund; paymentPlatformID is inserted into the row filter, so
            // "1002" and "1003" select their own payment rows. It needs a LcYunMiPayHistory row
            // for the original bill and refunds by that row's OutTradeNo with a new
            // terminal_trace. Success requires envelope code 0 and return_code and result_code
            // both "01", and the saved row keeps the original TerminalTrace.
            WaitDialogForm dlg = null;
            try
            {
                #region 交易判断
                var drTotal = GenericObject.GetDataRowByDataTableSelect(dtPayment,
                $"PaymentPlatformID = {paymentPlatformID} And Amount <> 0"
                );
                if (drTotal == null)
                {
                    return true;
                }
                var amount = GenericObject.ConvertToDecimal(drTotal["Amount"]);
                if (amount == 0)
                {
                    return true;
                }
                if (GenericObject.IsOffline)
                {
                    BusinessCommon.ShowMessage("离线不能使用利楚扫呗云秘支付");
                    return false;
                }
                // The first history row of the original bill supplies OutTradeNo for the request
                // and TerminalTrace for the saved refund row.
                var dt = Com.Agent.Common.SelectTableDataByID("LcYunMiPayHistory", "", "CheckID", oldBillID);
                if (!GenericObject.IsHasRow(dt))
                {
                    BusinessCommon.ShowMessage("原单没有使用利楚扫呗云秘支付，不能使用利楚扫呗云秘支付退款！");
                    return false;
                }
                #endregion

                #region 发送交易请求
                dlg = new WaitDialogForm() { TopMost = true };
                dlg.Show();
                dlg.Caption = "正在发送交易请求";
                dlg.Refresh();

                var origin_out_trade_no = ConvertService.ConvertToString(dt.Rows[0]["OutTradeNo"]);
                var origin_terminal_trace = ConvertService.ConvertToString(dt.Rows[0]["TerminalTrace"]);
                // Absolute refund amount in fen as a decimal: -20.00 gives 2000.00.
                var refund_fee = Math.Abs(amount) * 100; //商户交易撤销单的交易金额（单位：分）
                var request = LcYunMiGetRequestHead();

                var param = new
                {
                    head = request,
                    terminal_trace = Guid.NewGuid().ToString("N"),
                    out_trade_no = origin_out_trade_no,
                    refund_fee,
                };

                string requestParams = JsonConvert.SerializeObject(param);
                var response = LcYunMiPayBusiness.ScanPayReturn(requestParams);

                var serviceResponse = JsonConvert.DeserializeObject<LcYunMiModel.ServiceResponse>(response);
                if (serviceResponse.code == 0)
                {
                    var appData = JsonConvert.DeserializeObject(serviceResponse.result) as JObject;

                    //01 交易成功
                    //04 交易失败
                    //05 交易处理中
                    //99 其他
                    if (ConvertService.ConvertToString(appData["return_code"]) != "01" || ConvertService.ConvertToString(appData["result_code"]) != "01")
                    {
                        Common.GenericCommon.WriteTextLog($"利楚扫呗云秘支付失败；商户交易单号:{param.terminal_trace},交易金额:{refund_fee / 100},错误信息:{ response}");
                        BusinessCommon.ShowMessage("利楚扫呗云秘退款失败：未知错误", "提示");
                        return false;
                    }

                    // The original terminal trace is passed so the refund row keeps it in
                    // TerminalTrace and the new trace in RefundTerminalTrace.
                    SaveLcYunMiPayHistory(billID, appData, true, origin_terminal_trace);
                }
                else
                {
                    Common.GenericCommon.WriteTextLog($"利楚扫呗云秘支付失败；商户交易单号:{param.terminal_trace},交易金额:{refund_fee / 100},错误信息:{ response}");
                    BusinessCommon.ShowMessage(serviceResponse.message, "提示");
                    return false;
                }

                dlg.Caption = "交易成功";
                dlg.Close();

                #endregion

                return true;
            }
            finally
            {
                dlg?.Close();
            }
        }

        /// <summary>
        /// 利楚扫呗云秘请求公共部分
        /// </summary>
        /// <returns></returns>
        private static LcYunMiModel.RequestHead LcYunMiGetRequestHead()
        {
            // Builds a new head per call with shop, machine and a fresh 32-character uuid.
            return new LcYunMiModel.RequestHead()
            {
                CustomerID = GlobalObject.ShopID,
                MachineID = GlobalRegent.GlobalRegentObject.Machine,
                uuid = Guid.NewGuid().ToString("N"),
            };
        }

        /// <summary>
        /// 保存利楚扫呗云秘支付记录
        /// </summary>
        private void SaveLcYunMiPayHistory(string billID, JObject appData, bool isReturn, string originalTerminalTrace)
        {
            // Writes one LcYunMiPayHistory row from the reply. For refunds it keeps the original
            // TerminalTrace, stores the new trace and refund number in the refund columns, reads
            // terminal_id instead of terminal_no and negates the amount: refund_fee 2000 becomes
            // -20.00, while a sale's total_fee 1234 becomes 12.34.
            if (appData != null)
            {
                DtLcYunMiPayHistory = Com.Agent.Common.SelectTableDataByID("LcYunMiPayHistory", "", "CheckID", Guid.NewGuid().ToString());
                var drNew = DtLcYunMiPayHistory.NewRow();
                DtLcYunMiPayHistory.Rows.Add(drNew);
                drNew["CheckID"] = billID;
                drNew["Customer_ID"] = GlobalObject.ShopID;

                if (isReturn)
                {
                    drNew["TerminalTrace"] = originalTerminalTrace;
                    drNew["RefundTerminalTrace"] = appData["terminal_trace"];
                }
                else
                {
                    drNew["TerminalTrace"] = appData["terminal_trace"];
                }

                if (isReturn)
                {
                    drNew["OutTradeNo"] = appData["out_trade_no"];
                    drNew["OutRefundTradeNo"] = appData["out_refund_no"];
                }
                else
                {
                    drNew["OutTradeNo"] = appData["out_trade_no"];
                }
                // terminal_time is stored as returned, and the table column's type decides how it
                // is converted.
                drNew["TradeDate"] = appData["terminal_time"];
                if (isReturn)
                {
                    drNew["Amount"] = -1 * ConvertService.ConvertToDecimal(appData["refund_fee"]) / 100;
                }
                else
                {
                    drNew["Amount"] = ConvertService.ConvertToDecimal(appData["total_fee"]) / 100;
                }

                drNew["MchID"] = appData["merchant_no"];
                if (isReturn)
                {
                    drNew["terminal_no"] = appData["terminal_id"];
                }
                else
                {
                    drNew["terminal_no"] = appData["terminal_no"];
                }
                drNew["TradeType"] = appData["pay_type"];

                Fgs.Agent.Generic.SaveDataTable(DtLcYunMiPayHistory);
            }
        }

        /// <summary>
        /// 转义SQL条件中的单引号
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal: a'b
            // becomes a''b, and null stays null.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// 日志中隐藏密钥
        /// </summary>
        private static string MaskSecret(string text, string secret)
        {
            // Returns the text unchanged when either argument is null or empty; otherwise every
            // occurrence of the secret becomes "******".
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(secret)) return text;
            return text.Replace(secret, "******");
        }
    }
}
