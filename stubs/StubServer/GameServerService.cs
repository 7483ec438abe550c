// Stand-in for the game's own web server: lastserver.ashx (GET: the account's servers as
// "1@|[[serverId,0,state],...]", state 2 = has a role, 3 = last login; POST with query
// openid&serverid and an empty body records the last login) and userinfo.ashx ("3@|<userinfo>"
// for a known QQ openid/openkey pair or an issued access token, another status otherwise).
using System;
using System.Collections.Generic;

namespace StubServer
{
    internal static class GameServerService
    {
        public static void Register()
        {
            Program.Routes.Add(Handle);
        }

        private static bool Handle(StubRequest request)
        {
            switch (request.Path.ToLowerInvariant())
            {
                case "/lastserver.ashx":
                    lock (AccountStore.Sync) Program.ReplyText(request, LastServer(request));
                    return true;
                case "/userinfo.ashx":
                    lock (AccountStore.Sync) Program.ReplyText(request, UserInfo(request));
                    return true;
            }
            return false;
        }

        private static string LastServer(StubRequest request)
        {
            string openId = request.Arg("openid");
            int serverId;
            if (openId.Length == 0 || !int.TryParse(request.Arg("serverid"), out serverId))
            {
                return "0@|缺少openid或serverid";
            }

            if (request.Method == "POST")
            {
                if (serverId <= 0)
                {
                    return "0@|serverid无效";
                }
                AccountStore.LastLogin[openId] = new KeyValuePair<int, DateTime>(serverId, DateTime.Now);
                Program.Log("last server openid=" + openId + " serverid=" + serverId);
                return "1@|ok";
            }

            KeyValuePair<int, DateTime> last;
            int lastServerId = AccountStore.LastLogin.TryGetValue(openId, out last) ? last.Key : 0;
            var rows = new List<int[]>();
            SortedDictionary<int, StubRole> roles;
            if (AccountStore.Roles.TryGetValue(openId, out roles))
            {
                foreach (int id in roles.Keys)
                {
                    rows.Add(new[] { id, 0, id == lastServerId ? 3 : 2 });
                }
            }
            if (lastServerId > 0 && (roles == null || !roles.ContainsKey(lastServerId)))
            {
                rows.Add(new[] { lastServerId, 0, 3 });
            }
            return "1@|" + AccountStore.Json.Serialize(rows);
        }

        private static string UserInfo(StubRequest request)
        {
            string openId = request.Arg("openid");
            string openKey = request.Arg("openkey");
            string qqKey;
            StubToken token;
            if (AccountStore.QqKeys.TryGetValue(openId, out qqKey) && qqKey == openKey)
            {
                return "3@|" + AccountStore.BuildUserInfo(openId, request.Arg("pid"), "qq");
            }
            if (AccountStore.Tokens.TryGetValue(openKey, out token) && token.OpenId == openId)
            {
                return "3@|" + AccountStore.BuildUserInfo(openId, request.Arg("pid"), token.Phone);
            }
            return "2@|登录态无效";
        }
    }
}
