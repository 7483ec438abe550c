/*
 * Reports the server a player last entered to an HTTP endpoint, which the current profile can
 * override. TryReport checks its input, builds the URL through BuildRequestUrl and ResolveUrl, and
 * sends an empty POST with a short timeout. It logs failures and returns false instead of
 * throwing.
 */
namespace GameLauncher.Core
{
    using System;
    using System.Globalization;
    using GameLauncher.Models;
    using GameLauncher.Utils;

    internal static class LastServerService
    {
        private const int ReportTimeoutMs = 2500;
        private const string DefaultUrl = "http://api.game.example/lastserver.ashx";

        /// <summary>
        /// The current profile's LastServerUrl, trimmed, replaces the built-in default. An
        /// exception while reading the profile is logged and the default is kept.
        /// </summary>
        public static string ResolveUrl()
        {
            string url = DefaultUrl;
            try
            {
                ServerProfile profile = ServerProfileManager.Instance.CurrentProfile;
                if (profile != null
                    && profile.UserInfo != null
                    && !string.IsNullOrWhiteSpace(profile.UserInfo.LastServerUrl))
                {
                    url = profile.UserInfo.LastServerUrl.Trim();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("读取 lastserver 地址失败，将使用默认地址", ex);
            }

            return url;
        }

        public static string BuildRequestUrl(string openId, int serverId)
        {
            string baseUrl = ResolveUrl();
            // Uses '&' when the base already has a query. A base without one gives
            // base?openid=abc&serverid=12, with the id formatted culture-invariantly.
            string separator = baseUrl.IndexOf('?') >= 0 ? "&" : "?";
            return baseUrl
                + separator
                + "openid=" + Uri.EscapeDataString(openId ?? string.Empty)
                + "&serverid=" + serverId.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryReport(AuthInfo auth, int serverId)
        {
            string openId = auth == null ? string.Empty : (auth.OpenId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(openId))
            {
                Logger.Warn("跳过 lastserver 提交：缺少 openid，serverId=" + serverId);
                return false;
            }

            // Zero or negative ids are not reported.
            if (serverId <= 0)
            {
                Logger.Warn("跳过 lastserver 提交：服务器 ID 无效，serverId=" + serverId);
                return false;
            }

            string url = BuildRequestUrl(openId, serverId);
            try
            {
                // true only means the POST finished without an exception; the response body is
                // just logged. The 2500 ms timeout bounds how long the caller waits.
                string response = HttpHelper.PostString(url, string.Empty, "application/octet-stream", ReportTimeoutMs);
                Logger.Info("lastserver 提交完成：openid=" + openId + ", serverId=" + serverId + ", response=" + (response ?? string.Empty).Trim());
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("lastserver 提交失败，不影响游戏启动。openid=" + openId + ", serverId=" + serverId + ", url=" + url, ex);
                return false;
            }
        }
    }
}
