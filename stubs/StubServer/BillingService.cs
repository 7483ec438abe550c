// Stand-in for billing (XH_API_BASE_URL = <base>/MelleVex): createorder.ashx checks the order
// fields against the account and product data and creates an unpaid order whose content is a PNG
// picture of it; queryorder.ashx (the query_url) shows the order, which stays unpaid since nothing
// here takes a payment. Also the local pay simulator (XH_PAY_USE_LOCAL_SIMULATOR): its endpoint is
// written to the discovery file at start (deleted at stop); <prefix>/createorder.ashx answers with
// xh_pay_url + xh_pay_request and that URL answers the client's pay call with the QR picture.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using GameLauncher.Shared;

namespace StubServer
{
    internal static class BillingService
    {
        private const string SimulatorPrefix = "/sim/xh-pay";
        private static readonly string[] Payments = { "weixin-weixin", "alipay-alipay" };
        private static readonly Dictionary<string, Dictionary<string, object>> Orders = new Dictionary<string, Dictionary<string, object>>();
        private static int _orderCount;

        public static void Start()
        {
            Program.Routes.Add(Handle);
            var endpoint = new XhPaySimulatorEndpoint
            {
                BaseUrl = Program.BaseUrl,
                Port = Program.Port,
                RoutePrefix = SimulatorPrefix,
                Pid = Process.GetCurrentProcess().Id,
                StartedAtUtc = DateTime.UtcNow.ToString("o"),
                CreateOrderUrl = Program.BaseUrl + SimulatorPrefix + "/createorder.ashx",
            };
            var discovery = new XhPaySimulatorDiscovery();
            discovery.Write(endpoint);
            Program.Log("pay simulator discovery file: " + discovery.FilePath);
        }

        /// <summary>
        /// Deletes the discovery file, unless another running stand-in has since written its own.
        /// </summary>
        public static void Stop()
        {
            var discovery = new XhPaySimulatorDiscovery();
            XhPaySimulatorEndpoint endpoint;
            if (!discovery.TryRead(out endpoint) || endpoint.Pid == Process.GetCurrentProcess().Id)
            {
                discovery.Delete();
            }
        }

        private static bool Handle(StubRequest request)
        {
            switch (request.Path.ToLowerInvariant())
            {
                case "/mellevex/createorder.ashx":
                    lock (AccountStore.Sync) AccountStore.ReplyJson(request, CreateOrder(request, false));
                    return true;
                case SimulatorPrefix + "/createorder.ashx":
                    lock (AccountStore.Sync) AccountStore.ReplyJson(request, CreateOrder(request, true));
                    return true;
                case SimulatorPrefix + "/clientpay.ashx":
                    lock (AccountStore.Sync) AccountStore.ReplyJson(request, ClientPay(request));
                    return true;
                case "/mellevex/queryorder.ashx":
                    lock (AccountStore.Sync) AccountStore.ReplyJson(request, QueryOrder(request.Arg("app_trans_no")));
                    return true;
            }
            return false;
        }

        private static object CreateOrder(StubRequest request, bool simulator)
        {
            StubToken token;
            string msg;
            int code = AccountStore.CheckToken(request, out token, out msg);
            if (code != 0)
            {
                return new { code, msg };
            }

            int serverId, quantity;
            Dictionary<string, object> product;
            if (!int.TryParse(request.Arg("server_id"), out serverId) || serverId <= 0)
            {
                return new { code = -5, msg = "server_id无效" };
            }
            StubRole role = AccountStore.RoleOf(token.OpenId, serverId);
            if (role == null || role.PlayerId.ToString(CultureInfo.InvariantCulture) != request.Arg("role_id"))
            {
                return new { code = -6, msg = "该区服没有此角色" };
            }
            if (!AccountStore.Products.TryGetValue(request.Arg("product_id"), out product))
            {
                return new { code = -7, msg = "商品不存在" };
            }
            if (!int.TryParse(request.Arg("quantity"), out quantity) || quantity <= 0 || quantity > 99)
            {
                return new { code = -8, msg = "购买数量无效" };
            }
            if (Array.IndexOf(Payments, request.Arg("payment")) < 0)
            {
                return new { code = -9, msg = "支付方式无效" };
            }

