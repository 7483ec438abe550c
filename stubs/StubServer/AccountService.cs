// Stand-in for the account service (profile MelleVex.AccountApiBaseUrl): phoneopenidroles.ashx
// lists a phone's OpenIDs with their roles (and, with v=2&target_serverid, the role on that
// server) and hands out a token for the selected one; openidserverroles.ashx lists an account's
// roles on every server (phone token, or auth_type=qq with openid/openkey); setCanonicalOpenid.ashx
// makes one of the phone's OpenIDs its canonical (default) account. Every phone call checks
// openid + access_token + device (-13 for a token from another device).
using System;
using System.Collections.Generic;

namespace StubServer
{
    internal static class AccountService
    {
        public static void Register()
        {
            Program.Routes.Add(Handle);
        }

        private static bool Handle(StubRequest request)
        {
            switch (request.Path.ToLowerInvariant())
            {
                case "/phoneopenidroles.ashx":
                    lock (AccountStore.Sync) AccountStore.ReplyJson(request, PhoneOpenIdRoles(request));
                    return true;
                case "/openidserverroles.ashx":
                    lock (AccountStore.Sync) AccountStore.ReplyJson(request, ServerRoles(request));
                    return true;
                case "/setcanonicalopenid.ashx":
                    lock (AccountStore.Sync) AccountStore.ReplyJson(request, SetCanonical(request));
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The token check plus: the phone sent must be the one the token was issued for.
        /// </summary>
        private static int CheckPhone(StubRequest request, out StubToken token, out string msg)
        {
            int code = AccountStore.CheckToken(request, out token, out msg);
            if (code == 0 && token.Phone != request.Arg("phone"))
            {
                msg = "手机号与登录态不符";
                code = -3;
            }
            return code;
        }

        private static object PhoneOpenIdRoles(StubRequest request)
        {
            StubToken token;
            string msg;
            int code = CheckPhone(request, out token, out msg);
            if (code != 0)
            {
                return new { code, msg };
            }

            List<string> ids = AccountStore.OpenIdsOf(token.Phone);
            string defaultOpenId = AccountStore.Canonical[token.Phone];
            string selected = ids.Contains(request.Arg("target_openid")) ? request.Arg("target_openid") : defaultOpenId;
            StubToken selectedToken = selected == token.OpenId
                ? token
                : AccountStore.IssueToken(selected, token.Phone, token.DeviceId);
            int targetServerId;
            if (request.Arg("v") != "2" || !int.TryParse(request.Arg("target_serverid"), out targetServerId))
            {
                targetServerId = 0;
            }

            var items = new List<object>();
            foreach (string openId in ids)
            {
                KeyValuePair<int, DateTime> last;
                bool hasLast = AccountStore.LastLogin.TryGetValue(openId, out last);
                SortedDictionary<int, StubRole> roles;
                AccountStore.Roles.TryGetValue(openId, out roles);
                // The row's own server: the last login, else the first server with a role.
                int serverId = hasLast ? last.Key : 0;
                if (serverId == 0 && roles != null)
                {
                    foreach (int id in roles.Keys)
                    {
                        serverId = id;
                        break;
                    }
                }
                StubRole role = AccountStore.RoleOf(openId, serverId);
                var row = new Dictionary<string, object>
                {
                    { "openid", openId },
                    { "canonical_openid", openId },
                    { "platform", 50 },
                    { "status", 1 },
                    { "is_default", openId == defaultOpenId },
                    { "is_selected", openId == selected },
                    { "can_login", true },
                    { "serverid", serverId },
                    { "lmserverid", serverId },
                    { "lastlogin_time", hasLast ? last.Value.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty },
                };
                AddRole(row, string.Empty, role, hasLast && last.Key == serverId ? last.Value : (DateTime?)null);
                if (targetServerId > 0)
                {
                    row["target_serverid"] = targetServerId;
                    AddRole(row, "target_", AccountStore.RoleOf(openId, targetServerId), hasLast && last.Key == targetServerId ? last.Value : (DateTime?)null);
                    row["target_error"] = string.Empty;
                }
                items.Add(row);
            }

            return new Dictionary<string, object>
            {
                { "code", 0 },
                { "msg", "ok" },
                { "phone", token.Phone },
                { "selected_openid", selected },
                { "default_openid", defaultOpenId },
                { "selected_auth", new Dictionary<string, object>
                    {
                        { "openid", selected },
                        { "access_token", selectedToken.Value },
                        { "platform", "50" },
                        { "platform_data", AccountStore.BuildUserInfo(selected, "50", token.Phone) },
                        { "expires_in", (int)(selectedToken.ExpiresUtc - DateTime.UtcNow).TotalSeconds },
                    }
                },
                { "combo_items", items },
            };
        }

        private static void AddRole(Dictionary<string, object> row, string prefix, StubRole role, DateTime? lastLogin)
        {
            row[prefix + "has_role"] = role != null;
            row[prefix + "playerid"] = role != null ? role.PlayerId : 0;
            row[prefix + "name"] = role != null ? role.Name : string.Empty;
            row[prefix + "role_level"] = role != null ? role.Level : 0;
            row[prefix + "vip_level"] = role != null ? role.Vip : 0;
            row[prefix + "player_lastlogintime"] = lastLogin.HasValue ? lastLogin.Value.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty;
        }

        private static object ServerRoles(StubRequest request)
        {
            string openId;
            if (request.Arg("auth_type") == "qq")
            {
                string key;
                openId = request.Arg("openid");
                if (!AccountStore.QqKeys.TryGetValue(openId, out key) || key != request.Arg("openkey"))
                {
                    return new { code = -2, msg = "QQ登录态无效" };
                }
            }
            else
            {
                StubToken token;
                string msg;
                int code = CheckPhone(request, out token, out msg);
                if (code != 0)
                {
                    return new { code, msg };
                }
                openId = request.Arg("canonical_openid");
                if (!AccountStore.OpenIdsOf(token.Phone).Contains(openId))
                {
                    return new { code = -4, msg = "该OpenID不属于当前手机号" };
                }
            }

            KeyValuePair<int, DateTime> last;
            bool hasLast = AccountStore.LastLogin.TryGetValue(openId, out last);
            string lastTime = hasLast ? last.Value.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty;
            var roles = new List<object>();
            SortedDictionary<int, StubRole> owned;
            if (AccountStore.Roles.TryGetValue(openId, out owned))
            {
                foreach (KeyValuePair<int, StubRole> pair in owned)
                {
                    bool isLast = hasLast && last.Key == pair.Key;
                    roles.Add(new Dictionary<string, object>
                    {
                        { "serverid", pair.Key },
                        { "is_last_server", isLast },
                        { "has_role", true },
                        { "playerid", pair.Value.PlayerId },
                        { "name", pair.Value.Name },
                        { "role_level", pair.Value.Level },
                        { "vip_level", pair.Value.Vip },
                        { "lastlogintime", isLast ? lastTime : string.Empty },
                    });
                }
            }

            return new Dictionary<string, object>
            {
                { "code", 0 },
                { "msg", "ok" },
                { "canonical_openid", openId },
                { "last_serverid", hasLast ? last.Key : 0 },
                { "last_lmserverid", hasLast ? last.Key : 0 },
                { "lastlogin_time", lastTime },
                { "roles", roles },
            };
        }

        private static object SetCanonical(StubRequest request)
        {
            StubToken token;
            string msg;
            int code = CheckPhone(request, out token, out msg);
            if (code != 0)
            {
                return new { code, msg };
            }

            string openId = request.Arg("canonical_openid");
            if (!AccountStore.OpenIdsOf(token.Phone).Contains(openId))
            {
                return new { code = -4, msg = "该OpenID不属于当前手机号" };
            }

            AccountStore.Canonical[token.Phone] = openId;
            Program.Log("canonical openid phone=" + token.Phone + " -> " + openId);
            return new { code = 0, msg = "切换成功", canonical_openid = openId };
        }
    }
}
