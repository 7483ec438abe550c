// Stand-in for the account database behind the sign-in, account, game and billing servers:
// accounts seeded from <folder>/accounts.json (phones -> OpenIDs with one canonical, roles per
// server, QQ openid/openkey pairs, shop products), plus the SMS codes, access tokens and
// last-server records the services issue, kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace StubServer
{
    internal sealed class StubRole
    {
        public long PlayerId;
        public string Name;
        public int Level;
        public int Vip;
    }

    internal sealed class StubToken
    {
        public string Value;
        public string OpenId;
        public string Phone;
        public string DeviceId;
        public DateTime ExpiresUtc;
    }

    internal static class AccountStore
    {
        public const int TokenLifetimeSeconds = 72 * 3600;
        public static readonly object Sync = new object();
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>phone -> its OpenIDs, in data-file order.</summary>
        public static readonly Dictionary<string, List<string>> PhoneOpenIds = new Dictionary<string, List<string>>();
        /// <summary>phone -> canonical (default) OpenID.</summary>
        public static readonly Dictionary<string, string> Canonical = new Dictionary<string, string>();
        /// <summary>openid -> server id -> role.</summary>
        public static readonly Dictionary<string, SortedDictionary<int, StubRole>> Roles = new Dictionary<string, SortedDictionary<int, StubRole>>();
        /// <summary>QQ openid -> openkey.</summary>
        public static readonly Dictionary<string, string> QqKeys = new Dictionary<string, string>();
        /// <summary>product id -> {name, price (cents), gold}.</summary>
        public static readonly Dictionary<string, Dictionary<string, object>> Products = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>phone -> last SMS code sent.</summary>
        public static readonly Dictionary<string, string> Codes = new Dictionary<string, string>();
        public static readonly Dictionary<string, StubToken> Tokens = new Dictionary<string, StubToken>();
        /// <summary>openid -> last login server id and time (lastserver POST).</summary>
        public static readonly Dictionary<string, KeyValuePair<int, DateTime>> LastLogin = new Dictionary<string, KeyValuePair<int, DateTime>>();

        static AccountStore()
        {
            string path = Path.Combine(Program.Folder, "accounts.json");
            var root = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8));
            foreach (var phone in (Dictionary<string, object>)root["phones"])
            {
                var entry = (Dictionary<string, object>)phone.Value;
                PhoneOpenIds[phone.Key] = new List<string>(Array.ConvertAll((object[])entry["openids"], Convert.ToString));
                Canonical[phone.Key] = Convert.ToString(entry["canonical"]);
            }
            foreach (var account in (Dictionary<string, object>)root["roles"])
            {
                var roles = new SortedDictionary<int, StubRole>();
                foreach (var role in (Dictionary<string, object>)account.Value)
                {
                    var r = (Dictionary<string, object>)role.Value;
                    roles[int.Parse(role.Key)] = new StubRole
                    {
                        PlayerId = Convert.ToInt64(r["playerid"]),
                        Name = Convert.ToString(r["name"]),
                        Level = Convert.ToInt32(r["level"]),
                        Vip = Convert.ToInt32(r["vip"]),
                    };
                }
                Roles[account.Key] = roles;
            }
            foreach (var qq in (Dictionary<string, object>)root["qq"])
            {
                QqKeys[qq.Key] = Convert.ToString(qq.Value);
            }
            foreach (var product in (Dictionary<string, object>)root["products"])
            {
                Products[product.Key] = (Dictionary<string, object>)product.Value;
            }
        }

        /// <summary>
        /// The OpenIDs of a phone; a phone not in the data file gets one new account without roles.
        /// </summary>
        public static List<string> OpenIdsOf(string phone)
        {
            List<string> ids;
            if (!PhoneOpenIds.TryGetValue(phone, out ids))
            {
                string openId = "xh" + Md5(phone).Substring(0, 10);
                ids = new List<string> { openId };
                PhoneOpenIds[phone] = ids;
                Canonical[phone] = openId;
                Program.Log("new account for phone " + phone + ": " + openId);
            }
            return ids;
        }

        public static StubToken IssueToken(string openId, string phone, string deviceId)
        {
            var token = new StubToken
            {
                Value = Guid.NewGuid().ToString("N"),
                OpenId = openId,
                Phone = phone,
                DeviceId = deviceId,
                ExpiresUtc = DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds),
            };
            Tokens[token.Value] = token;
            return token;
        }

        /// <summary>
        /// Checks openid + access_token and the device the token was issued to: 0, or an error
        /// code with its message (-13 for a token used from another device).
        /// </summary>
        public static int CheckToken(StubRequest request, out StubToken token, out string msg)
        {
            msg = string.Empty;
            if (!Tokens.TryGetValue(request.Arg("access_token"), out token) || token.OpenId != request.Arg("openid"))
            {
                token = null;
                msg = "登录态无效，请重新登录";
                return -2;
            }
            if (token.ExpiresUtc < DateTime.UtcNow)
            {
                msg = "登录态已过期";
                return -2;
            }
            if (!string.Equals(token.DeviceId, request.Arg("device_id"), StringComparison.OrdinalIgnoreCase))
            {
                msg = "硬件不匹配";
                return -13;
            }
            return 0;
        }

        /// <summary>
        /// The account's userinfo text as the game reads it ("|$"-separated): openid, pid, login
        /// time (unix seconds), phone or "qq", and a signature over those.
        /// </summary>
        public static string BuildUserInfo(string openId, string pid, string phone)
        {
            string time = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            string masked = phone.Length == 11 ? phone.Substring(0, 3) + "****" + phone.Substring(7) : phone;
            string fields = openId + "|$" + pid + "|$" + time + "|$" + masked;
            return fields + "|$" + Md5(fields);
        }

        public static StubRole RoleOf(string openId, int serverId)
        {
            SortedDictionary<int, StubRole> roles;
            StubRole role;
            return Roles.TryGetValue(openId, out roles) && roles.TryGetValue(serverId, out role) ? role : null;
        }

        public static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        public static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static void ReplyJson(StubRequest request, object value)
        {
            Program.ReplyText(request, Json.Serialize(value), "application/json");
        }
    }
}
