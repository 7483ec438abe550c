using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GameLauncher.Core;
using GameLauncher.Forms;
using GameLauncher.Utils;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace GameLauncher.Tests
{
    /// <summary>
    /// The web form's jobs (W1-W23): the real WebLauncherForm runs on an STA thread with its message
    /// loop; each test plays the page through the WebView2 stand-in (Navigate, Post) and reads the
    /// scripts the form sends back, against the stand-in server.
    /// </summary>
    [Collection("StubServer")]
    public sealed class WebFormJobsTests : IDisposable
    {
        private const string Home = StubServerFixture.BaseUrl + "/web/index.html";
        private const string QqOpenId = "QQ0000000000000000000000000A001";
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private readonly string _settingsFile = Path.Combine(AppPaths.DataDirectory, "user_settings.bin");
        private readonly string _profilesFile = Path.Combine(AppPaths.ConfigDirectory, "servers.user.json");
        private readonly byte[] _settings;
        private readonly byte[] _profiles;
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "gl-web-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _log = new List<string>();
        private readonly List<string> _asked = new List<string>();
        private DialogResult _answer = DialogResult.Yes;
        private WebLauncherForm _form;
        private WebView2 _view;
        private int _mark;

        public WebFormJobsTests()
        {
            _settings = File.Exists(_settingsFile) ? File.ReadAllBytes(_settingsFile) : null;
            _profiles = File.Exists(_profilesFile) ? File.ReadAllBytes(_profilesFile) : null;
            Restore(_settingsFile, null);
            Restore(_profilesFile, null);
            Directory.CreateDirectory(_temp);
            Logger.LogEmitted += OnLog;
        }

        public void Dispose()
        {
            Logger.LogEmitted -= OnLog;
            CloseForm();
            Restore(_settingsFile, _settings);
            Restore(_profilesFile, _profiles);
            ServerProfileManager.Instance.Initialize();
            Directory.Delete(_temp, true);
        }

        // ---- the page side ----

        /// <summary>Opens the form as Program does and plays the page up to the first config.</summary>
        private D Open()
        {
            ServerProfileManager.Instance.Initialize();
            var shown = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                _form = new WebLauncherForm();
                _form.Shown += (s, e) => shown.Set();
                var dialogs = new System.Windows.Forms.Timer { Interval = 200 };
                dialogs.Tick += (s, e) => AnswerDialogs();
                dialogs.Start();
                Application.Run(_form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.Wait(30000), "form not shown");
            _view = _form.Controls.OfType<WebView2>().Single();
            Until(() => Source() == Home, "home page");
            _view.Post("webReady");
            return Obj(Done("config"));
        }

        /// <summary>With the exit flag set the form closes without ending the other forms.</summary>
        private void CloseForm()
        {
            if (_form != null && !_form.IsDisposed)
            {
                SetExitRequested(true);
                OnUi(() => { _form.Close(); return 0; });
                Until(() => _form.IsDisposed, "form closed");
                SetExitRequested(false);
            }
            _mark = 0;
        }

        /// <summary>Answers the form's dialogs: a MessageBox with _answer, the folder picker with OK.</summary>
        private void AnswerDialogs()
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !f.InvokeRequired).ToList())
            {
                _asked.Add(dialog.Text);
                dialog.DialogResult = dialog.GetType().Name.Contains("MessageBox") ? _answer : DialogResult.OK;
            }
        }

        private T OnUi<T>(Func<T> func)
        {
            IAsyncResult call = _form.BeginInvoke(func);
            Assert.True(call.AsyncWaitHandle.WaitOne(30000), "the form's thread does not answer");
            return (T)_form.EndInvoke(call);
        }

        private string Source() => OnUi(() => _view.Source == null ? null : _view.Source.AbsoluteUri);

        /// <summary>The message of the next script window.handleMessage('type', message) not yet read.</summary>
        private string Reply(string type, Func<string, bool> match = null, int timeoutMs = 30000)
        {
            string prefix = "window.handleMessage('" + type + "', ";
            string found = null;
            Until(() =>
            {
                string[] sent = OnUi(() => _view.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray());
                for (int i = _mark; i < sent.Length && found == null; i++)
                {
                    string message = sent[i].StartsWith(prefix, StringComparison.Ordinal)
                        ? Json.Deserialize<string>(sent[i].Substring(prefix.Length, sent[i].Length - prefix.Length - 2)) : null;
                    if (message != null && (match == null || match(message)))
                    {
                        found = message;
                        _mark = i + 1;
                    }
                }
                return found != null;
            }, type, timeoutMs);
            return found;
        }

        /// <summary>The reply of a command run as the form's busy task, once the task has ended.</summary>
        private string Done(string type, Func<string, bool> match = null)
        {
            string reply = Reply(type, match);
            Reply("busy", m => m == "false", 120000);
            return reply;
        }

        private void Busy(string message)
        {
            _view.Post(message);
            Done("busy", m => m == "true");
        }

        /// <summary>The rest of the last log line holding the text, once there is one.</summary>
        private string Logged(string text)
        {
            string line = null;
            Until(() => (line = Lines().LastOrDefault(l => l.Contains(text))) != null, text);
            return line.Substring(line.IndexOf(text) + text.Length);
        }

        private string[] Lines()
        {
            lock (_log) return _log.ToArray();
        }

        private void OnLog(string line)
        {
            lock (_log) _log.Add(line);
        }

        private static void Until(Func<bool> condition, string what, int timeoutMs = 30000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        private static D Obj(string json) => (D)Json.DeserializeObject(json);

        private static string Payload(object value) => Uri.EscapeDataString(Json.Serialize(value));

        private static void Restore(string path, byte[] saved)
        {
            if (saved != null) File.WriteAllBytes(path, saved);
            else if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>W2's apply: the game folder moves under this test's temporary folder.</summary>
        private string UseTempRoot()
        {
            _view.Post("settingsApply:" + Payload(new { gameRoot = _temp, moveCurrentFiles = false, webViewZoomPercent = 100, nextLaunchMiniLauncher = true }));
            return Done("status", m => m.StartsWith("游戏目录已更新: " + _temp)).Substring(9);
        }

        /// <summary>W7: the code the stand-in sent (read from its log), then the login.</summary>
        private D PhoneLogin(string phone)
        {
            _view.Post("phoneSendCode:" + phone);
            Assert.Equal(0, Obj(Done("phoneSendCodeResult"))["code"]);
            string line = File.ReadAllLines(Path.Combine(StubServerFixture.FindRepoRoot(), "stubs", "data", "stubserver.log"))
                .Last(l => l.Contains("SMS code phone=" + phone + " "));
            _view.Post("phoneLogin:" + Payload(new { phone, code = line.Substring(line.Length - 6) }));
            return Obj(Done("phoneLoginResult"));
        }

        /// <summary>W10: the QQ login page, then a navigation carrying the ticket, back home.</summary>
        private D QqLogin(string command)
        {
            string page = StubServerFixture.BaseUrl + "/web/qqlogin.html";
            _view.Post(command);
            Until(() => Source() == page, "QQ login page");
            _view.Navigate(page + "?openid=" + QqOpenId + "&openkey=KEY0000000000000000000000000A001&pf=qqgame");
            Until(() => Source() == Home, "home page");
            _view.Post("webReady");
            return Obj(Reply("qqWebLoginResult"));
        }

        /// <summary>Mono builds AppSettings afresh from the loaded configuration at every read: change that.</summary>
        private static void SetAppSetting(string key, string value)
        {
            Assert.NotNull(System.Configuration.ConfigurationManager.AppSettings);
            object system = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", Hidden).GetValue(null);
            var config = (System.Configuration.Configuration)system.GetType().GetProperty("Configuration", Hidden).GetValue(system);
            config.AppSettings.Settings.Remove(key);
            if (value != null) config.AppSettings.Settings.Add(key, value);
        }

        private static void SetExitRequested(bool value)
        {
            typeof(Program).GetField("_launcherExitRequested", Hidden).SetValue(null, value);
        }

        // ---- the jobs ----

        [Fact]
        public void W1_PageFallsBackAndWebReadyGetsConfig()
        {
            D config = Open();

            Assert.Contains("status=404", Logged("版本化 Web 目录首页不可用"));
            Assert.Equal(2, ((object[])config["servers"]).Length);
            Assert.False(string.IsNullOrEmpty((string)config["remoteVersion"]));
        }

        [Fact]
        public void W2_SettingsOpenBrowseAndApply()
        {
            Open();
            _view.Post("windowSettings");
            Assert.Equal(AppPaths.DefaultGameRoot, Reply("settingsOpen"));
            _view.Post("settingsBrowse");
            Assert.True(Directory.Exists(Reply("settingsBrowseResult")));
            File.WriteAllText(Path.Combine(UseTempRoot(), "save.dat"), "x");
            string moved = Path.Combine(_temp, "b");
            _view.Post("settingsApply:" + Payload(new { gameRoot = moved, moveCurrentFiles = true, webViewZoomPercent = 110, nextLaunchMiniLauncher = false }));

            D config = Obj(Reply("config", c => (int)Obj(c)["webViewZoomPercent"] == 110));
            Assert.True(File.Exists(Path.Combine((string)config["gameRoot"], "save.dat")));
            Assert.Equal("WebView", config["launchUiMode"]);
            Assert.Equal("游戏目录已更新: " + config["gameRoot"], Reply("status", m => m.StartsWith("游戏目录已更新: " + moved)));
        }

        [Fact]
        public void W3_LocalCacheOnAndOff()
        {
            Open();
            _view.Post("localCacheApply:true");
            string folder = (string)Obj(Reply("config", c => (bool)Obj(c)["localCacheEnabled"]))["localCacheDirectory"];
            Assert.Equal("本地额外缓存已开启", Reply("status", m => m.StartsWith("本地额外缓存")));
            Assert.True(Directory.Exists(folder));

            _view.Post("localCacheApply:false");
            Reply("config", c => !(bool)Obj(c)["localCacheEnabled"]);
            Assert.Equal("本地额外缓存已关闭", Reply("status", m => m.StartsWith("本地额外缓存")));
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void W4_ProfilesRequestSaveAndSwitch()
        {
            Open();
            _view.Post("profilesRequest");
            Reply("profilesOpen");
            _view.Post("profilesSave:" + Payload(new { Profiles = new { json = new { Name = "改名的 JSON 配置" } } }));
            Assert.Contains("改名的 JSON 配置", Reply("profilesOpen"));
            Reply("status", m => m == "区域配置已保存");

            _view.Post("switchProfile:json");
            D config = Obj(Reply("config", c => (string)Obj(c)["activeProfileKey"] == "json"));
            Assert.Contains((object[])config["profiles"], p => (string)((D)p)["name"] == "改名的 JSON 配置");
            Assert.Equal("已切换区域: json", Reply("status", m => m.StartsWith("已切换区域")));
        }

        [Fact]
        public void W5_ReloadCheckVersionAndUpdate()
        {
            Open();
            string root = UseTempRoot();
            _view.Post("reload");
            Done("config");
            _view.Post("checkVersion");
            Assert.True((bool)Obj(Done("version"))["needUpdate"]);
            _view.Post("update");

            D version = Obj(Done("version"));
            Assert.False((bool)version["needUpdate"]);
            Assert.Equal(version["remote"], File.ReadAllText(Path.Combine(root, "version.txt")));
        }

        [Fact]
        public void W6_SelectServer()
        {
            Open();
            _view.Post("selectServer:2");

            Reply("version");
            Assert.Equal(2, Obj(Done("config"))["selectedServerId"]);
        }

        [Fact]
        public void W7_PhoneCodeAndLogin()
        {
            Open();
            D result = PhoneLogin("13900139000");

            Assert.Equal(0, result["code"]);
            Assert.Equal("xh20001", result["openId"]);
            Assert.True((bool)result["authValid"]);
            Assert.True((bool)result["accountListOk"]);
        }

        [Fact]
        public void W8_SwitchOpenIdAndRefreshLoginOptions()
        {
            Open();
            string current = (string)PhoneLogin("13800138000")["openId"];
            string target = current == "xh10002" ? "xh10001" : "xh10002";
            try
            {
                _view.Post("mellevexSwitchOpenId:" + target);
                D result = Obj(Done("mellevexSwitchResult"));
                Assert.Equal(0, result["code"]);
                Assert.Equal(target, result["openId"]);

                _view.Post("mellevexRefreshLoginOptions");
                result = Obj(Done("mellevexLoginOptionsChanged"));
                Assert.Equal(0, result["code"]);
                Assert.Equal(target, result["selectedOpenId"]);
            }
            finally
            {
                // The stand-in keeps the canonical account: give it back.
                _view.Post("mellevexSwitchOpenId:" + current);
                Done("mellevexSwitchResult");
            }
        }

        [Fact]
        public void W9_SwitchAuthCardBackToQq()
        {
            Open();
            Assert.Equal(0, QqLogin("openQqWebLogin")["code"]);
            PhoneLogin("13900139000");
            _view.Post("switchAuthCard:qq");

            Assert.True((bool)Obj(Reply("config", c => (string)Obj(c)["authPlatform"] == "3"))["authValid"]);
            D result = Obj(Reply("authCardSwitchResult"));
            Assert.Equal(0, result["code"]);
            Assert.Equal("3", result["platform"]);
        }

        [Fact]
        public void W10_QqWebLoginByNavigation()
        {
            Open();
            D result = QqLogin("openQqWebLoginFresh");

            Assert.Equal(0, result["code"]);
            Assert.Equal(QqOpenId, result["openId"]);
            Assert.Equal("3", result["platform"]);
            Assert.True((bool)result["authValid"]);
        }

        [Fact]
        public void W11_ChargeOrderStaysUnpaid()
        {
            SetAppSetting("XH_API_BASE_URL", StubServerFixture.BaseUrl + "/MelleVex");
            try
            {
                foreach (string simulator in new[] { "false", "true" })
                {
                    SetAppSetting("XH_PAY_USE_LOCAL_SIMULATOR", simulator);
                    Open();
                    PhoneLogin("13900139000");
                    Busy("selectServer:2");
                    _view.Post("chargeCreateOrder:" + Payload(new { roleId = "200201", productId = "402", quantity = 2, payment = "alipay-alipay" }));

                    D order = Obj(Reply("chargeOrderResult"));
                    Assert.Equal(0, order["code"]);
                    Assert.Equal(6000, order["payAmt"]);
                    Assert.False(string.IsNullOrEmpty((string)order["content"]));
                    D query = Obj(HttpHelper.DownloadString((string)order["queryUrl"]));
                    Assert.Equal("unpaid", ((D)query["data"])["status"]);
                    CloseForm();
                }
            }
            finally
            {
                SetAppSetting("XH_API_BASE_URL", null);
                SetAppSetting("XH_PAY_USE_LOCAL_SIMULATOR", null);
            }
        }

        [Fact]
        public void W12_ShopAndQqPurchaseLinks()
        {
            Open();
            PhoneLogin("13900139000");
            Busy("selectServer:2");
            _view.Post("openMelleVexShop");
            Assert.StartsWith("https://", Logged("星辉网页商城失败: "));
            Assert.Contains("openid=xh20001&token=***&access_token=***&server_id=2&", Logged("星辉网页商城失败: "));

            QqLogin("openQqWebLogin");
            _view.Post("openQqGamePurchase:10");
            Logged("QQ 游戏充值地址");
        }

        [Fact]
        public void W13_StartGameHidesUntilItExits()
        {
            Open();
            string root = UseTempRoot();
            PhoneLogin("13900139000");
            Busy("selectServer:2");
            Busy("update");
            _view.Post("start");

            Reply("status", m => m.StartsWith("游戏已启动"));
            Assert.False(OnUi(() => _form.Visible));
            Reply("status", m => m.StartsWith("游戏已退出"), 60000);
            Assert.True(OnUi(() => _form.Visible));
            Assert.Contains("xh20001", File.ReadAllText(Directory.GetFiles(root, "game-run.log", SearchOption.AllDirectories).Single()));
        }

        [Fact]
        public void W14_ClearCacheAndRepair()
        {
            Open();
            string root = UseTempRoot();
            Busy("update");
            _view.Post("clearCache");
            Done("status", m => m.Contains("缓存清理完成"));
            string game = Directory.GetFiles(root, "*.exe").First();
            byte[] installed = File.ReadAllBytes(game);
            File.WriteAllText(game, "damaged");
            Busy("repairGame");

            Assert.Equal(installed, File.ReadAllBytes(game));
        }

        [Fact]
        public void W15_ExternalUrlAndNews()
        {
            D config = Open();
            string url = StubServerFixture.BaseUrl + "/web/index.html?from=page";
            _view.Post("openExternalUrl:" + Uri.EscapeDataString(url));
            Logged("[ExternalUrl] 打开外链: " + url);

            string news = (string)((D)((object[])config["news"])[0])["url"];
            _view.Post("openNews:" + news);
            Logged("打开链接失败: " + news);
        }

        [Fact]
        public void W16_OpenGameFolderAndDesktopShortcut()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            string explorerLog = Path.Combine(_temp, "explorer.log");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(StubServerFixture.FindRepoRoot(), "stubs", "bin") + ":" + path);
            Environment.SetEnvironmentVariable("EXPLORER_LOG", explorerLog);
            try
            {
                string root = (string)Open()["gameRoot"];
                _view.Post("openGameDirectory");
                Logged("已打开游戏目录: " + root);
                Until(() => File.Exists(explorerLog) && File.ReadAllText(explorerLog).Contains(root), "explorer.exe");

                _view.Post("createDesktopShortcut");
                Reply("status", m => m == "桌面快捷方式已创建");
                string shortcut = Logged("已创建桌面快捷方式: ");
                Assert.Contains("URL=file:///", File.ReadAllText(shortcut));
                File.Delete(shortcut);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("EXPLORER_LOG", null);
            }
        }

        [Fact]
        public void W17_DefenderExclusionRegFile()
        {
            string root = (string)Open()["gameRoot"];
            _view.Post("addDefenderExclusion");

            Reply("status", m => m.StartsWith("已生成游戏目录排除注册表文件"));
            string reg = File.ReadAllText(Path.Combine(AppPaths.ConfigDirectory, "双击导入排除目录.reg"), System.Text.Encoding.Unicode);
            Assert.Contains("Exclusions\\Paths]\r\n\"" + root.Replace("\\", "\\\\") + "\"=dword:00000000", reg);
        }

        [Fact]
        public void W18_DeleteHallVersion()
        {
            Open();
            _view.Post("deleteHallVersion");
            string hall = Logged("大厅版目录不存在，无需删除: ");
            Directory.CreateDirectory(hall);
            File.WriteAllText(Path.Combine(hall, "a.txt"), "x");
            _view.Post("deleteHallVersion");

            Assert.StartsWith("大厅版", Reply("status", m => m.Contains("已删除")));
            Assert.False(Directory.Exists(hall));
        }

        [Fact]
        public void W19_InstallToQqHall()
        {
            string hall = Path.Combine(_temp, "hall");
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Tencent\QQGame\SYS"))
            {
                object saved = key.GetValue("MiniGamesDirectory");
                key.SetValue("MiniGamesDirectory", hall);
                try
                {
                    Open();
                    _view.Post("installToQqHall");
                    Assert.StartsWith("文件已复制到 QQ 大厅目录", Reply("status", m => m.Contains("QQ 大厅"), 120000));
                    Assert.Contains("安装到QQ大厅", _asked);
                    Assert.True(File.Exists(Path.Combine(hall, "qldy", "GameLauncher.exe")));
                }
                finally
                {
                    if (saved != null) key.SetValue("MiniGamesDirectory", saved);
                    else key.DeleteValue("MiniGamesDirectory");
                }
            }
        }

        [Fact]
        public void W20_LauncherUpdateCheck()
        {
            SetAppSetting("InstallerUrl", StubServerFixture.BaseUrl + "/web/GameLauncher.appinstaller");
            try
            {
                Open();
                _mark = 0;
                D check = Obj(Reply("launcherUpdateCheck"));
                Assert.True((bool)check["hasUpdate"]);
                Assert.Equal(LauncherVersion.GetCurrent(), check["current"]);
                Assert.Equal("1.0.1.0", check["remote"]);
            }
            finally
            {
                SetAppSetting("InstallerUrl", null);
            }
        }

        [Fact]
        public void W21_CloseAsksWhileBusyThenEndsTheLauncher()
        {
            Open();
            _answer = DialogResult.No;
            _view.Post("checkVersion");
            _view.Post("windowClose");
            Until(() => _asked.Contains("确认"), "close question");
            Reply("busy", m => m == "false");
            Assert.False(_form.IsDisposed);
            try
            {
                _view.Post("windowClose");
                Until(() => _form.IsDisposed, "closed");
                Assert.True(Program.LauncherExitRequested);
            }
            finally
            {
                SetExitRequested(false);
            }
        }

        [Fact]
        public void W22_ZoomShortcuts()
        {
            Open();
            _view.Post("webViewZoomShortcut:increase");

            Assert.Equal(105, Obj(Reply("config"))["webViewZoomPercent"]);
            Reply("status", m => m == "界面缩放已调整为 105%");
        }

        [Fact]
        public void W23_OpenDebugWindow()
        {
            Open();
            _view.Post("openDebugWindow");
            MainForm main = null;
            Until(() => (main = OnUi(() => Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible && !f.InvokeRequired))) != null, "MainForm");
            Assert.False(OnUi(() => _form.Visible));
            Logged("配置加载完成");
            SetExitRequested(true);
            OnUi(() => { main.Close(); return 0; });
            SetExitRequested(false);
        }

        [Fact]
        public void CommandFromAnotherPageIsIgnored()
        {
            Open();
            _view.Navigate("http://localhost:" + StubServerFixture.Port + "/web/index.html");
            Until(() => Source() != Home, "other page");
            _view.Post("windowSettings");

            Logged("忽略非主界面页面发出的 Web 命令: windowSettings");
        }

        [Fact]
        public void BadJsonPayloadIsRefused()
        {
            Open();
            _view.Post("phoneLogin:%7Bnot-json");

            D result = Obj(Reply("phoneLoginResult"));
            Assert.Equal(-1, result["code"]);
            Assert.Equal("参数解析失败", result["msg"]);
        }
    }
}
