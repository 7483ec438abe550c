using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GameLauncher.Core;
using GameLauncher.Models;
using GameLauncher.Utils;
using Xunit;

namespace GameLauncher.Tests
{
    /// <summary>
    /// SMS sign-in, accounts and roles, start game with the verified userinfo, and orders, through
    /// LauncherManager and the MelleVex services against the stand-in sign-in, account, game and
    /// billing servers (accounts from stubs/data/accounts.json); plus their error paths.
    /// </summary>
    [Collection("StubServer")]
    public sealed class AccountJobsTests : IDisposable
    {
        private const string Phone = "13800138000";
        private const string OtherPhone = "13900139000";
        private readonly string _base = Path.Combine(Path.GetTempPath(), "gl-account-" + Guid.NewGuid().ToString("N"));
        private readonly string _settingsFile = Path.Combine(AppPaths.DataDirectory, "user_settings.bin");
        private readonly byte[] _settings;

        public AccountJobsTests()
        {
            _settings = File.Exists(_settingsFile) ? File.ReadAllBytes(_settingsFile) : null;
        }

        public void Dispose()
        {
            if (_settings != null)
            {
                File.WriteAllBytes(_settingsFile, _settings);
            }
            else if (File.Exists(_settingsFile))
            {
                File.Delete(_settingsFile);
            }
            if (Directory.Exists(_base))
            {
                Directory.Delete(_base, true);
            }
        }

        /// <summary>The legacy profile loaded as a new user's launcher does, game folder under _base.</summary>
        private LauncherManager Load()
        {
            string error;
            string root;
            if (File.Exists(_settingsFile))
            {
                File.Delete(_settingsFile);
            }
            ServerProfileManager.Instance.Initialize();
            Assert.True(ServerProfileManager.Instance.SwitchProfile("legacy", out error), error);
            var manager = new LauncherManager();
            manager.LoadConfig();
            Assert.True(manager.ChangeGameRoot(_base, false, out root, out error), error);
            return manager;
        }

        /// <summary>Sends a code and reads it where a person would: the stand-in's log.</summary>
        private static string SendCode(LauncherManager manager, string phone)
        {
            XhResult sent = manager.SendMelleVexSmsCode(phone);
            Assert.True(sent.IsOk, sent.Msg);
            string log = File.ReadAllText(Path.Combine(StubServerFixture.FindRepoRoot(), "stubs", "data", "stubserver.log"));
            return Regex.Matches(log, "SMS code phone=" + phone + " code=(\\d{6})").Cast<Match>().Last().Groups[1].Value;
        }

        private static void Login(LauncherManager manager, string phone)
        {
            string error;
            Assert.True(manager.LoginMelleVexBySms(phone, SendCode(manager, phone), out error).IsOk, error);
            Assert.True(manager.HasValidAuth);
        }

        [Fact]
        public void SmsLoginListsRolesSwitchesOpenIdAndFollowsTheServer()
        {
            LauncherManager manager = Load();
            manager.SelectServer(1);
            Assert.NotEqual(0, manager.SendMelleVexSmsCode("12345678901").Code);

            Login(manager, Phone);
            MelleVexAccountState state = manager.MelleVexAccountState;
            Assert.Equal(new[] { "xh10001", "xh10002", "xh10003" }, state.Options.Select(o => o.OpenId));
            Assert.Equal(state.DefaultOpenId, manager.Auth.OpenId);
            var rows = manager.GetMelleVexRoleDisplayItemsForSelectedServer();
            Assert.Equal(manager.Auth.OpenId, rows[0].OpenId);
            Assert.Equal("青云剑客", rows.Single(r => r.OpenId == "xh10001").RoleName);
            Assert.False(rows.Single(r => r.OpenId == "xh10003").HasRole);

            // Using another row makes it the canonical account and the current login.
            string target = rows.First(r => !r.IsSelected).OpenId;
            Assert.True(manager.SubmitAndSwitchMelleVexOpenId(target).IsOk);
            Assert.Equal(target, manager.Auth.OpenId);
            Assert.Equal(target, manager.MelleVexAccountState.DefaultOpenId);
            Assert.True(manager.GetMelleVexRoleDisplayItemsForSelectedServer().Single(r => r.OpenId == target).IsSelected);

            // Another server lists the roles on that server.
            manager.SelectServer(2);
            Assert.True(manager.RefreshMelleVexAccountState(manager.MelleVexPhone, null).IsOk);
            rows = manager.GetMelleVexRoleDisplayItemsForSelectedServer();
            Assert.Equal("踏雪无痕", rows.Single(r => r.OpenId == "xh10001").RoleName);
            Assert.Equal(1, rows.Count(r => r.HasRole));
        }

