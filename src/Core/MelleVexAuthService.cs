/*
 * Logs a launcher into a phone-and-SMS account service and places charge orders with it, using
 * form-encoded POSTs whose JSON replies become result objects with an integer Code and a message.
 * MelleVexAuthService takes a machine security snapshot once at construction and fixes a device id
 * from it or from the XH_DEVICE_ID app setting. It appends that id, plus the snapshot's source and
 * hashes, to every request. MelleVexPaymentService checks an AuthInfo, a ServerInfo and a request,
 * then posts the order; when the reply has a pay URL and request map but no content, it makes a
 * second POST to get QR code data. Both classes rely on the payment service's device-id
 * normalisation, so a machine should yield the same 32-character uppercase id in each. Network and
 * parse failures inside the public calls are caught and returned as Code -1 with a message.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Web.Script.Serialization;
using GameLauncher.Models;
using GameLauncher.Shared;
using GameLauncher.Utils;

namespace GameLauncher.Core
{
    /// <summary>
    /// 星辉SDK认证服务
    /// 负责与星辉服务器通信，完成手机号验证码登录、token验证等操作
    /// </summary>
    public sealed class MelleVexAuthService
    {
        /// <summary>
        /// Stored without a trailing slash so endpoint paths that start with "/" can be appended
        /// directly; empty when the current server profile sets no address.
        /// </summary>
        private readonly string _apiBaseUrl;
        /// <summary>
        /// Fixed at construction by ResolveEffectiveDeviceId. SendSmsCode and SmsLogin refuse to
        /// send when it is blank, but VerifyToken sends it even when empty.
        /// </summary>
        private readonly string _deviceId;
        /// <summary>
        /// Captured once and reused by BuildDeviceSecurityFields, so every request in this instance
        /// reports the same source and hashes.
        /// </summary>
        private readonly MachineSecuritySnapshot _deviceSnapshot;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public MelleVexAuthService()
        {
            // The snapshot must be taken first because ResolveEffectiveDeviceId reads its
            // DeviceId.
            _deviceSnapshot = MachineIdentityService.GetSecuritySnapshot();
            _deviceId = ResolveEffectiveDeviceId(_deviceSnapshot);
            _apiBaseUrl = ResolveApiBaseUrl();
        }

        public MelleVexAuthService(string apiBaseUrl)
        {
            _apiBaseUrl = string.IsNullOrWhiteSpace(apiBaseUrl) ? ResolveApiBaseUrl() : apiBaseUrl.TrimEnd('/');
            _deviceSnapshot = MachineIdentityService.GetSecuritySnapshot();
            _deviceId = ResolveEffectiveDeviceId(_deviceSnapshot);
        }

        /// <summary>
        /// 从当前服务器配置读取星辉 API 地址；未配置时返回空字符串。
        /// </summary>
        private static string ResolveApiBaseUrl()
        {
            // Any exception from the profile manager is swallowed, so a broken profile ends in the
            // warning and an empty base URL instead of a failed constructor.
            try
            {
                var profile = ServerProfileManager.Instance.CurrentProfile;
                if (profile != null && profile.MelleVex != null && !string.IsNullOrWhiteSpace(profile.MelleVex.ApiBaseUrl))
                    return profile.MelleVex.ApiBaseUrl.TrimEnd('/');
            }
            catch { }

            Logger.Warn("XH_API_BASE_URL 未在 servers.json 中配置，星辉登录功能不可用");
            return string.Empty;
        }

        /// <summary>
        /// 发送短信验证码
        /// 接口：POST /sendvcode.ashx
        /// 参数：phone, device_id
        /// </summary>
        public XhResult SendSmsCode(string phone)
        {
            try
            {
                // Checked before any network call, because the server expects a device_id on this
                // request.
                if (string.IsNullOrWhiteSpace(_deviceId))
                    return new XhResult { Code = -1, Msg = "device_id生成失败" };

                var url = _apiBaseUrl + "/sendvcode.ashx";
                // BuildDeviceSecurityFields returns text that starts with "&", so it must follow
                // at least one field, giving for example
                // "phone=123&device_id=...&device_id_source=...".
                var postData = "phone=" + Uri.EscapeDataString(phone) + BuildDeviceSecurityFields();

                var resp = HttpHelper.PostString(url, postData);
                Logger.Debug("星辉发送验证码响应: " + resp);

                // JavaScriptSerializer returns Dictionary<string, object> for a JSON object, so an
                // array or bare value becomes null here. A missing "code" or "msg" key throws
                // KeyNotFoundException, which the catch below turns into Code -1.
                var data = _json.DeserializeObject(resp) as Dictionary<string, object>;
                if (data == null)
                    return new XhResult { Code = -1, Msg = "响应解析失败" };

                return new XhResult
                {
                    Code = Convert.ToInt32(data["code"]),
                    Msg = Convert.ToString(data["msg"])
                };
            }
            catch (Exception ex)
            {
                Logger.Error("星辉发送验证码异常", ex);
                return new XhResult { Code = -1, Msg = "网络请求失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 手机号验证码登录
        /// 接口：POST /smslogin.ashx
        /// 参数：phone, vcode, device_id
        /// </summary>
        public XhLoginResult SmsLogin(string phone, string code)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_deviceId))
                    return new XhLoginResult { Code = -1, Msg = "device_id生成失败" };

                var url = _apiBaseUrl + "/smslogin.ashx";
                var postData = "phone=" + Uri.EscapeDataString(phone)
                    + "&vcode=" + Uri.EscapeDataString(code)
                    + BuildDeviceSecurityFields();

                var resp = HttpHelper.PostString(url, postData);
                // Only the length of this reply is logged, so the access token it carries is not
                // written to the log.
                Logger.Debug("星辉手机登录响应长度: " + (resp == null ? 0 : resp.Length));

                var data = _json.DeserializeObject(resp) as Dictionary<string, object>;
                if (data == null)
                    return new XhLoginResult { Code = -1, Msg = "响应解析失败" };

                // Code is copied as sent and not checked here. openid and access_token are
                // optional, so a missing key yields an empty string rather than null.
                return new XhLoginResult
                {
                    Code = Convert.ToInt32(data["code"]),
                    Msg = Convert.ToString(data["msg"]),
                    OpenId = data.ContainsKey("openid") ? Convert.ToString(data["openid"]) : "",
                    AccessToken = data.ContainsKey("access_token") ? Convert.ToString(data["access_token"]) : ""
                };
            }
            catch (Exception ex)
            {
                Logger.Error("星辉手机登录异常", ex);
                return new XhLoginResult { Code = -1, Msg = "网络请求失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 验证token有效性
        /// 接口：POST /verifytoken.ashx
        /// 参数：access_token, openid, device_id
        /// </summary>
        public XhVerifyResult VerifyToken(string openid, string accessToken)
        {
            try
            {
                // Unlike the two calls above, there is no device-id guard, so a blank id is sent
                // as an empty device_id field.
                var url = _apiBaseUrl + "/verifytoken.ashx";
                var postData = "access_token=" + Uri.EscapeDataString(accessToken)
                    + "&openid=" + Uri.EscapeDataString(openid)
                    + BuildDeviceSecurityFields();

                var resp = HttpHelper.PostString(url, postData);
                Logger.Debug("星辉验证token响应: " + resp);

                var data = _json.DeserializeObject(resp) as Dictionary<string, object>;
                if (data == null)
                    return new XhVerifyResult { Code = -1, Msg = "响应解析失败" };

                // platform_data is optional and becomes an empty string when absent.
                return new XhVerifyResult
                {
                    Code = Convert.ToInt32(data["code"]),
                    Msg = Convert.ToString(data["msg"]),
                    PlatformData = data.ContainsKey("platform_data") ? Convert.ToString(data["platform_data"]) : ""
                };
            }
            catch (Exception ex)
            {
                Logger.Error("星辉验证token异常", ex);
                return new XhVerifyResult { Code = -1, Msg = "网络请求失败: " + ex.Message };
            }
        }

        /// <summary>
        /// Every request carries all four keys. A null snapshot or a null member yields an empty,
        /// escaped value instead of a missing key. A fresh snapshot is fetched only when the
        /// constructor stored null.
        /// </summary>
        private string BuildDeviceSecurityFields()
        {
            var snapshot = _deviceSnapshot ?? MachineIdentityService.GetSecuritySnapshot();
            var deviceId = string.IsNullOrWhiteSpace(_deviceId) ? string.Empty : _deviceId;
            var source = snapshot != null ? (snapshot.DeviceIdSource ?? string.Empty) : string.Empty;
            var diskHash = snapshot != null ? (snapshot.DiskIdHash ?? string.Empty) : string.Empty;
            var macHash = snapshot != null ? (snapshot.MacHash ?? string.Empty) : string.Empty;

            return "&device_id=" + Uri.EscapeDataString(deviceId)
                + "&device_id_source=" + Uri.EscapeDataString(source)
                + "&disk_id_hash=" + Uri.EscapeDataString(diskHash)
                + "&mac_hash=" + Uri.EscapeDataString(macHash);
        }

        /// <summary>
        /// Precedence: a non-blank XH_DEVICE_ID that is not "AUTO" (case-insensitive, after
        /// trimming) is normalised and used. Otherwise the snapshot's DeviceId is used. With no
        /// snapshot, ResolveDeviceId queries MachineIdentityService.GetCurrent. For example, a
        /// setting of " auto " trims to AUTO and takes the snapshot path.
        /// </summary>
        private static string ResolveEffectiveDeviceId(MachineSecuritySnapshot snapshot)
        {
            var configured = ConfigurationManager.AppSettings["XH_DEVICE_ID"];
            if (!string.IsNullOrWhiteSpace(configured) &&
                !string.Equals(configured.Trim(), "AUTO", StringComparison.OrdinalIgnoreCase))
            {
                return MelleVexPaymentService.ResolveDeviceId(configured);
            }

            if (snapshot != null)
                return MelleVexPaymentService.NormalizeDeviceId(snapshot.DeviceId);

            return MelleVexPaymentService.ResolveDeviceId(configured);
        }
    }

    /// <summary>
    /// Passed to CreateOrder and changed in place by ApplyClientDefaults and the payment default,
    /// so the caller sees the filled-in values afterwards.
    /// </summary>
    public sealed class XhChargeOrderRequest
    {
        public string RoleId { get; set; }
        public string ProductId { get; set; }
        public int Quantity { get; set; }
        public string Payment { get; set; }
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// Filled first from the createorder reply. When a client pay step runs, Code, Msg and the QR
    /// fields are then overwritten from the pay reply.
    /// </summary>
    public sealed class XhChargeOrderResult
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        public string AppTransNo { get; set; }
        public string TransNo { get; set; }
        public string Content { get; set; }
        public string QueryUrl { get; set; }
        public string PaymentType { get; set; }
        public string PfApiVer { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public int Quantity { get; set; }
        public int PayAmt { get; set; }
        public int Gold { get; set; }
        public string XhPayUrl { get; set; }
        public string XhPayMethod { get; set; }
        public string XhPayContentType { get; set; }
        public string XhPayRequestJson { get; set; }
        public Dictionary<string, string> XhPayRequest { get; set; }
        public string AppAttach { get; set; }
        public string AppAttachJson { get; set; }
        public string QrCodeUrl { get; set; }
        public string TimeExpire { get; set; }
        /// <summary>
        /// Success is Code 0 at both stages; ApplyPayResponse maps the pay endpoint's 200 onto 0 so
        /// this test works there too.
        /// </summary>
        public bool IsOk { get { return Code == 0; } }
    }

    public sealed class MelleVexPaymentService
    {
        public const string DefaultApiBaseUrl = "https://gateway.example/MelleVex";
        /// <summary>
        /// Used by ApplyClientDefaults when the request has no ProductId.
        /// </summary>
        public const string DefaultProductId = "401";

        private readonly string _apiBaseUrl;
        /// <summary>
        /// When true, ResolveApiBaseUrl ignores _apiBaseUrl and looks for a running simulator on
        /// each CreateOrder call.
        /// </summary>
        private readonly bool _useLocalSimulator;
        private readonly string _simulatorRoutePrefix;
        /// <summary>
        /// Resolved once at construction and used for any request that arrives without a DeviceId.
        /// </summary>
        private readonly string _configuredDeviceId;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public MelleVexPaymentService()
        {
            // This constructor reads XH_API_BASE_URL from app settings, while MelleVexAuthService
            // reads it from the server profile; the two services can point at different hosts.
            _apiBaseUrl = ReadStringSetting("XH_API_BASE_URL", DefaultApiBaseUrl).TrimEnd('/');
            _useLocalSimulator = ReadBoolSetting("XH_PAY_USE_LOCAL_SIMULATOR", false);
            _simulatorRoutePrefix = NormalizeRoutePrefix(ReadStringSetting("XH_PAY_SIMULATOR_ROUTE_PREFIX", "/sim/xh-pay"));
            // The "AUTO" fallback means an absent setting resolves to the machine's own id.
            _configuredDeviceId = ResolveDeviceId(ReadStringSetting("XH_DEVICE_ID", "AUTO"));

            if (string.IsNullOrEmpty(_apiBaseUrl))
                Logger.Warn("XH_API_BASE_URL 未配置，星辉下单功能不可用");
        }

        public MelleVexPaymentService(string apiBaseUrl)
        {
            // A blank argument falls back to DefaultApiBaseUrl, not to app settings, and this
            // constructor logs no warning.
            _apiBaseUrl = string.IsNullOrWhiteSpace(apiBaseUrl) ? DefaultApiBaseUrl : apiBaseUrl.TrimEnd('/');
            _useLocalSimulator = ReadBoolSetting("XH_PAY_USE_LOCAL_SIMULATOR", false);
            _simulatorRoutePrefix = NormalizeRoutePrefix(ReadStringSetting("XH_PAY_SIMULATOR_ROUTE_PREFIX", "/sim/xh-pay"));
            _configuredDeviceId = ResolveDeviceId(ReadStringSetting("XH_DEVICE_ID", "AUTO"));
        }

        public XhChargeOrderResult CreateOrder(AuthInfo auth, ServerInfo server, XhChargeOrderRequest request)
        {
            // Resolved before the argument checks, so a missing simulator is reported ahead of any
            // login or input problem.
            var apiBaseUrl = ResolveApiBaseUrl();
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
                return Fail(-1, _useLocalSimulator ? "本地支付模拟器未启动" : "未配置星辉服务地址");
            if (auth == null || !auth.IsValid)
                return Fail(-1, "当前未完成星辉登录");
            if (!AuthPlatform.IsMelleVex(auth.Platform))
                return Fail(-1, "当前认证平台不是星辉");
            if (server == null || server.Id <= 0)
                return Fail(-1, "请选择服务器");
            if (request == null)
                return Fail(-1, "下单参数为空");

            // Must run before the field checks below. It fills ProductId with DefaultProductId and
            // Quantity with 1, and resolves or normalises DeviceId, which can still end up blank
            // when no machine id is available.
            ApplyClientDefaults(request);

            if (string.IsNullOrWhiteSpace(request.RoleId))
                return Fail(-1, "角色ID不能为空");
            if (string.IsNullOrWhiteSpace(request.ProductId))
                return Fail(-1, "商品ID不能为空");
            if (request.Quantity <= 0)
                return Fail(-1, "购买数量不能为空");
            if (string.IsNullOrWhiteSpace(request.DeviceId))
                return Fail(-1, "device_id不能为空");
            // The default payment is written back into the caller's request object.
            if (string.IsNullOrWhiteSpace(request.Payment))
                request.Payment = "weixin-weixin";

            try
            {
                var url = apiBaseUrl + "/createorder.ashx";
                var body = BuildCreateOrderBody(auth, server, request);
                var resp = HttpHelper.PostString(url, body);
                Logger.Debug("星辉下单响应: " + resp);
                var result = ParseCreateOrderResponse(resp);

                // Starts the second step only for a successful order that has no QR content yet
                // but does have a pay URL and a non-empty request map. For example, code 0,
                // content "", xh_pay_url set and xh_pay_request {"a":1} leads to ExecuteClientPay.
                // A reply that already has content is returned as is.
                if (result != null
                    && result.IsOk
                    && string.IsNullOrWhiteSpace(result.Content)
                    && !string.IsNullOrWhiteSpace(result.XhPayUrl)
                    && result.XhPayRequest != null
                    && result.XhPayRequest.Count > 0)
                {
                    return ExecuteClientPay(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("星辉下单异常", ex);
                return Fail(-1, "网络请求失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Fields are joined in a fixed order, and each value is escaped by AppendField, with null
        /// sent as empty. access_token carries auth.OpenKey.
        /// </summary>
        private string BuildCreateOrderBody(AuthInfo auth, ServerInfo server, XhChargeOrderRequest request)
        {
            var fields = new List<string>();
            AppendField(fields, "openid", auth.OpenId);
            AppendField(fields, "access_token", auth.OpenKey);
            AppendField(fields, "role_id", request.RoleId);
            AppendField(fields, "server_id", server.Id.ToString(CultureInfo.InvariantCulture));
            AppendField(fields, "product_id", request.ProductId);
            AppendField(fields, "quantity", request.Quantity.ToString(CultureInfo.InvariantCulture));
            AppendField(fields, "device_id", request.DeviceId);
            AppendField(fields, "payment", request.Payment);
            return string.Join("&", fields.ToArray());
        }

        private void ApplyClientDefaults(XhChargeOrderRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.ProductId))
                request.ProductId = DefaultProductId;
            if (request.Quantity <= 0)
                request.Quantity = 1;
            // An explicit id is normalised, so "abc" becomes its 32-character uppercase MD5 hex
            // and "AUTO" becomes the machine id. A blank id takes the value resolved at
            // construction.
            request.DeviceId = string.IsNullOrWhiteSpace(request.DeviceId) ? _configuredDeviceId : ResolveDeviceId(request.DeviceId);
        }

        /// <summary>
        /// Reads each field from the nested "data" object first. Any field still blank or
        /// non-positive then falls back to the same key at the top level, so either layout parses.
        /// For example, {"code":0,"data":{"trans_no":"T1"},"app_trans_no":"A1"} gives TransNo "T1"
        /// and AppTransNo "A1". qr_code_url and time_expire are read only from "data".
        /// </summary>
        private XhChargeOrderResult ParseCreateOrderResponse(string resp)
        {
            var data = _json.DeserializeObject(resp) as Dictionary<string, object>;
            if (data == null)
                return Fail(-1, "响应解析失败");

            // If "data" is missing or is not a JSON object, payload is null and every Read helper
            // returns its empty default.
            var payload = data.ContainsKey("data") ? data["data"] as Dictionary<string, object> : null;
            var result = new XhChargeOrderResult
            {
                Code = ReadInt(data, "code"),
                Msg = ReadString(data, "msg"),
                AppTransNo = ReadString(payload, "app_trans_no"),
                TransNo = ReadString(payload, "trans_no"),
                Content = ReadString(payload, "content"),
                QueryUrl = ReadString(payload, "query_url"),
                PaymentType = ReadString(payload, "payment_type"),
                PfApiVer = ReadString(payload, "pf_api_ver"),
                ProductId = ReadString(payload, "product_id"),
                ProductName = ReadString(payload, "product_name"),
                Quantity = ReadInt(payload, "quantity"),
                PayAmt = ReadInt(payload, "pay_amt"),
                Gold = ReadInt(payload, "gold"),
                XhPayUrl = ReadString(payload, "xh_pay_url"),
                XhPayMethod = ReadString(payload, "xh_pay_method"),
                XhPayContentType = ReadString(payload, "xh_pay_content_type"),
                XhPayRequestJson = ReadString(payload, "xh_pay_request_json"),
                XhPayRequest = ReadStringDictionary(payload, "xh_pay_request"),
                AppAttach = ReadString(payload, "app_attach"),
                AppAttachJson = ReadString(payload, "app_attach_json"),
                QrCodeUrl = ReadString(payload, "qr_code_url"),
                TimeExpire = ReadString(payload, "time_expire")
            };

            if (string.IsNullOrWhiteSpace(result.AppTransNo))
                result.AppTransNo = ReadString(data, "app_trans_no");
            if (string.IsNullOrWhiteSpace(result.TransNo))
                result.TransNo = ReadString(data, "trans_no");
            if (string.IsNullOrWhiteSpace(result.Content))
                result.Content = ReadString(data, "content");
            if (string.IsNullOrWhiteSpace(result.QueryUrl))
                result.QueryUrl = ReadString(data, "query_url");
            if (string.IsNullOrWhiteSpace(result.PaymentType))
                result.PaymentType = ReadString(data, "payment_type");
            if (string.IsNullOrWhiteSpace(result.PfApiVer))
                result.PfApiVer = ReadString(data, "pf_api_ver");
            if (string.IsNullOrWhiteSpace(result.ProductId))
                result.ProductId = ReadString(data, "product_id");
            if (string.IsNullOrWhiteSpace(result.ProductName))
                result.ProductName = ReadString(data, "product_name");
            if (result.Quantity <= 0)
                result.Quantity = ReadInt(data, "quantity");
            if (result.PayAmt <= 0)
                result.PayAmt = ReadInt(data, "pay_amt");
            if (result.Gold <= 0)
                result.Gold = ReadInt(data, "gold");
            if (string.IsNullOrWhiteSpace(result.XhPayUrl))
                result.XhPayUrl = ReadString(data, "xh_pay_url");
            if (string.IsNullOrWhiteSpace(result.XhPayMethod))
                result.XhPayMethod = ReadString(data, "xh_pay_method");
            if (string.IsNullOrWhiteSpace(result.XhPayContentType))
                result.XhPayContentType = ReadString(data, "xh_pay_content_type");
            if (string.IsNullOrWhiteSpace(result.XhPayRequestJson))
                result.XhPayRequestJson = ReadString(data, "xh_pay_request_json");
            if (result.XhPayRequest == null || result.XhPayRequest.Count == 0)
                result.XhPayRequest = ReadStringDictionary(data, "xh_pay_request");
            if (string.IsNullOrWhiteSpace(result.AppAttach))
                result.AppAttach = ReadString(data, "app_attach");
            if (string.IsNullOrWhiteSpace(result.AppAttachJson))
                result.AppAttachJson = ReadString(data, "app_attach_json");
            // A blank server message is replaced by a generic success or failure text chosen by
            // Code.
            if (string.IsNullOrWhiteSpace(result.Msg))
                result.Msg = result.IsOk ? "下单成功" : "下单失败";
            return result;
        }

        /// <summary>
        /// Posts the prepared pay request to the URL returned by the order. The raw JSON string is
        /// preferred over serialising the map, and JSON with UTF-8 is the default content type. On
        /// an exception the order fields already parsed are kept, but Code becomes -1 and Msg
        /// carries the error.
        /// </summary>
        private XhChargeOrderResult ExecuteClientPay(XhChargeOrderResult result)
        {
            if (result == null)
                return Fail(-1, "客户端拉起支付时缺少订单结果");

            try
            {
                var body = string.IsNullOrWhiteSpace(result.XhPayRequestJson)
                    ? _json.Serialize(result.XhPayRequest ?? new Dictionary<string, string>(StringComparer.Ordinal))
                    : result.XhPayRequestJson;
                var contentType = string.IsNullOrWhiteSpace(result.XhPayContentType)
                    ? "application/json; charset=UTF-8"
                    : result.XhPayContentType;
                Logger.Debug("星辉客户端拉码请求: url=" + result.XhPayUrl + ", body=" + body);
                // 20000 is passed through to HttpHelper as this call's limit, and the other
                // requests in this code pass none.
                var resp = HttpHelper.PostString(result.XhPayUrl, body, contentType, 20000);
                Logger.Debug("星辉客户端拉码响应: " + resp);
                ApplyPayResponse(result, resp);
            }
            catch (Exception ex)
            {
                Logger.Error("客户端拉起星辉支付异常", ex);
                result.Code = -1;
                result.Msg = "客户端拉起支付失败: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// The pay service signals success with 200, which is mapped to 0. On failure a code of 0,
        /// including a missing code that ReadInt returns as 0, becomes -1 so it is not read as
        /// success. Any other code, such as 500, is kept as is.
        /// </summary>
        private void ApplyPayResponse(XhChargeOrderResult result, string resp)
        {
            var data = _json.DeserializeObject(resp) as Dictionary<string, object>;
            if (data == null)
            {
                result.Code = -1;
                result.Msg = "星辉支付响应解析失败";
                return;
            }

            var payload = data.ContainsKey("data") ? data["data"] as Dictionary<string, object> : null;
            var code = ReadInt(data, "code");
            var msg = ReadString(data, "msg");
            if (code != 200)
            {
                result.Code = code == 0 ? -1 : code;
                result.Msg = string.IsNullOrWhiteSpace(msg) ? "客户端拉起支付失败" : msg;
                return;
            }

            result.Code = 0;
            result.Msg = string.IsNullOrWhiteSpace(msg) ? "下单成功，请扫码支付" : msg;
            // These overwrite the order reply's values, even with empty strings when the pay reply
            // lacks them.
            result.QueryUrl = ReadString(payload, "query_url");
            result.PaymentType = ReadString(payload, "payment_type");
            result.PfApiVer = ReadString(payload, "pf_api_ver");

            // content may be an object holding code_base64, code_url and time_expire, or a plain
            // string. Both forms pass through NormalizeQrBase64. QrCodeUrl and TimeExpire change
            // only in the object form.
            var content = ReadObject(payload, "content");
            if (content != null)
            {
                result.Content = NormalizeQrBase64(ReadString(content, "code_base64"));
                result.QrCodeUrl = ReadString(content, "code_url");
                result.TimeExpire = ReadString(content, "time_expire");
            }
            else
            {
                result.Content = NormalizeQrBase64(ReadString(payload, "content"));
            }
        }

        private static void AppendField(List<string> fields, string key, string value)
        {
            fields.Add(key + "=" + Uri.EscapeDataString(value ?? string.Empty));
        }

        /// <summary>
        /// Returns 0 for a missing or null key. JSON numbers arrive as int or long. Other values
        /// are parsed from their text, so "12" gives 12 while a decimal such as 12.5 fails
        /// int.TryParse and gives 0.
        /// </summary>
        private static int ReadInt(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
                return 0;

            var value = data[key];
            if (value is int)
                return (int)value;
            if (value is long)
                return (int)(long)value;

            int parsed;
            return int.TryParse(Convert.ToString(value), out parsed) ? parsed : 0;
        }

        /// <summary>
        /// Never returns null: a missing or null value becomes an empty string.
        /// </summary>
        private static string ReadString(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
                return string.Empty;
            return Convert.ToString(data[key]) ?? string.Empty;
        }

        /// <summary>
        /// Returns null when the key is missing or its value is not a JSON object.
        /// </summary>
        private static Dictionary<string, object> ReadObject(Dictionary<string, object> data, string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
                return null;
            return data[key] as Dictionary<string, object>;
        }

        /// <summary>
        /// Returns null for a missing or empty object, so callers test for null or Count. Values
        /// are converted with Convert.ToString, so 5 becomes "5" and null becomes an empty string.
        /// </summary>
        private static Dictionary<string, string> ReadStringDictionary(Dictionary<string, object> data, string key)
        {
            var source = ReadObject(data, key);
            if (source == null || source.Count == 0)
                return null;

            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in source)
                result[item.Key] = item.Value == null ? string.Empty : (Convert.ToString(item.Value) ?? string.Empty);
            return result;
        }

        /// <summary>
        /// Strips a data-URI prefix by finding the first "base64," in any letter case. For example,
        /// " data:image/png;base64,ABCD " becomes "ABCD", and text without the marker is only
        /// trimmed.
        /// </summary>
        private static string NormalizeQrBase64(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var trimmed = value.Trim();
            var marker = "base64,";
            int index = trimmed.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            return index >= 0 ? trimmed.Substring(index + marker.Length).Trim() : trimmed;
        }

        private static XhChargeOrderResult Fail(int code, string msg)
        {
            return new XhChargeOrderResult
            {
                Code = code,
                Msg = msg ?? string.Empty
            };
        }

        /// <summary>
        /// Blank or whitespace settings count as absent; other values are trimmed.
        /// </summary>
        private static string ReadStringSetting(string key, string fallback)
        {
            var value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Accepts "1" and "0", then anything bool.TryParse understands, such as "true" or "False".
        /// Other text, such as "yes", gives the fallback.
        /// </summary>
        private static bool ReadBoolSetting(string key, bool fallback)
        {
            var value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase))
                return false;

            bool parsed;
            return bool.TryParse(value, out parsed) ? parsed : fallback;
        }

        private string ResolveApiBaseUrl()
        {
            if (!_useLocalSimulator)
                return _apiBaseUrl;

            XhPaySimulatorEndpoint endpoint;
            if (!XhPaySimulatorDiscovery.TryReadCurrent(out endpoint) || endpoint == null || string.IsNullOrWhiteSpace(endpoint.BaseUrl))
            {
                Logger.Warn("本地星辉支付模拟器已启用，但尚未发现外部控制台模拟器端点。");
                return string.Empty;
            }

            var routePrefix = NormalizeRoutePrefix(string.IsNullOrWhiteSpace(endpoint.RoutePrefix) ? _simulatorRoutePrefix : endpoint.RoutePrefix);
            return endpoint.BaseUrl.TrimEnd('/') + routePrefix;
        }

        /// <summary>
        /// Ensures one leading slash and no trailing slash, with blank input falling back to the
        /// default. A prefix of "/" becomes empty, leaving the base URL unchanged.
        /// </summary>
        private static string NormalizeRoutePrefix(string routePrefix)
        {
            var value = string.IsNullOrWhiteSpace(routePrefix) ? "/sim/xh-pay" : routePrefix.Trim();
            if (!value.StartsWith("/", StringComparison.Ordinal))
                value = "/" + value;
            return value.TrimEnd('/');
        }

        /// <summary>
        /// A blank value or "AUTO" is replaced by the machine id from
        /// MachineIdentityService.GetCurrent, or by an empty string when none is available. Any
        /// other value is normalised as given.
        /// </summary>
        internal static string ResolveDeviceId(string deviceId)
        {
            var value = string.IsNullOrWhiteSpace(deviceId) ? string.Empty : deviceId.Trim();
            if (string.IsNullOrEmpty(value) || string.Equals(value, "AUTO", StringComparison.OrdinalIgnoreCase))
            {
                var snapshot = MachineIdentityService.GetCurrent();
                if (snapshot != null && !string.IsNullOrWhiteSpace(snapshot.DeviceId))
                    return NormalizeDeviceId(snapshot.DeviceId);
                return string.Empty;
            }

            return NormalizeDeviceId(value);
        }

        /// <summary>
        /// The result is always empty or 32 uppercase characters, so the auth and payment services
        /// compare ids in one form. A 32-character alphanumeric value is only uppercased, so
        /// normalising an id that is already normalised leaves it unchanged.
        /// </summary>
        internal static string NormalizeDeviceId(string deviceId)
        {
            var value = string.IsNullOrWhiteSpace(deviceId) ? string.Empty : deviceId.Trim();
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            if (value.Length == 32 && IsAsciiLettersOrDigits(value))
                return value.ToUpperInvariant();

            // Any other value is hashed with MD5 over its UTF-8 bytes and written as 32 uppercase
            // hex digits.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var rawBytes = System.Text.Encoding.UTF8.GetBytes(value);
                var hash = md5.ComputeHash(rawBytes);
                var sb = new System.Text.StringBuilder(hash.Length * 2);
                foreach (var item in hash)
                    sb.Append(item.ToString("X2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Empty input is false. char.IsDigit also accepts Unicode decimal digits outside ASCII,
        /// while letters must be ASCII a to z or A to Z.
        /// </summary>
        internal static bool IsAsciiLettersOrDigits(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (!char.IsDigit(ch) &&
                    !(ch >= 'a' && ch <= 'z') &&
                    !(ch >= 'A' && ch <= 'Z'))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