            string appTransNo = "XH" + DateTime.Now.ToString("yyyyMMddHHmmss") + (++_orderCount).ToString("D4");
            var order = new Dictionary<string, object>
            {
                { "app_trans_no", appTransNo },
                { "trans_no", "T" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant() },
                { "product_id", request.Arg("product_id") },
                { "product_name", product["name"] },
                { "quantity", quantity },
                { "pay_amt", Convert.ToInt32(product["price"]) * quantity },
                { "gold", Convert.ToInt32(product["gold"]) * quantity },
                { "payment_type", request.Arg("payment") },
                { "time_expire", DateTime.Now.AddMinutes(15).ToString("yyyy-MM-dd HH:mm:ss") },
                { "query_url", Program.BaseUrl + "/MelleVex/queryorder.ashx?app_trans_no=" + appTransNo },
            };
            Orders[appTransNo] = order;
            Program.Log("order " + appTransNo + " openid=" + token.OpenId + " server=" + serverId + " role=" + role.PlayerId
                + " product=" + order["product_id"] + " x" + quantity + " amount=" + order["pay_amt"] + (simulator ? " (simulator)" : string.Empty));

            var data = new Dictionary<string, object>(order);
            if (simulator)
            {
                // The client itself asks the pay URL for the QR code.
                data["xh_pay_url"] = Program.BaseUrl + SimulatorPrefix + "/clientpay.ashx";
                data["xh_pay_method"] = "POST";
                data["xh_pay_content_type"] = "application/json; charset=UTF-8";
                data["xh_pay_request"] = new Dictionary<string, object>
                {
                    { "app_trans_no", appTransNo },
                    { "trans_no", order["trans_no"] },
                    { "pay_amt", order["pay_amt"] },
                    { "payment", order["payment_type"] },
                };
            }
            else
            {
                data["content"] = DrawOrder(order);
            }
            return new { code = 0, msg = "下单成功", data };
        }

        private static object ClientPay(StubRequest request)
        {
            var body = AccountStore.Json.DeserializeObject(request.Body ?? string.Empty) as Dictionary<string, object>;
            Dictionary<string, object> order;
            if (body == null || !body.ContainsKey("app_trans_no") || !Orders.TryGetValue(Convert.ToString(body["app_trans_no"]), out order)
                || !body.ContainsKey("trans_no") || !Equals(Convert.ToString(body["trans_no"]), order["trans_no"]))
            {
                return new { code = 404, msg = "订单不存在" };
            }

            return new
            {
                code = 200,
                msg = "下单成功，请扫码支付",
                data = new
                {
                    query_url = order["query_url"],
                    payment_type = order["payment_type"],
                    pf_api_ver = "1.0",
                    content = new
                    {
                        code_base64 = "data:image/png;base64," + DrawOrder(order),
                        code_url = order["query_url"],
                        time_expire = order["time_expire"],
                    },
                },
            };
        }

        private static object QueryOrder(string appTransNo)
        {
            Dictionary<string, object> order;
            if (!Orders.TryGetValue(appTransNo, out order))
            {
                return new { code = 404, msg = "订单不存在" };
            }
            var data = new Dictionary<string, object>(order);
            data["status"] = "unpaid";
            return new { code = 0, msg = "订单未支付", data };
        }

        /// <summary>
        /// A PNG picture of the order (base64), standing in for the payment QR code.
        /// </summary>
        private static string DrawOrder(Dictionary<string, object> order)
        {
            string[] lines =
            {
                "订单 " + order["app_trans_no"],
                order["product_name"] + " x" + order["quantity"],
                "金额 " + (Convert.ToInt32(order["pay_amt"]) / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " 元",
                "支付方式 " + order["payment_type"],
                "状态 未支付",
                "有效期至 " + order["time_expire"],
            };
            using (var bitmap = new Bitmap(280, 180))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 10f))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawRectangle(Pens.Black, 2, 2, 275, 175);
                for (int i = 0; i < lines.Length; i++)
                {
                    graphics.DrawString(lines[i], font, Brushes.Black, 12, 12 + i * 26);
                }
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