        [Fact]
        public void StartGameHandsOverTheVerifiedUserInfoAndRecordsTheLastServer()
        {
            LauncherManager manager = Load();
            Login(manager, OtherPhone);
            manager.SelectServer(1);
            manager.CheckAndMaybeUpdate(true, true);
            string error;
            using (System.Diagnostics.Process game = manager.LaunchGame(out error))
            {
                Assert.True(game != null, error);
                Assert.True(game.WaitForExit(30000));
            }

            string record = File.ReadAllText(Path.Combine(manager.GameRoot, "game-run.log"));
            Assert.StartsWith(manager.Auth.OpenId + "|$50|$", manager.Auth.UserInfoRaw);
            Assert.Contains("#" + manager.Auth.UserInfoRaw.Replace("|$", "&") + "###50#1#", record);
            // The next lastserver query names server 1 as the last login.
            Assert.True(manager.RefreshMelleVexAccountState(OtherPhone, null).IsOk);
            Assert.Equal(1, manager.LastLoginServerId);
        }

        [Fact]
        public void OrdersReachBillingAndThePaySimulator()
        {
            LauncherManager manager = Load();
            manager.SelectServer(2);
            Login(manager, OtherPhone);
            MelleVexServerRoleDisplayItem role = manager.GetMelleVexRoleDisplayItemsForSelectedServer().Single(r => r.HasRole);
            var request = new XhChargeOrderRequest { RoleId = role.PlayerId.ToString(), ProductId = "401", Quantity = 2 };

            XhChargeOrderResult order = PaymentService(false).CreateOrder(manager.Auth, manager.SelectedServer, request);
            Assert.True(order.IsOk, order.Msg);
            Assert.Equal(1200, order.PayAmt);
            Assert.Equal(120, order.Gold);
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(order.Content), 1, 3));
            Assert.Contains("\"unpaid\"", HttpHelper.DownloadString(order.QueryUrl));

            // The simulator, found by its discovery file: the client fetches the QR code itself.
            MelleVexPaymentService simulator = PaymentService(true);
            XhChargeOrderResult paid = simulator.CreateOrder(manager.Auth, manager.SelectedServer, request);
            Assert.True(paid.IsOk, paid.Msg);
            Assert.NotEqual(order.AppTransNo, paid.AppTransNo);
            Assert.Equal(paid.QueryUrl, paid.QrCodeUrl);
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(paid.Content), 1, 3));
        }

        /// <summary>
        /// The payment service with XH_API_BASE_URL from the launcher's App.config (its
        /// GameLauncher.exe.config beside the tests) and XH_PAY_USE_LOCAL_SIMULATOR as given (set
        /// on the service: Mono's AppSettings cannot be changed at run time).
        /// </summary>
        private static MelleVexPaymentService PaymentService(bool simulator)
        {
            var service = new MelleVexPaymentService(ConfigurationManager.OpenExeConfiguration(typeof(LauncherManager).Assembly.Location)
                .AppSettings.Settings["XH_API_BASE_URL"].Value);
            typeof(MelleVexPaymentService).GetField("_useLocalSimulator", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(service, simulator);
            return service;
        }

        [Fact]
        public void WrongCodeIsRefused()
        {
            LauncherManager manager = Load();
            string code = SendCode(manager, Phone);
            string error;
            string wrong = code == "000000" ? "111111" : "000000";

            Assert.Equal(3, manager.LoginMelleVexBySms(Phone, wrong, out error).Code);
            Assert.Equal("验证码错误", error);
            Assert.False(manager.HasValidAuth);
        }

        [Fact]
        public void BadTokenIsRefused()
        {
            ServerProfileManager.Instance.Initialize();
            var auth = new AuthInfo { OpenId = "xh10001", OpenKey = "not-a-token", Platform = "50" };

            Assert.Equal(-2, new MelleVexAuthService().VerifyToken(auth.OpenId, auth.OpenKey).Code);
            Assert.Equal(-2, new MelleVexAccountService().QueryPhoneOpenIds(Phone, auth, null).Code);
        }

        [Fact]
        public void SwitchingToAnotherPhonesOpenIdIsRefused()
        {
            LauncherManager manager = Load();
            Login(manager, OtherPhone);
            string openId = manager.Auth.OpenId;

            MelleVexAccountQueryResult result = manager.SubmitAndSwitchMelleVexOpenId("xh10002");

            Assert.Equal(-4, result.Code);
            Assert.Equal("该OpenID不属于当前手机号", result.Msg);
            Assert.Equal(openId, manager.Auth.OpenId);
        }

        [Fact]
        public void TokenFromAnotherDeviceDropsTheLogin()
        {
            LauncherManager manager = Load();
            string code = SendCode(manager, OtherPhone);
            // The same phone signed in on another machine.
            var login = (System.Collections.Generic.Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(
                HttpHelper.PostString(StubServerFixture.BaseUrl + "/MelleVex/smslogin.ashx", "phone=" + OtherPhone + "&vcode=" + code + "&device_id=OTHER-DEVICE"));
            manager.SetAuth(new AuthInfo { OpenId = (string)login["openid"], OpenKey = (string)login["access_token"], Platform = "50" });
            Assert.True(manager.HasValidAuth);

            MelleVexAccountQueryResult result = manager.RefreshMelleVexAccountState(OtherPhone, null);

            Assert.Equal(MelleVexAccountService.HardwareMismatchCode, result.Code);
            Assert.Equal(MelleVexAccountService.LoginExpiredMessage, result.Msg);
            Assert.False(manager.HasValidAuth);
        }
    }
}
