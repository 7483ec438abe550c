using System;
using System.Collections.Generic;
using System.IO;
using GameLauncher.Models;

namespace GameLauncher.Core
{
    public static class LauncherExternalLinks
    {
        public const string OfficialWebsiteUrl = "https://www.launcher-site.example/";
        public const string BanInfoUrl = "https://www.launcher-site.example/fsb/index.htm";
        public const string DownloadPageUrl = "https://dl.launcher-site.example/index.htm";
        public const string CustomerPhone = "0000-00000000";
        private const string RemoteWebAssetBaseUrl = "https://resources.launcher-cdn.example/launcher/webqldy/assets/tencent/";


        public static string GetQqCustomerServiceUrl()
        {
            return ResolveWebAssetUrl("qq_service.png");
        }

        public static string GetWechatCustomerServiceUrl()
        {
            return ResolveWebAssetUrl("wx_service.png");
        }

        /// <summary>
        /// Builds the shop URL query in a fixed order. Null auth or server leaves those keys
        /// present with empty values, so the shop always receives the full key set.
        /// </summary>
        public static string BuildMelleVexShopUrl(AuthInfo auth, ServerInfo server, string targetOpenId)
        {
            List<string> parts = new List<string>();
            AppendUrlParam(parts, "openid", auth != null ? auth.OpenId : string.Empty);
            // The same OpenKey is sent under both "token" and "access_token".
            AppendUrlParam(parts, "token", auth != null ? auth.OpenKey : string.Empty);
            AppendUrlParam(parts, "access_token", auth != null ? auth.OpenKey : string.Empty);
            AppendUrlParam(parts, "server_id", server != null ? server.Id.ToString() : string.Empty);
            AppendUrlParam(parts, "server_name", server != null ? server.ToString() : string.Empty);
            AppendUrlParam(parts, "target_openid", targetOpenId);
            // Every shop URL built here computes a device id with the "AUTO" argument.
            AppendUrlParam(parts, "device_id", MelleVexPaymentService.ResolveDeviceId("AUTO"));
            AppendUrlParam(parts, "shopid", "401");

            string query = string.Join("&", parts.ToArray());
            // TrimEnd has no effect on this literal. It only matters if the base is changed to one
            // ending in a slash, because it stops "//shop.aspx" appearing.
            return "https://shop.launcher-cdn.example/MelleVex".TrimEnd('/') + "/shop.aspx?" + query;
        }

        /// <summary>
        /// Returns an empty string for a null auth, a null server, a non-positive amount, or any
        /// amount other than 1, 10, 100 or 1000. Callers must treat an empty result as "no purchase
        /// URL".
        /// </summary>
        public static string BuildQqGamePurchaseUrl(AuthInfo auth, ServerInfo server, int amount)
        {
            if (auth == null || server == null || amount <= 0)
            {
                return string.Empty;
            }

            // Defaults to "qqgame" unless the auth extras carry a non-blank "pf" value, which is
            // used trimmed.
            string channel = "qqgame";
            string pfValue;
            if (auth.Extra != null
                && auth.Extra.TryGetValue("pf", out pfValue)
                && !string.IsNullOrWhiteSpace(pfValue))
            {
                channel = pfValue.Trim();
            }

            int envType;
            string uiFileName;
            // Each allowed amount maps to its own envType (1 to 4) and image. For example, amount
            // 100 gives envType 3 and "buyjb1000_5.png".
            switch (amount)
            {
                case 1:
                    envType = 1;
                    uiFileName = "buyjb10_5.png";
                    break;
                case 10:
                    envType = 2;
                    uiFileName = "buyjb100_5.png";
                    break;
                case 100:
                    envType = 3;
                    uiFileName = "buyjb1000_5.png";
                    break;
                case 1000:
                    envType = 4;
                    uiFileName = "buyjb10000_5.png";
                    break;
                default:
                    return string.Empty;
            }

            string description = "金币" + amount.ToString() + "*枪林弹雨";
            // Base64 over UTF-8 keeps the non-ASCII description out of the "|"-delimited param, so
            // it cannot collide with the separator.
            string descriptionB64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(description));
            string imageUrl = "https://resources.launcher-cdn.example/qldywebrou1/qqbuypicture/" + uiFileName;
            string serverId = server.Id.ToString();
            // The position of each field matters because the receiving page splits on "|". The
            // server id appears twice, and a null OpenId or OpenKey becomes an empty field rather
            // than shifting later fields.
            string param = string.Join("|", new string[]
            {
                serverId,
                "buyGoods",
                auth.OpenId ?? string.Empty,
                auth.OpenKey ?? string.Empty,
                channel,
                descriptionB64,
                imageUrl,
                "401",
                envType.ToString(),
                "buy",
                serverId,
                string.Empty,
                "0"
            });

            // The whole joined param is escaped once, so the "|" separators travel as %7C.
            return "https://qqgameplatcdn.qq.com/social_hall/app_frame/index_v2.html?appid=QQ_GAME_APP_ID&param=" + Uri.EscapeDataString(param);
        }

        /// <summary>
        /// Prefers a copy in the app's web\assets\tencent folder and returns a local file path in
        /// that case. Otherwise it returns the remote CDN URL, so callers may receive either form.
        /// </summary>
        private static string ResolveWebAssetUrl(string fileName)
        {
            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "assets", "tencent", fileName);
            if (File.Exists(localPath))
            {
                return localPath;
            }

            return RemoteWebAssetBaseUrl + Uri.EscapeDataString(fileName);
        }

        /// <summary>
        /// Both key and value are percent-escaped, and a null value becomes "key=".
        /// </summary>
        private static void AppendUrlParam(List<string> parts, string key, string value)
        {
            parts.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value ?? string.Empty));
        }
    }
}
