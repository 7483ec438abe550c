// Stand-in for the SMS sign-in service (profile MelleVex.ApiBaseUrl = <base>/MelleVex):
// sendvcode.ashx sends a random 6-digit code (printed to the console and the log for a person to
// type), smslogin.ashx trades the right code for the phone's canonical OpenID and a fresh access
// token bound to the device, verifytoken.ashx checks a token and returns the userinfo text.
using System;
using System.Text.RegularExpressions;

namespace StubServer
{
    internal static class AuthService
    {
        private static readonly Random Rng = new Random();
        private static readonly Regex PhonePattern = new Regex(@"^1[3-9]\d{9}$");

        public static void Register()
        {
            Program.Log("sign-in service: " + AccountStore.PhoneOpenIds.Count + " phones in accounts.json");
            Program.Routes.Add(Handle);
        }

        private static bool Handle(StubRequest request)
        {
            switch (request.Path.ToLowerInvariant())
            {
                case "/mellevex/sendvcode.ashx":
                    lock (AccountStore.Sync) AccountStore.ReplyJson(request, SendCode(request));
                    return true;
                case "/mellevex/smslogin.ashx":
                    lock (AccountStore.Sync) AccountStore.ReplyJson(request, Login(request));
                    return true;
                case "/mellevex/verifytoken.ashx":
                    lock (AccountStore.Sync) AccountStore.ReplyJson(request, Verify(request));
                    return true;
            }
            return false;
        }

        private static object SendCode(StubRequest request)
        {
            string phone = request.Arg("phone");
            if (!PhonePattern.IsMatch(phone))
            {
                return new { code = 1, msg = "手机号格式不正确" };
            }
            if (request.Arg("device_id").Length == 0)
            {
                return new { code = 2, msg = "缺少设备信息" };
            }

            string code = Rng.Next(0, 1000000).ToString("D6");
            AccountStore.Codes[phone] = code;
            Program.Log("SMS code phone=" + phone + " code=" + code);
            return new { code = 0, msg = "验证码已发送" };
        }

        private static object Login(StubRequest request)
        {
            string phone = request.Arg("phone");
            string sent;
            if (!AccountStore.Codes.TryGetValue(phone, out sent) || sent != request.Arg("vcode"))
            {
                return new { code = 3, msg = "验证码错误" };
            }

            AccountStore.Codes.Remove(phone);
            AccountStore.OpenIdsOf(phone);
            StubToken token = AccountStore.IssueToken(AccountStore.Canonical[phone], phone, request.Arg("device_id"));
            Program.Log("login phone=" + phone + " openid=" + token.OpenId);
            return new { code = 0, msg = "登录成功", openid = token.OpenId, access_token = token.Value, expires_in = AccountStore.TokenLifetimeSeconds };
        }

        private static object Verify(StubRequest request)
        {
            StubToken token;
            string msg;
            int code = AccountStore.CheckToken(request, out token, out msg);
            if (code != 0)
            {
                return new { code, msg };
            }
            return new { code = 0, msg = "ok", openid = token.OpenId, platform_data = AccountStore.BuildUserInfo(token.OpenId, "50", token.Phone) };
        }
    }
}
