/*
 * Hosts the launcher UI in a borderless form filled by one WebView2 control and bridges that page
 * to LauncherManager and the account, auth and payment services. The page posts strings shaped
 * command:param, which OnWebMessageReceived checks by origin and HandleWebCommand dispatches.
 * Replies run window.handleMessage(type, json) through SendMessageToWeb, which queues them until
 * the page posts webReady. Startup waits for form Load, WebView2 setup and webReady before
 * TryStartInitialLoad runs once. Slow work runs on the thread pool under the _isBusy guard and
 * returns to the UI thread via SafeInvoke. The same WebView also visits a QQ login page and
 * returns with its ticket.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Configuration;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Threading;
using Microsoft.Win32;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using GameLauncher.Core;
using GameLauncher.Models;
using GameLauncher.Utils;

namespace GameLauncher.Forms
{
    /// <summary>
    /// 基于 WebView2 的无边框登录器窗体
    /// </summary>
    public sealed class WebLauncherForm : Form
    {
        #region Win32 API 声明

        /// <summary>
        /// Window messages used here: WmSysCommand is sent to start a system window move in
        /// BeginWindowDrag, and WmDpiChanged is watched in WndProc to refit the window after a
        /// monitor DPI change.
        /// </summary>
        private const int WmSysCommand = 0x0112;
        private const int WmDpiChanged = 0x02E0;

        /// <summary>
        /// ReleaseCapture drops the mouse capture held by the WebView so that the following system
        /// move command can take over the mouse. SendMessage delivers that command synchronously.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Per-window DPI query. It only exists on newer Windows, so GetCurrentDpiPercent catches
        /// EntryPointNotFoundException and DllNotFoundException and falls back to Graphics.DpiX.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        /// <summary>
        /// System command passed to SendMessage in BeginWindowDrag to begin dragging the borderless
        /// window as if its caption had been grabbed.
        /// </summary>
        private static readonly IntPtr ScMoveWithCaption = new IntPtr(0xF012);
        private const string LocalWebResourceBase = "web";
        /// <summary>
        /// Default remote base for the web UI. TryResolveHomeUrl replaces it only with a profile
        /// WebResourceBase that parses as an absolute http or https URI.
        /// </summary>
        private const string ReleaseDefaultWebResourceBase = "https://resources.launcher.example/launcher/web";
        /// <summary>
        /// File name used both to build _homeAppScriptUri next to the home page and to locate the
        /// versioned copy inside a version subfolder.
        /// </summary>
        private const string AppScriptFileName = "app.js";
        /// <summary>
        /// Applied to both the connect timeout and the read/write timeout of the versioned app.js
        /// download. A slow server can hold that script request for up to these limits before the
        /// root app.js is used.
        /// </summary>
        private const int VersionedAppScriptTimeoutMs = 5000;
        /// <summary>
        /// Zoom values are whole percents: 100 is the reset value and each shortcut step moves by
        /// 5. For example, Ctrl+minus takes 100 to 95 before
        /// ConfigManager.NormalizeWebViewZoomPercent bounds the value.
        /// </summary>
        private const int DefaultWebViewZoomPercent = 100;
        private const int WebViewZoomStepPercent = 5;
        /// <summary>
        /// Design client size. FitWindowToCurrentScreen shrinks it to the monitor's working area
        /// when the screen is smaller. DefaultDpi is the 100% reference used by
        /// GetCurrentDpiPercent.
        /// </summary>
        private const int DesignWidth = 1440;
        private const int DesignHeight = 900;
        private const int DefaultDpi = 96;

        #endregion

        #region 核心组件

        /// <summary>
        /// Core services created in the constructor. The MelleVex services are called from worker
        /// threads inside RunBusyAction as well as from UI-thread handlers such as
        /// HandleSwitchAuthCard and CompleteQqWebLogin.
        /// </summary>
        private LauncherManager _launcherManager;
        private MelleVexAuthService _xhService;
        private MelleVexAccountService _xhAccountService;
        private MelleVexPaymentService _xhPaymentService;
        private WebView2 _webView;
        /// <summary>
        /// Game process started by StartGame. EnableRaisingEvents is set on it so
        /// OnGameProcessExited can restore the window; that handler then disposes the process and
        /// clears this field.
        /// </summary>
        private Process _gameProcess;
        /// <summary>
        /// Startup gates. _isInitialized is set when WebView2 setup finishes, _isLoaded by the form
        /// Load event, and _webReady when the page posts webReady; _webReady is cleared on every
        /// navigation. _initialLoadStarted makes TryStartInitialLoad start its sequence at most
        /// once.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// True while a RunBusyAction worker runs. It is reset through SafeInvoke on the UI thread,
        /// and while it is set, further busy actions are dropped instead of running in parallel.
        /// </summary>
        private bool _isBusy;
        private bool _isLoaded;
        private bool _initialLoadStarted;
        private bool _webReady;
        /// <summary>
        /// QQ login state. _qqWebLoginMode is true while the main WebView shows the QQ login page,
        /// which changes how navigations and web messages are handled. _returningFromQqWebLogin is
        /// set while navigating back home and cleared once the held result is delivered.
        /// _pendingQqWebLoginResultJson holds at most one serialized result until the home page is
        /// ready.
        /// </summary>
        private bool _qqWebLoginMode;
        private bool _returningFromQqWebLogin;
        private string _pendingQqWebLoginResultJson;
        /// <summary>
        /// Absolute URI of app.js beside the current home page. It decides which page origin may
        /// send commands (IsHomePageSource) and which script request gets the versioned substitute
        /// (IsHomeAppScriptRequest).
        /// </summary>
        private Uri _homeAppScriptUri;
        /// <summary>
        /// Home navigation state set by TryResolveHomeUrl: the versioned home URL, the root URL to
        /// fall back to, the last URL seen in NavigationStarting, whether the single fallback was
        /// already used, and whether the loaded home lives in a versioned web directory. In that
        /// last case app.js is not rewritten.
        /// </summary>
        private string _versionedHomeUrl;
        private string _fallbackHomeUrl;
        private string _currentNavigationUrl;
        private bool _homeVersionFallbackAttempted;
        private bool _homeUsesVersionedWebDirectory;
        /// <summary>
        /// Guards ConfigureVersionedAppScriptRequests so the resource handler and filter are
        /// attached once per form.
        /// </summary>
        private bool _versionedAppScriptRequestsConfigured;
        /// <summary>
        /// Player entry built for QQ auth. It is rebuilt when the auth OpenId changes and filled
        /// with roles by RefreshCurrentQqWebPlayerRoles. _qqRuntimeAuth keeps a separate copy of
        /// the last QQ auth so switchAuthCard can restore it after a switch to phone auth.
        /// </summary>
        private MelleVexLoginOption _qqCurrentPlayer;
        private AuthInfo _qqRuntimeAuth;
        /// <summary>
        /// Nonzero while SendMessageToWebCore logs a send failure; OnLogEmitted skips forwarding
        /// during that time. Without it, the error line would be sent to the failing page, fail
        /// again and log again without end. It is changed with Interlocked because log events also
        /// come from worker threads.
        /// </summary>
        private int _suppressLogForwarding;
        /// <summary>
        /// Read once from the EditViewMode app setting. It enables DevTools and the F12 shortcut.
        /// </summary>
        private readonly bool _editViewMode;
        private WebViewKeyboardMessageFilter _webViewKeyboardMessageFilter;
        /// <summary>
        /// Last known zoom percent, used when no user settings are loaded. GetWebViewZoomPercent
        /// refreshes it from settings on each call.
        /// </summary>
        private int _currentWebViewZoomPercent = DefaultWebViewZoomPercent;

        /// <summary>
        /// Guards both _pendingMessages and _pendingQqWebLoginResultJson, which
        /// QueueQqWebLoginResult and the flush methods read and replace together.
        /// </summary>
        private readonly object _pendingMessagesLock = new object();
        private readonly System.Collections.Generic.List<PendingWebMessage> _pendingMessages =
            new System.Collections.Generic.List<PendingWebMessage>();

        /// <summary>
        /// Message held while the page is not ready. FlushPendingMessages replays these in their
        /// original order.
        /// </summary>
        private sealed class PendingWebMessage
        {
            public string Type;
            public string Message;
        }
        /// <summary>
        /// Shared serializer for every JSON payload sent to or parsed from the page, including
        /// payloads built inside worker actions.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        #endregion

        #region 构造函数

        /// <summary>
        /// Parameterless constructor, used by the designer and by callers with no previous form; it
        /// passes null to the main constructor.
        /// </summary>
        public WebLauncherForm() : this(null)
        {
        }

        /// <summary>
        /// True when the WinForms designer hosts the form. In that case the constructor only runs
        /// InitializeComponent.
        /// </summary>
        private static bool IsDesignTime
        {
            get { return LicenseManager.UsageMode == LicenseUsageMode.Designtime; }
        }

        /// <summary>
        /// Builds the runtime form in a fixed order: register with Program, create the core
        /// services, hook form events, create the WebView before InitializeComponent, install the
        /// keyboard filter, start the async WebView2 setup, then subscribe to core and logger
        /// events. InitializeWebView returns to this constructor at its first pending await, so
        /// construction completes before WebView2 is ready. The Load event, WebView2 setup and the
        /// page's webReady each later call TryStartInitialLoad.
        /// </summary>
        public WebLauncherForm(Form switchBackWinForms)
        {
            Logger.Info("[WebLauncherForm] 构造函数开始");

            // WinForms 设计器非常敏感：WebView2/全局日志/消息过滤器容易让 WinFormsDesignerLoader 静默崩溃。
            if (IsDesignTime)
            {
                InitializeComponent();
                return;
            }

            // Registered before any other setup. Dispose unregisters it.
            Program.RegisterWebLauncherForm(this);

            Logger.Info("[WebLauncherForm] 开始创建核心管理器...");
            _launcherManager = new LauncherManager();
            _xhService = new MelleVexAuthService();
            _xhAccountService = new MelleVexAccountService();
            _xhPaymentService = new MelleVexPaymentService();
            _editViewMode = IsEditViewModeEnabled();
            Logger.Info("[WebLauncherForm] EditViewMode=" + _editViewMode);

            // 窗体事件
            Load += OnFormLoad;
            FormClosing += OnFormClosing;
            FormClosed += OnFormClosed;

            // 预先创建运行时控件，再调用 InitializeComponent。
            // WinForms Designer 解析时要求 this.Controls.Add(_webView) 的 _webView 必须已赋值。
            _webView = new WebView2
            {
                Dock = DockStyle.Fill
            };
            _webView.PreviewKeyDown += OnWebViewPreviewKeyDown;
            _webView.KeyDown += OnWebViewKeyDown;

            InitializeComponent();

            // 添加 WebView2 到窗体
            Controls.Add(_webView);
            // An application-wide filter sees key messages before the WebView's own window does,
            // so zoom shortcuts work even while the browser has focus. OnFormClosed removes it.
            _webViewKeyboardMessageFilter = new WebViewKeyboardMessageFilter(this);
            Application.AddMessageFilter(_webViewKeyboardMessageFilter);

            // 初始化 WebView2
            Logger.Info("[WebLauncherForm] 开始异步初始化 WebView2...");
            InitializeWebView();

            // Core events can arrive on worker threads. Their handlers go through
            // SendMessageToWeb, which marshals to the UI thread.
            _launcherManager.UpdateProgressChanged += OnUpdateProgressChanged;
            _launcherManager.UpdateMessage += OnUpdateMessage;
            _launcherManager.StatusChanged += OnStatusChanged;

            // Once the page is ready, each log line is forwarded to it as a log message. Dispose
            // unsubscribes this handler.
            Logger.LogEmitted += OnLogEmitted;

            Logger.Info("[WebLauncherForm] 构造函数完成");
            Logger.Info("WebView 日志已连接，启动器版本: " + LauncherVersion.GetCurrent());
            Logger.LogRuntimePaths("WebView日志连接");
        }

        #endregion

        #region 设计器生成代码

        /// <summary>
        /// Sets up the borderless, centred window at design size. FitWindowToCurrentScreen later
        /// replaces both the size and the position.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(WebLauncherForm));
            SuspendLayout();

            ClientSize = new Size(DesignWidth, DesignHeight);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            Name = "WebLauncherForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "枪林弹雨登录器";

            ResumeLayout(false);
        }

        #endregion
        #region WebView2 初始化

        /// <summary>
        /// Async void setup started from the constructor, so failures are handled here with a log
        /// entry and a message box. After a failure _isInitialized stays false, and
        /// SendMessageToWeb and TryStartInitialLoad do nothing. On success it applies settings,
        /// hooks events, and installs the app.js request handler and both document scripts before
        /// the first Navigate, so they apply to the first page. It then marks the form initialized
        /// even if no home URL could be resolved.
        /// </summary>
        private async void InitializeWebView()
        {
            Logger.Info("[InitWebView] 开始 WebView2 初始化");
            try
            {
                string userDataFolder = AppPaths.WebView2Directory;
                Logger.Info("[InitWebView] 创建 WebView2 环境: userDataFolder=" + userDataFolder);
                // Uses the launcher's own user data folder, so cookies and storage persist there
                // between runs; ClearQqLoginStateAsync works on this same profile.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                Logger.Info("[InitWebView] WebView2 环境创建完成，开始 EnsureCoreWebView2Async...");

                await _webView.EnsureCoreWebView2Async(env);
                Logger.Info("[InitWebView] CoreWebView2 就绪");

                // 禁用默认右键菜单和开发者工具
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                // DevTools follow EditViewMode. The status bar, zoom control and pinch zoom are
                // turned off, so the browser itself cannot zoom; zoom changes come only from this
                // form's shortcut paths.
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = _editViewMode;
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                _webView.CoreWebView2.Settings.IsPinchZoomEnabled = false;
                // Stores the saved zoom percent. The percent reaches the page through
                // webViewZoomPercent in the config message.
                ApplyWebViewZoom(GetWebViewZoomPercent());

                // 注册 JS → C# 消息通信
                _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                // Must run before Navigate so the first request for app.js is already intercepted.
                ConfigureVersionedAppScriptRequests(_webView.CoreWebView2);
                // Both scripts run in every document this WebView creates, including the QQ login
                // page. Each one checks a window flag, so a second injection into the same
                // document does nothing.
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildQqTicketWatcherScript());
                await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildWebViewZoomShortcutScript());
                Logger.Info("[InitWebView] 事件与脚本注入完成（含 Ctrl+- / Ctrl++ / Ctrl+0 页面快捷键捕获）");

                if (_editViewMode)
                {
                    Logger.Warn("EditViewMode=true，按 F12 可打开 Web 调试工具。");
                }

                // 加载本地/远程 HTML 界面
                string homeUrl;
                string homeError;
                // TryResolveHomeUrl also resets the versioned-home fallback state that
                // OnNavigationCompleted relies on.
                if (TryResolveHomeUrl(out homeUrl, out homeError))
                {
                    RememberHomeAppScriptUri(homeUrl);
                    Logger.Info("[InitWebView] 导航到: " + homeUrl);
                    _webView.CoreWebView2.Navigate(homeUrl);
                }
                else
                {
                    Logger.Error("[InitWebView] " + homeError);
                    MessageBox.Show(homeError, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                Logger.Info("[InitWebView] 设置 _isInitialized=true，调用 TryStartInitialLoad");
                // Set only after Navigate is issued. Messages sent before this point are dropped,
                // not queued.
                _isInitialized = true;
                TryStartInitialLoad();
            }
            catch (Exception ex)
            {
                Logger.Error("[InitWebView] WebView2 初始化失败: " + ex.Message, ex);
                MessageBox.Show("界面初始化失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region 窗口尺寸与居中

        /// <summary>
        /// Refits the window to the current monitor, marks the form loaded and tries the initial
        /// load. That load runs only if WebView2 setup and webReady have also happened.
        /// </summary>
        private void OnFormLoad(object sender, EventArgs e)
        {
            FitWindowToCurrentScreen();

            Logger.Info("[FormLoad] _isLoaded=true, _isInitialized=" + _isInitialized + ", _webReady=" + _webReady);
            _isLoaded = true;
            TryStartInitialLoad();
        }

        /// <summary>
        /// After the default handling of each message, a DPI change schedules a refit and, if the
        /// page is ready, a config resend. BeginInvoke defers this work until the current message
        /// has returned. Nothing is scheduled when the form is disposed or disposing.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WmDpiChanged || IsDisposed || Disposing)
            {
                return;
            }

            BeginInvoke(new Action(() =>
            {
                FitWindowToCurrentScreen();
                if (_isInitialized && _webReady)
                {
                    SendConfigToWeb();
                }
            }));
        }

        /// <summary>
        /// Caps the client area at the working area and centres the window in it. Example: a
        /// 1366x728 working area gives a 1366x728 client at the area's top-left corner, while a
        /// 1920x1040 area keeps 1440x900 and offsets it by 240 and 70. With no border, Width and
        /// Height equal the client size, so Max(0, ...) only guards against negative offsets.
        /// </summary>
        private void FitWindowToCurrentScreen()
        {
            Screen screen = Screen.FromControl(this);
            Rectangle workingArea = screen.WorkingArea;

            int width = Math.Min(DesignWidth, workingArea.Width);
            int height = Math.Min(DesignHeight, workingArea.Height);
            ClientSize = new Size(width, height);
            // A manual start position stops WinForms from re-centring over this explicit Location.
            StartPosition = FormStartPosition.Manual;
            Location = new Point(
                workingArea.Left + Math.Max(0, (workingArea.Width - Width) / 2),
                workingArea.Top + Math.Max(0, (workingArea.Height - Height) / 2));

            Logger.Info("WebView 窗口适配: Screen=" + screen.DeviceName
                + ", WorkingArea=" + workingArea.Width + "x" + workingArea.Height
                + ", Client=" + ClientSize.Width + "x" + ClientSize.Height
                + ", DPI=" + GetCurrentDpiPercent() + "%");
        }

        #endregion


        /// <summary>
        /// Starts the first load at most once, after Load, WebView2 setup and webReady have all
        /// occurred, whichever comes last. One busy action runs the steps in order: load config,
        /// check the game update, refresh roles, send config, then check the launcher version. If a
        /// step throws, the later steps are skipped and RunBusyAction resends config with an error.
        /// _initialLoadStarted stays true in that case, so the sequence does not run again.
        /// </summary>
        private void TryStartInitialLoad()
        {
            Logger.Info("[TryStartInit] 检查条件: _initialLoadStarted=" + _initialLoadStarted
                + ", _isLoaded=" + _isLoaded + ", _isInitialized=" + _isInitialized + ", _webReady=" + _webReady);
            if (_initialLoadStarted || !_isLoaded || !_isInitialized || !_webReady)
            {
                Logger.Info("[TryStartInit] 条件不满足，跳过。missing: "
                    + (_initialLoadStarted ? "alreadyStarted " : "")
                    + (!_isLoaded ? "_isLoaded " : "")
                    + (!_isInitialized ? "_isInitialized " : "")
                    + (!_webReady ? "_webReady " : ""));
                return;
            }

            _initialLoadStarted = true;
            Logger.Info("[TryStartInit] 条件全部满足，开始执行初始化加载...");
            RunBusyAction(() =>
            {
                Logger.Info("[Init] 步骤1: 加载游戏配置...");
                _launcherManager.LoadConfig();
                Logger.Info("[Init] 步骤1完成: 配置加载成功");

                Logger.Info("[Init] 步骤2: 检查游戏更新...");
                _launcherManager.CheckAndMaybeUpdate(ServerProfileManager.Instance.AutoUpdateEnabled, false);
                Logger.Info("[Init] 步骤2完成: 游戏更新检查完成");

                Logger.Info("[Init] 步骤3: 刷新当前角色...");
                RefreshCurrentWebPlayerRoles(string.Empty);
                Logger.Info("[Init] 步骤3完成");

                Logger.Info("[Init] 步骤4: 下发配置到前端...");
                SendConfigToWeb();
                Logger.Info("[Init] 全部初始化步骤完成");

                Logger.Info("[Init] 步骤5: 检查启动器更新...");
                // Runs after config has already been sent, so a slow or failing installer fetch
                // does not hold back the page. Its own errors are only logged.
                CheckLauncherUpdate();
            });
        }

        private void CheckLauncherUpdate()
        {
            try
            {
                string installerUrl = ConfigurationManager.AppSettings["InstallerUrl"];
                if (string.IsNullOrWhiteSpace(installerUrl))
                {
                    Logger.Info("[LauncherUpdate] InstallerUrl 未配置，跳过检查");
                    return;
                }

                Logger.Info("[LauncherUpdate] 获取 appinstaller: " + installerUrl);
                var xml = XDocument.Parse(HttpHelper.DownloadString(installerUrl));
                // Element lookup needs the document's default namespace. Without it, MainBundle
                // would not be found in a namespaced file.
                XNamespace ns = xml.Root.GetDefaultNamespace();
                var mainBundle = xml.Root.Element(ns + "MainBundle");
                if (mainBundle == null)
                {
                    Logger.Warn("[LauncherUpdate] appinstaller 缺少 MainBundle 元素");
                    return;
                }

                string installerVersion = (string)xml.Root.Attribute("Version");
                string bundleUri = (string)mainBundle.Attribute("Uri");
                if (string.IsNullOrWhiteSpace(installerVersion) || string.IsNullOrWhiteSpace(bundleUri))
                {
                    Logger.Warn("[LauncherUpdate] appinstaller Version 或 MainBundle Uri 为空");
                    return;
                }

                string current = LauncherVersion.GetCurrent();
                bool hasUpdate = CompareVersions(current, installerVersion) < 0;
                Logger.Info("[LauncherUpdate] 当前=" + current + ", 远程=" + installerVersion + ", 需要更新=" + hasUpdate + ", bundleUri=" + bundleUri);
                SendMessageToWeb("launcherUpdateCheck", _json.Serialize(new
                {
                    hasUpdate = hasUpdate,
                    current = current,
                    remote = installerVersion
                }));
            }
            catch (Exception ex)
            {
                Logger.Warn("[LauncherUpdate] 检查启动器更新失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Compares versions segment by segment as numbers and returns negative, zero or positive.
        /// A blank version counts as lowest. The shorter version is padded with zeros, so 1.2
        /// equals 1.2.0. Segments compare as integers, not text, so 1.10 is greater than 1.9.
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) && string.IsNullOrWhiteSpace(b)) return 0;
            if (string.IsNullOrWhiteSpace(a)) return -1;
            if (string.IsNullOrWhiteSpace(b)) return 1;
            int[] pa = ParseVersion(a);
            int[] pb = ParseVersion(b);
            int len = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < len; i++)
            {
                int va = i < pa.Length ? pa[i] : 0;
                int vb = i < pb.Length ? pb[i] : 0;
                if (va != vb) return va.CompareTo(vb);
            }
            return 0;
        }

        /// <summary>
        /// Splits on dots and parses each part. A part that is not an integer becomes 0, because
        /// TryParse writes 0 on failure. Example: 2.1b.3 gives 2, 0, 3.
        /// </summary>
        private static int[] ParseVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return new int[0];
            }
            string[] parts = version.Split('.');
            int[] nums = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                int.TryParse(parts[i], out nums[i]);
            }
            return nums;
        }

        #region 浏览器导航安全

        /// <summary>
        /// Handles openExternalUrl. It URL-decodes the parameter, lets through only http or https
        /// URLs as normalized by TryNormalizeNewsUrl, and opens the result with the shell. Empty
        /// input, a rejected URL and a failed launch each send an error message to the page instead
        /// of throwing.
        /// </summary>
        private void HandleOpenExternalUrl(string param)
        {
            string decoded = Uri.UnescapeDataString(param ?? string.Empty);
            if (string.IsNullOrWhiteSpace(decoded))
            {
                SendMessageToWeb("error", "链接地址为空。");
                return;
            }

            string normalized;
            try
            {
                if (!TryNormalizeNewsUrl(decoded, out normalized))
                {
                    SendMessageToWeb("error", "链接地址无效: " + decoded);
                    Logger.Warn("忽略非法外链: " + decoded);
                    return;
                }
            }
            catch (Exception ex)
            {
                SendMessageToWeb("error", "链接地址无效: " + decoded);
                Logger.Warn("解析外链失败: " + decoded + ", " + ex.Message);
                return;
            }

            try
            {
                Logger.Info("[ExternalUrl] 打开外链: " + normalized);
                OpenExternalUrl(normalized);
            }
            catch (Exception ex)
            {
                Logger.Error("[ExternalUrl] 打开外链失败: " + normalized + ", " + ex.Message, ex);
                SendMessageToWeb("error", "打开链接失败，请稍后重试。");
            }
        }

        /// <summary>
        /// Records the target URL for the versioned-home fallback check. In QQ mode, a navigation
        /// whose URL carries a parsable login result is cancelled and the login is completed here.
        /// Every other navigation marks the page not ready and drops queued messages, since they
        /// were meant for the document being left. The next webReady triggers a full state replay
        /// instead.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Logger.Info("[NavStarting] Uri=" + e.Uri + ", _qqWebLoginMode=" + _qqWebLoginMode);
            _currentNavigationUrl = e.Uri;
            if (_qqWebLoginMode)
            {
                Logger.Info("[NavStarting] QQ Web 登录页开始导航: " + e.Uri);
                QqWebLoginResult loginResult;
                if (QqWebLoginForm.TryParseLoginResult(e.Uri, out loginResult))
                {
                    e.Cancel = true;
                    CompleteQqWebLogin(loginResult);
                    return;
                }
            }
            Logger.Info("[NavStarting] 设置 _webReady=false, 清空待发送消息");
            _webReady = false;
            lock (_pendingMessagesLock) _pendingMessages.Clear();
        }

        /// <summary>
        /// In QQ mode, a successful load is checked for a login result in its final URL. Failures
        /// other than the two ignorable aborts return home with an error. Outside QQ mode, the
        /// versioned home page may be swapped for the root page; otherwise the result is only
        /// logged. Readiness still waits for the page's webReady message.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (_qqWebLoginMode)
            {
                if (e.IsSuccess)
                {
                    Logger.Info("QQ Web 登录页导航完成。");
                    try
                    {
                        QqWebLoginResult loginResult;
                        if (_webView != null && _webView.Source != null
                            && QqWebLoginForm.TryParseLoginResult(_webView.Source.ToString(), out loginResult))
                        {
                            CompleteQqWebLogin(loginResult);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("解析 QQ Web 登录页地址失败: " + ex.Message);
                    }
                }
                else
                {
                    if (IsIgnorableQqNavigationError(e.WebErrorStatus))
                    {
                        Logger.Info("QQ 登录模式忽略可恢复导航中止: "
                            + e.WebErrorStatus + ", returningFromQqWebLogin=" + _returningFromQqWebLogin);
                        return;
                    }

                    Logger.Error("QQ Web 登录页导航失败, 状态=" + e.WebErrorStatus);
                    ReturnFromQqWebLogin("QQ 登录页加载失败: " + e.WebErrorStatus, true);
                }
                return;
            }

            if (TryFallbackVersionedHomeNavigation(e))
            {
                return;
            }

            if (e.IsSuccess)
            {
                Logger.Info("[NavCompleted] 导航成功，等待前端回传 webReady。_webReady=" + _webReady);
            }
            else
            {
                Logger.Error("[NavCompleted] 导航失败, 状态=" + e.WebErrorStatus + ", _webReady=" + _webReady);
            }
        }

        /// <summary>
        /// Compares by enum name. Aborted or cancelled navigations, such as the one cancelled in
        /// OnNavigationStarting, count as recoverable and do not end the login.
        /// </summary>
        private static bool IsIgnorableQqNavigationError(CoreWebView2WebErrorStatus status)
        {
            string value = status.ToString();
            return string.Equals(value, "ConnectionAborted", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "OperationCanceled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// F12 is caught at form level only in edit mode. Returning true stops any further
        /// processing of the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (_editViewMode && keyData == Keys.F12)
            {
                TryOpenDevTools();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion

        #region Web 消息处理

        /// <summary>
        /// Closing asks for confirmation only while a busy action runs, and answering No cancels
        /// the close. Otherwise the close is handed to Program.RequestLauncherExit. Once Program
        /// reports that exit is requested, later closing events pass straight through.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (Program.LauncherExitRequested)
            {
                return;
            }

            if (_isBusy)
            {
                if (MessageBox.Show("当前正在执行操作，确定要退出吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }

            Program.RequestLauncherExit(this);
        }

        /// <summary>
        /// Parses one page message. In QQ mode, JSON object messages from the injected ticket
        /// watcher are handled first, because TryGetWebMessageAsString throws for non-string
        /// messages. Strings split at the first colon only, so 'a:b:c' gives command 'a' and
        /// parameter 'b:c'. Outside the three QQ login commands, a command is accepted only from
        /// the home page origin and only outside QQ mode. Any exception is logged with a truncated
        /// preview and does not reach WebView2.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message = string.Empty;
            try
            {
                if (_qqWebLoginMode && TryHandleQqTicketProbeMessage(e.WebMessageAsJson))
                {
                    return;
                }

                message = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(message)) return;

                string[] parts = message.Split(new[] { ':' }, 2);
                if (parts.Length < 1) return;

                string command = parts[0];
                string param = parts.Length > 1 ? parts[1] : string.Empty;
                // webLog messages are not logged here, so each page log line is recorded once.
                // Parameters longer than 100 characters are logged by length only.
                if (command != "webLog")
                {
                    Logger.Info("[WebMsg] 收到命令: " + command + (param.Length > 100 ? " (param长度=" + param.Length + ")" : " param=" + param));
                }

                if (_qqWebLoginMode && (string.Equals(command, "qqWebLogin", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(command, "qqWebLoginCancel", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(command, "webLog", StringComparison.OrdinalIgnoreCase)))
                {
                    HandleQqWebLoginPageCommand(command, param);
                    return;
                }

                if (_qqWebLoginMode || !IsHomePageSource(e.Source))
                {
                    Logger.Warn("忽略非主界面页面发出的 Web 命令: " + command
                        + ", source=" + TruncateForLog(e.Source, 256));
                    return;
                }

                HandleWebCommand(command, param);
            }
            catch (Exception ex)
            {
                Logger.Error("处理 Web 消息失败: messageLength=" + message.Length
                    + ", messagePreview=" + TruncateForLog(message, 256), ex);
            }
        }

        /// <summary>
        /// Origin check against _homeAppScriptUri. The scheme must match; a file URI matches any
        /// other file URI, and web URIs must match host (case-insensitive) and port. Paths are not
        /// compared, so any page of the home origin passes. Returns false before a home URI is
        /// known.
        /// </summary>
        private bool IsHomePageSource(string source)
        {
            Uri sourceUri;
            if (_homeAppScriptUri == null || string.IsNullOrWhiteSpace(source)
                || !Uri.TryCreate(source, UriKind.Absolute, out sourceUri))
            {
                return false;
            }

            if (!string.Equals(sourceUri.Scheme, _homeAppScriptUri.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (sourceUri.IsFile || _homeAppScriptUri.IsFile)
            {
                return sourceUri.IsFile && _homeAppScriptUri.IsFile;
            }

            return string.Equals(sourceUri.Host, _homeAppScriptUri.Host, StringComparison.OrdinalIgnoreCase)
                && sourceUri.Port == _homeAppScriptUri.Port;
        }

        /// <summary>
        /// Handles JSON object messages posted by the ticket watcher script. A qq_openkey_log
        /// message is written at debug level. A qq_openkey_probe with both openid and openkey
        /// completes the login; with either one missing it is swallowed, and the watcher's next
        /// poll can try again. Other or unparsable JSON returns false so the string path runs, and
        /// both watcher types return true.
        /// </summary>
        private bool TryHandleQqTicketProbeMessage(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            System.Collections.Generic.Dictionary<string, object> args;
            try
            {
                args = _json.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                Logger.Debug("QQ Web 票据探针 JSON 解析失败: length=" + json.Length
                    + "（为避免写入登录凭证，未记录原始内容）, error=" + ex);
                return false;
            }

            if (args == null)
            {
                return false;
            }

            string type = ReadStringArg(args, "type");
            if (string.Equals(type, "qq_openkey_log", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Debug("[QQWeb] " + ReadStringArg(args, "message"));
                return true;
            }

            if (!string.Equals(type, "qq_openkey_probe", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string openId = ReadStringArg(args, "openid");
            string openKey = ReadStringArg(args, "openkey");
            if (string.IsNullOrWhiteSpace(openId) || string.IsNullOrWhiteSpace(openKey))
            {
                return true;
            }

            // Raw keeps the whole probe JSON, key included, for whoever consumes QqWebLoginResult;
            // only masked values are logged here.
            QqWebLoginResult result = new QqWebLoginResult
            {
                OpenId = openId.Trim(),
                OpenKey = openKey.Trim(),
                Pf = ReadStringArg(args, "pf"),
                PfKey = ReadStringArg(args, "pfkey"),
                UserIp = ReadStringArg(args, "userip"),
                Raw = json
            };

            Logger.Info("QQ 游戏大厅票据探针已捕获: OpenId=" + MaskOpenId(openId)
                + ", Pf=" + (result.Pf ?? string.Empty)
                + ", HasPfKey=" + (!string.IsNullOrWhiteSpace(result.PfKey)));
            CompleteQqWebLogin(result);
            return true;
        }

        /// <summary>
        /// Dispatcher for page commands, running on the UI thread. Quick UI commands run inline,
        /// while network or disk work goes through RunBusyAction; while a busy action runs, those
        /// commands are dropped with only a log entry. Unknown commands are logged and ignored.
        /// </summary>
        private void HandleWebCommand(string command, string param)
        {
            switch (command)
            {
                // The page first receives the replayed current config, version, busy state and any
                // held QQ result, then the messages queued while it loaded, and only then may the
                // first load start.
                case "webReady":
                    Logger.Info("[WebCmd] 收到 webReady, _isLoaded=" + _isLoaded + ", _isInitialized=" + _isInitialized + ", _webReady(old)=" + _webReady);
                    _webReady = true;
                    ReplayWebStateAfterReady();
                    FlushPendingMessages();
                    TryStartInitialLoad();
                    break;

                // Page log text arrives URL-encoded. If decoding throws, the text is logged as
                // received.
                case "webLog":
                    if (!string.IsNullOrEmpty(param))
                    {
                        string logMessage;
                        try
                        {
                            logMessage = Uri.UnescapeDataString(param);
                        }
                        catch
                        {
                            logMessage = param;
                        }
                        Logger.Debug("[Web] " + logMessage);
                    }
                    break;

                case "webViewZoomShortcut":
                    HandleWebViewZoomShortcutFromWeb(param);
                    break;

                case "windowDrag":
                    BeginWindowDrag();
                    break;

                case "windowMinimize":
                    SafeInvoke(() => { WindowState = FormWindowState.Minimized; }, false);
                    break;

                case "windowClose":
                    SafeInvoke(Close, false);
                    break;

                case "windowSettings":
                    ShowGameRootSettings();
                    break;

                case "openDebugWindow":
                    ShowWinFormsDebugWindow();
                    break;

                case "installToQqHall":
                    HandleInstallToQqHall();
                    break;

                case "settingsBrowse":
                    BrowseGameRootFromWeb();
                    break;

                case "settingsApply":
                    ApplyGameRootSettingsFromWeb(param);
                    break;

                case "localCacheApply":
                    ApplyLocalCacheFromWeb(param);
                    break;

                case "switchProfile":
                    SwitchServerProfileFromWeb(param);
                    break;

                case "profilesSave":
                    SaveProfilesFromWeb(param);
                    break;

                case "profilesRequest":
                    SendProfilesToWeb();
                    break;

                case "reload":
                    RunBusyAction(() =>
                    {
                        _launcherManager.LoadConfig();
                        _launcherManager.CheckAndMaybeUpdate(false, false);
                        SendConfigToWeb();
                    });
                    break;

                case "checkVersion":
                    RunBusyAction(() =>
                    {
                        _launcherManager.CheckAndMaybeUpdate(false, false);
                        SendVersionToWeb();
                    });
                    break;

                case "update":
                    RunBusyAction(() =>
                    {
                        _launcherManager.CheckAndMaybeUpdate(true, true);
                        SendVersionToWeb();
                    });
                    break;

                // The server is switched on the UI thread right away. The account refresh, role
                // query, version check and config resend follow in a busy action, which is dropped
                // if another one is running. A non-numeric parameter is ignored.
                case "selectServer":
                    int serverId;
                    if (int.TryParse(param, out serverId))
                    {
                        _launcherManager.SelectServer(serverId);
                        RunBusyAction(() =>
                        {
                            RefreshMelleVexAccountStateForSelectedServer();
                            RefreshCurrentWebPlayerRoles(string.Empty);
                            _launcherManager.CheckAndMaybeUpdate(false, false);
                            SendVersionToWeb();
                            SendConfigToWeb();
                        });
                    }
                    break;

                case "phoneSendCode":
                    HandlePhoneSendCode(param);
                    break;

                case "phoneLogin":
                    HandlePhoneLogin(param);
                    break;

                case "switchAuthCard":
                    HandleSwitchAuthCard(param);
                    break;

                case "mellevexSwitchOpenId":
                    HandleMelleVexSwitchOpenId(param);
                    break;

                case "mellevexRefreshLoginOptions":
                    HandleMelleVexRefreshLoginOptions();
                    break;

                case "chargeCreateOrder":
                    HandleChargeCreateOrder(param);
                    break;

                case "openMelleVexShop":
                    HandleOpenMelleVexShop();
                    break;

                case "openQqGamePurchase":
                    HandleOpenQqGamePurchase(param);
                    break;

                case "openQqWebLogin":
                    HandleOpenQqWebLogin(false);
                    break;

                case "openQqWebLoginFresh":
                    HandleOpenQqWebLogin(true);
                    break;

                case "start":
                    StartGame();
                    break;

                case "clearCache":
                    RunBusyAction(() => _launcherManager.ClearCache());
                    break;

                case "repairGame":
                    RunBusyAction(() => _launcherManager.RepairGame());
                    break;

                case "openExternalUrl":
                    HandleOpenExternalUrl(param);
                    break;

                // Unlike openExternalUrl, the parameter is validated without URL-decoding first,
                // and a launch failure is only logged.
                case "openNews":
                    if (!string.IsNullOrEmpty(param))
                    {
                        string normalized;
                        if (!TryNormalizeNewsUrl(param, out normalized))
                        {
                            SendMessageToWeb("error", "公告链接无效: " + param);
                            Logger.Warn("忽略非法公告链接: " + param);
                            break;
                        }

                        try
                        {
                            OpenExternalUrl(normalized);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("打开链接失败: " + normalized, ex);
                        }
                    }
                    break;

                case "openGameDirectory":
                    HandleOpenGameDirectory();
                    break;

                case "createDesktopShortcut":
                    HandleCreateDesktopShortcut();
                    break;

                case "addDefenderExclusion":
                    HandleAddDefenderExclusion();
                    break;

                case "deleteHallVersion":
                    HandleDeleteHallVersion();
                    break;

                default:
                    Logger.Warn("收到未知 Web 命令: " + command);
                    break;
            }
        }

        /// <summary>
        /// Marks zoom shortcuts, and F12 in edit mode, as input keys so the WebView control raises
        /// KeyDown for them instead of treating them as navigation keys.
        /// </summary>
        private void OnWebViewPreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (IsWebViewZoomShortcut(e.KeyData))
            {
                e.IsInputKey = true;
                return;
            }

            if (!_editViewMode)
            {
                return;
            }

            if (e.KeyCode == Keys.F12)
            {
                e.IsInputKey = true;
            }
        }

        /// <summary>
        /// Applies zoom shortcuts and suppresses the key press so the browser does not also act on
        /// it. In edit mode, F12 opens DevTools.
        /// </summary>
        private void OnWebViewKeyDown(object sender, KeyEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            if (TryHandleWebViewZoomShortcut(e.KeyData))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            if (!_editViewMode)
            {
                return;
            }

            if (e.KeyCode != Keys.F12)
            {
                return;
            }

            e.Handled = true;
            TryOpenDevTools();
        }

        /// <summary>
        /// Ctrl must be held; Shift and Alt are not checked. The accepted keys are minus,
        /// plus/equals and 0, on the main row or the keypad. Example: Ctrl+Shift+Oemplus counts as
        /// an increase.
        /// </summary>
        private static bool IsWebViewZoomShortcut(Keys keyData)
        {
            if ((keyData & Keys.Control) != Keys.Control)
            {
                return false;
            }

            Keys key = keyData & Keys.KeyCode;
            return key == Keys.OemMinus
                || key == Keys.Subtract
                || key == Keys.Oemplus
                || key == Keys.Add
                || key == Keys.D0
                || key == Keys.NumPad0;
        }

        /// <summary>
        /// Shared by the message filter and KeyDown. Minus keys lower the zoom by one step, plus
        /// keys raise it, and 0 resets it. The result is normalized, saved to user settings and
        /// sent to the page in config and a status line. Example: Ctrl+plus at 100% gives 105
        /// before normalization. Returns false for other keys so they pass on.
        /// </summary>
        private bool TryHandleWebViewZoomShortcut(Keys keyData)
        {
            if (!IsWebViewZoomShortcut(keyData))
            {
                return false;
            }

            Keys key = keyData & Keys.KeyCode;
            int currentPercent = GetWebViewZoomPercent();
            int nextPercent;
            if (key == Keys.OemMinus || key == Keys.Subtract)
            {
                nextPercent = currentPercent - WebViewZoomStepPercent;
            }
            else if (key == Keys.Oemplus || key == Keys.Add)
            {
                nextPercent = currentPercent + WebViewZoomStepPercent;
            }
            else
            {
                nextPercent = DefaultWebViewZoomPercent;
            }

            // Normalization runs before saving, so the saved, sent and displayed percent are all
            // the bounded value.
            nextPercent = ConfigManager.NormalizeWebViewZoomPercent(nextPercent);
            SaveWebViewZoomPercent(nextPercent);
            SendConfigToWeb();
            SendMessageToWeb("status", "界面缩放已调整为 " + nextPercent + "%");
            Logger.Info("WebView 快捷键缩放: " + currentPercent + "% -> " + nextPercent + "%");
            return true;
        }

        /// <summary>
        /// Page-side counterpart of the shortcut handler, fed by the injected keydown script with
        /// decrease, increase or reset. Any other action is logged and ignored. The same normalize,
        /// save and resend steps follow.
        /// </summary>
        private void HandleWebViewZoomShortcutFromWeb(string action)
        {
            int currentPercent = GetWebViewZoomPercent();
            int nextPercent;
            if (string.Equals(action, "decrease", StringComparison.OrdinalIgnoreCase))
            {
                nextPercent = currentPercent - WebViewZoomStepPercent;
            }
            else if (string.Equals(action, "increase", StringComparison.OrdinalIgnoreCase))
            {
                nextPercent = currentPercent + WebViewZoomStepPercent;
            }
            else if (string.Equals(action, "reset", StringComparison.OrdinalIgnoreCase))
            {
                nextPercent = DefaultWebViewZoomPercent;
            }
            else
            {
                Logger.Warn("忽略未知 WebView 缩放快捷键动作: " + TruncateForLog(action, 64));
                return;
            }

            nextPercent = ConfigManager.NormalizeWebViewZoomPercent(nextPercent);
            SaveWebViewZoomPercent(nextPercent);
            SendConfigToWeb();
            SendMessageToWeb("status", "界面缩放已调整为 " + nextPercent + "%");
            Logger.Info("WebView 页面快捷键缩放: action=" + action
                + ", " + currentPercent + "% -> " + nextPercent + "%");
        }

        #endregion



        #region 游戏启动

        /// <summary>
        /// Removes the application-wide key filter, which otherwise keeps a reference to this form
        /// after it closes.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_webViewKeyboardMessageFilter != null)
            {
                Application.RemoveMessageFilter(_webViewKeyboardMessageFilter);
                _webViewKeyboardMessageFilter = null;
            }
        }

        /// <summary>
        /// Checks run in order: config loaded, server selected, server not in status 1, no pending
        /// update, then auth. A pending update ends the call either way; choosing Yes runs the
        /// update command but does not launch afterwards. Processes reported by
        /// DetectDangerousProcesses also need an explicit Yes. On success the exit handler is
        /// attached and the form hides until the game exits.
        /// </summary>
        private void StartGame()
        {
            if (_launcherManager.Config == null)
            {
                SendMessageToWeb("error", "配置尚未加载完成");
                return;
            }

            if (_launcherManager.SelectedServer == null)
            {
                SendMessageToWeb("error", "请选择服务器");
                return;
            }

            if (_launcherManager.SelectedServer.Status == 1)
            {
                SendMessageToWeb("error", "当前服务器维护中，请切换服务器");
                return;
            }

            if (_launcherManager.NeedUpdate)
            {
                if (MessageBox.Show("检测到未更新到最新版本，是否先执行更新？", "版本提示",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    HandleWebCommand("update", string.Empty);
                }
                return;
            }

            // Taken together, this matches auth that is present, invalid and on the MelleVex
            // platform. That case is blocked outright and never reaches the debug-launch prompt
            // below.
            if ((_launcherManager.Auth == null || !_launcherManager.Auth.IsValid)
                && _launcherManager.Auth != null
                && AuthPlatform.IsMelleVex(_launcherManager.Auth.Platform))
            {
                MessageBox.Show(
                    "当前启动方式已判定为星辉平台，请先完成短信登录后再启动游戏。",
                    "认证提示",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            if (_launcherManager.Auth == null || !_launcherManager.Auth.IsValid)
            {
                if (MessageBox.Show("未检测到完整认证信息，将以调试参数启动。是否继续？", "认证提示",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                {
                    return;
                }
            }

            // Listed processes are shown one per line. The launch continues only on an explicit
            // Yes.
            var dangerous = _launcherManager.DetectDangerousProcesses();
            if (dangerous.Count > 0)
            {
                string processListText = string.Join("\n", dangerous.ToArray());
                if (MessageBox.Show("检测到以下进程可能影响游戏体验:\n\n" + processListText + "\n\n是否继续启动？", "风险提示",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
            }

            string error;
            Process process = _launcherManager.LaunchGame(out error);
            if (process == null)
            {
                SendMessageToWeb("error", "启动失败: " + error);
                return;
            }

            _gameProcess = process;
            // Needed for Process.Exited to fire. The handler then runs on a thread-pool thread, so
            // OnGameProcessExited marshals back with SafeInvoke.
            _gameProcess.EnableRaisingEvents = true;
            _gameProcess.Exited += OnGameProcessExited;

            SendMessageToWeb("status", "游戏已启动，登录器已隐藏，等待游戏退出...");
            Hide();
        }

        /// <summary>
        /// Opens the page's settings dialog with the current base game root. Refused while a busy
        /// action runs.
        /// </summary>
        private void ShowGameRootSettings()
        {
            if (_isBusy)
            {
                SendMessageToWeb("status", "当前有任务在执行，请稍后重试");
                return;
            }

            SendMessageToWeb("settingsOpen", _launcherManager.BaseGameRoot ?? string.Empty);
        }

        private void SendProfilesToWeb()
        {
            string json = ServerProfileManager.Instance.GetUserProfilesJson();
            SendMessageToWeb("profilesOpen", json);
        }

        /// <summary>
        /// Toggles the extra local cache. On failure, config is resent as well, so the page
        /// receives the stored value again.
        /// </summary>
        private void ApplyLocalCacheFromWeb(string param)
        {
            bool enabled = ParseWebBool(param);
            string error;
            if (!_launcherManager.ApplyLocalCacheEnabled(enabled, out error))
            {
                SendMessageToWeb("error", "保存本地额外缓存设置失败: " + error);
                SendConfigToWeb();
                return;
            }

            SendConfigToWeb();
            SendMessageToWeb("status", enabled ? "本地额外缓存已开启" : "本地额外缓存已关闭");
        }

        /// <summary>
        /// Accepts 'true' or '1' in any case after URL decoding. Anything else, including empty
        /// input, is false.
        /// </summary>
        private static bool ParseWebBool(string param)
        {
            if (string.IsNullOrWhiteSpace(param))
            {
                return false;
            }

            string decoded;
            try
            {
                decoded = Uri.UnescapeDataString(param);
            }
            catch
            {
                decoded = param;
            }

            return string.Equals(decoded, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(decoded, "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Switches the server profile by key, then reloads config, checks the game version,
        /// refreshes roles and resends config and version. A SwitchProfile failure is thrown inside
        /// the worker, so RunBusyAction reports it to the page along with a config resend.
        /// </summary>
        private void SwitchServerProfileFromWeb(string param)
        {
            string decoded;
            try
            {
                decoded = Uri.UnescapeDataString(param ?? string.Empty).Trim();
            }
            catch
            {
                decoded = (param ?? string.Empty).Trim();
            }

            if (string.IsNullOrWhiteSpace(decoded))
            {
                SendMessageToWeb("error", "切换区域参数为空");
                return;
            }

            RunBusyAction(() =>
            {
                string error;
                if (!ServerProfileManager.Instance.SwitchProfile(decoded, out error))
                {
                    throw new InvalidOperationException(error);
                }

                _launcherManager.LoadConfig();
                _launcherManager.CheckAndMaybeUpdate(false, false);
                RefreshCurrentWebPlayerRoles(string.Empty);
                SendConfigToWeb();
                SendVersionToWeb();
                SendMessageToWeb("status", "已切换区域: " + decoded);
            });
        }

        /// <summary>
        /// Saves the user profile JSON from the page and reloads everything that depends on it. It
        /// then sends the profile list back, so the page's editor shows the stored form. Errors
        /// reach RunBusyAction's error path as exceptions.
        /// </summary>
        private void SaveProfilesFromWeb(string param)
        {
            string decoded;
            try
            {
                decoded = Uri.UnescapeDataString(param ?? string.Empty);
            }
            catch
            {
                decoded = param ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(decoded))
            {
                SendMessageToWeb("error", "profile 配置内容为空");
                return;
            }

            RunBusyAction(() =>
            {
                string error;
                if (!ServerProfileManager.Instance.SaveUserProfilesFromJson(decoded, out error))
                {
                    throw new InvalidOperationException(error);
                }

                _launcherManager.LoadConfig();
                _launcherManager.CheckAndMaybeUpdate(false, false);
                RefreshCurrentWebPlayerRoles(string.Empty);
                SendConfigToWeb();
                SendVersionToWeb();
                SendProfilesToWeb();
                SendMessageToWeb("status", "区域配置已保存");
            });
        }

        /// <summary>
        /// Hands control to Program.ShowMainForm with this form. Any change of visible windows
        /// happens there.
        /// </summary>
        private void ShowWinFormsDebugWindow()
        {
            SafeInvoke(() =>
            {
                Program.ShowMainForm(this);
                Logger.Info("已切换到 WinForms 调试窗口");
            }, false);
        }

        /// <summary>
        /// Checks that the QQ hall directory exists and that this program is not already inside it,
        /// asks the user, then lets Program.TryCopyToQqHallDirectory copy in a busy action. Both
        /// paths get a trailing backslash before the prefix test, so a program under C:\Hall2 is
        /// not taken as inside C:\Hall.
        /// </summary>
        private void HandleInstallToQqHall()
        {
            string hallDirectory;
            if (!Program.TryGetQqHallDirectory(out hallDirectory))
            {
                SendMessageToWeb("error", "未检测到 QQ 大厅安装目录。");
                return;
            }

            string currentDirectory;
            try
            {
                currentDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch
            {
                SendMessageToWeb("error", "无法获取当前程序目录。");
                return;
            }

            string normalizedCurrent = currentDirectory.TrimEnd('\\', '/') + "\\";
            string normalizedHall = hallDirectory.TrimEnd('\\', '/') + "\\";
            if (normalizedCurrent.StartsWith(normalizedHall, StringComparison.OrdinalIgnoreCase))
            {
                SendMessageToWeb("status", "当前已在 QQ 大厅目录内，无需安装。");
                return;
            }

            // Shown in the prompt only. Program.TryCopyToQqHallDirectory chooses the directory
            // actually used for copying.
            string targetDirectory = Path.Combine(hallDirectory, "qldy");
            if (MessageBox.Show(
                "是否安装到 QQ 大厅目录？\n\n目标目录：" + targetDirectory,
                "安装到QQ大厅",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            RunBusyAction(() =>
            {
                string msg;
                if (Program.TryCopyToQqHallDirectory(out msg))
                {
                    SendMessageToWeb("status", msg);
                }
                else
                {
                    SendMessageToWeb("error", msg);
                }
            });
        }





        /// <summary>
        /// Opens a folder picker at the current base root and returns the chosen path to the page
        /// without applying it. settingsApply makes the change.
        /// </summary>
        private void BrowseGameRootFromWeb()
        {
            if (_launcherManager.Config == null)
            {
                SendMessageToWeb("error", "配置尚未加载完成");
                return;
            }

            string selectedPath;
            if (!TrySelectFolder(_launcherManager.BaseGameRoot, out selectedPath))
            {
                return;
            }

            SendMessageToWeb("settingsBrowseResult", selectedPath);
        }

        /// <summary>
        /// Parses the settings JSON and rejects an empty game root. In a busy action it then
        /// changes the game root (optionally moving files), saves the zoom percent and the
        /// next-launch UI mode ('Mini' or 'WebView'), and resends config and version. A
        /// ChangeGameRoot failure is thrown before the zoom and UI mode are saved, so neither
        /// changes in that case.
        /// </summary>
        private void ApplyGameRootSettingsFromWeb(string rawParam)
        {
            if (_launcherManager.Config == null)
            {
                SendMessageToWeb("error", "配置尚未加载完成");
                return;
            }

            if (_isBusy)
            {
                SendMessageToWeb("status", "当前有任务在执行，请稍后重试");
                return;
            }

            string selectedPath;
            bool moveCurrentFiles;
            int webViewZoomPercent;
            bool nextLaunchMiniLauncher;
            if (!TryParseSettingsPayload(rawParam, out selectedPath, out moveCurrentFiles,
                    out webViewZoomPercent, out nextLaunchMiniLauncher))
            {
                SendMessageToWeb("error", "设置参数无效，请重试");
                return;
            }

            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                SendMessageToWeb("error", "游戏目录不能为空");
                return;
            }

            RunBusyAction(() =>
            {
                string resolvedRoot;
                string error;
                if (!_launcherManager.ChangeGameRoot(selectedPath, moveCurrentFiles, out resolvedRoot, out error))
                {
                    throw new InvalidOperationException(error);
                }

                SaveWebViewZoomPercent(webViewZoomPercent);
                _launcherManager.SavePreferredLauncherUiMode(nextLaunchMiniLauncher ? "Mini" : "WebView");
                SendConfigToWeb();
                SendVersionToWeb();
                SendMessageToWeb("status", "游戏目录已更新: " + resolvedRoot);
            });
        }

        /// <summary>
        /// Runs synchronously on the UI thread. Releasing the WebView's mouse capture and sending
        /// the move command starts the system drag loop, which returns when the mouse button is
        /// released.
        /// </summary>
        private void BeginWindowDrag()
        {
            SafeInvoke(() =>
            {
                try
                {
                    ReleaseCapture();
                    Activate();
                    SendMessage(Handle, WmSysCommand, ScMoveWithCaption, IntPtr.Zero);
                }
                catch (Exception ex)
                {
                    Logger.Error("拖动窗口失败", ex);
                }
            }, true);
        }

        /// <summary>
        /// Opens the DevTools window when CoreWebView2 exists. Failures are only logged.
        /// </summary>
        private void TryOpenDevTools()
        {
            SafeInvoke(() =>
            {
                if (_webView == null || _webView.CoreWebView2 == null)
                {
                    return;
                }

                try
                {
                    _webView.CoreWebView2.OpenDevToolsWindow();
                    Logger.Warn("已打开 Web 调试工具（F12）");
                }
                catch (Exception ex)
                {
                    Logger.Error("打开 Web 调试工具失败", ex);
                }
            }, false);
        }

        /// <summary>
        /// Raised on a thread-pool thread. Reads the exit code, leaving 0 if the process object
        /// refuses, then unsubscribes and disposes the process. Finally it shows, restores and
        /// activates the form on the UI thread and tells the page.
        /// </summary>
        private void OnGameProcessExited(object sender, EventArgs e)
        {
            int exitCode = 0;
            try
            {
                if (_gameProcess != null)
                {
                    exitCode = _gameProcess.ExitCode;
                }
            }
            catch
            {
                // 忽略
            }
            finally
            {
                if (_gameProcess != null)
                {
                    _gameProcess.Exited -= OnGameProcessExited;
                    _gameProcess.Dispose();
                    _gameProcess = null;
                }
            }

            Logger.Info("游戏进程退出, ExitCode=" + exitCode);

            SafeInvoke(() =>
            {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
                SendMessageToWeb("status", "游戏已退出，登录器已恢复显示");
            }, false);
        }

        #endregion

        #region 发送消息到 Web 界面

        /// <summary>
        /// Builds the full state object the page renders from: servers, news, MelleVex options,
        /// owned server groups, current player, auth, versions, paths, zoom and profile settings.
        /// Called off the UI thread, it re-posts itself with BeginInvoke and returns, so state is
        /// read later on the UI thread. It does nothing before WebView2 setup finishes. A
        /// serializer ArgumentException is logged with item counts and rethrown.
        /// </summary>
        private void SendConfigToWeb()
        {
            if (InvokeRequired)
            {
                SafeInvoke(SendConfigToWeb, false);
                return;
            }

            if (!_isInitialized) return;

            var config = _launcherManager.Config;
            var serverJsonList = new System.Collections.Generic.List<object>();
            if (config != null && config.Servers != null)
            {
                foreach (var s in config.Servers)
                {
                    serverJsonList.Add(new
                    {
                        id = s.Id,
                        name = s.Name,
                        status = s.Status,
                        isDefault = s.IsDefault
                    });
                }
            }

            var newsJsonList = new System.Collections.Generic.List<object>();
            if (config != null && config.News != null)
            {
                foreach (var n in config.News)
                {
                    newsJsonList.Add(new
                    {
                        id = n.Id,
                        type = n.Type,
                        title = n.Title,
                        content = n.Content,
                        url = n.Url,
                        date = n.Date
                    });
                }
            }

            var accountState = _launcherManager.MelleVexAccountState;
            var mellevexOptionsJsonList = new System.Collections.Generic.List<object>();
            if (accountState != null && accountState.Options != null)
            {
                foreach (var opt in accountState.Options)
                {
                    mellevexOptionsJsonList.Add(ToWebMelleVexOption(opt));
                }
            }

            var ownedGroupsJsonList = new System.Collections.Generic.List<object>();
            if (_launcherManager.OwnedServerGroups != null)
            {
                foreach (var group in _launcherManager.OwnedServerGroups)
                {
                    if (group == null)
                    {
                        continue;
                    }

                    ownedGroupsJsonList.Add(new
                    {
                        openId = group.OpenId ?? string.Empty,
                        canonicalOpenId = group.CanonicalOpenId ?? string.Empty,
                        isCurrent = group.IsCurrent,
                        lastLoginServerId = group.LastLoginServerId,
                        serverIds = group.ServerIds != null ? group.ServerIds.ToArray() : new int[0]
                    });
                }
            }

            // QQ auth shows the player built by RefreshCurrentQqWebPlayerRoles. Other platforms
            // use the selected option or the account state's current player.
            MelleVexLoginOption currentWebPlayer;
            if (_launcherManager.Auth != null && AuthPlatform.IsQqGame(_launcherManager.Auth.Platform))
            {
                currentWebPlayer = _qqCurrentPlayer;
            }
            else
            {
                currentWebPlayer = ResolveCurrentWebPlayer(accountState);
            }

            // currentWebPlayer is projected with preferSelectedServer, so the page sees the role
            // on the selected server rather than the option's own server.
            object configObj = new
            {
                servers = serverJsonList.ToArray(),
                news = newsJsonList.ToArray(),
                authValid = _launcherManager.HasValidAuth,
                authPlatform = _launcherManager.Auth != null ? (_launcherManager.Auth.Platform ?? string.Empty) : string.Empty,
                authExpireAtUtc = _launcherManager.MelleVexAuthExpireAtUtc,
                ownedServerIds = _launcherManager.OwnedServerIds != null ? new System.Collections.Generic.List<int>(_launcherManager.OwnedServerIds).ToArray() : new int[0],
                ownedGroups = ownedGroupsJsonList.ToArray(),
                lastLoginServerId = _launcherManager.LastLoginServerId,
                selectedServerId = _launcherManager.SelectedServer != null ? _launcherManager.SelectedServer.Id : 0,
                mellevexOptions = mellevexOptionsJsonList.ToArray(),
                mellevexSelectedOpenId = accountState != null ? (accountState.SelectedOpenId ?? string.Empty) : string.Empty,
                mellevexDefaultOpenId = accountState != null ? (accountState.DefaultOpenId ?? string.Empty) : string.Empty,
                currentWebPlayer = currentWebPlayer == null ? null : ToWebMelleVexOption(currentWebPlayer, true),
                mellevexPhone = _launcherManager.MelleVexPhone,
                gameRoot = _launcherManager.GameRoot,
                launcherVersion = LauncherVersion.GetCurrent(),
                localVersion = _launcherManager.LocalVersion,
                remoteVersion = _launcherManager.RemoteVersion,
                needUpdate = _launcherManager.NeedUpdate,
                hasGameRootConfig = config != null,
                webViewZoomPercent = GetWebViewZoomPercent(),
                profiles = BuildProfilesForWeb(),
                activeProfileKey = ServerProfileManager.Instance.ActiveProfileKey,
                autoUpdateEnabled = ServerProfileManager.Instance.AutoUpdateEnabled,
                localCacheEnabled = ServerProfileManager.Instance.LocalCacheEnabled,
                localCacheDirectory = _launcherManager.LocalCacheDirectory,
                launchUiMode = _launcherManager.PreferredLauncherUiMode,
                supportsPureLauncher = LauncherUiModeService.IsWindows10OrGreater()
            };

            string json;
            try
            {
                json = _json.Serialize(configObj);
            }
            catch (ArgumentException ex)
            {
                Logger.Error("序列化 Web config 失败: serverCount=" + serverJsonList.Count
                    + ", newsCount=" + newsJsonList.Count
                    + ", melleVexOptionCount=" + mellevexOptionsJsonList.Count
                    + ", authPlatform=" + (_launcherManager.Auth != null ? (_launcherManager.Auth.Platform ?? string.Empty) : string.Empty)
                    + ", profileCount=" + new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, ServerProfile>>(ServerProfileManager.Instance.AllProfiles).Count,
                    ex);
                throw;
            }
            Logger.Info("下发 Web config: authValid=" + _launcherManager.HasValidAuth
                + ", authPlatform=" + (_launcherManager.Auth != null ? (_launcherManager.Auth.Platform ?? string.Empty) : string.Empty)
                + ", selectedServerId=" + (_launcherManager.SelectedServer != null ? _launcherManager.SelectedServer.Id : 0)
                + ", needUpdate=" + _launcherManager.NeedUpdate + ", serverCount=" + serverJsonList.Count
                + ", ownedServerCount=" + (_launcherManager.OwnedServerIds != null ? new System.Collections.Generic.List<int>(_launcherManager.OwnedServerIds).Count : 0));
            SendMessageToWeb("config", json);
        }

        /// <summary>
        /// Lists every profile with its key. A null profile or missing name falls back to the key;
        /// a missing description or update mode becomes an empty string.
        /// </summary>
        private object[] BuildProfilesForWeb()
        {
            var profilesJson = new System.Collections.Generic.List<object>();
            foreach (var kvp in ServerProfileManager.Instance.AllProfiles)
            {
                var p = kvp.Value;
                profilesJson.Add(new
                {
                    key = kvp.Key,
                    name = p != null ? (p.Name ?? kvp.Key) : kvp.Key,
                    description = p != null ? (p.Description ?? string.Empty) : string.Empty,
                    updateMode = p != null ? (p.UpdateMode ?? string.Empty) : string.Empty
                });
            }
            return profilesJson.ToArray();
        }

        private object ToWebMelleVexOption(MelleVexLoginOption option)
        {
            return ToWebMelleVexOption(option, false);
        }

        /// <summary>
        /// Projects a login option into the page's shape. With preferSelectedServer, the role on
        /// the selected server supplies the server id and role fields, and a role without a
        /// character gives an empty name and zero levels. Without such a role, the option's own
        /// fields are used. The server name is looked up by the displayed id and is empty if config
        /// lacks it. lastLoginTime prefers the role's time, then the option's player time, then its
        /// own.
        /// </summary>
        private object ToWebMelleVexOption(MelleVexLoginOption option, bool preferSelectedServer)
        {
            if (option == null)
            {
                return null;
            }

            string serverName = string.Empty;
            MelleVexServerRoleOption selectedRole = preferSelectedServer ? ResolveSelectedServerRole(option) : null;
            int displayServerId = selectedRole != null && selectedRole.ServerId > 0 ? selectedRole.ServerId : option.ServerId;
            if (_launcherManager.Config != null && _launcherManager.Config.Servers != null && option != null)
            {
                foreach (ServerInfo server in _launcherManager.Config.Servers)
                {
                    if (server.Id == displayServerId)
                    {
                        serverName = server.Name ?? string.Empty;
                        break;
                    }
                }
            }

            return new
            {
                openId = option.OpenId,
                value = option.OpenId,
                canonicalOpenId = option.CanonicalOpenId,
                serverId = displayServerId,
                serverName = serverName,
                hasRole = selectedRole != null ? selectedRole.HasRole : option.HasRole,
                playerId = selectedRole != null ? selectedRole.PlayerId : option.PlayerId,
                roleName = selectedRole != null ? (selectedRole.HasRole ? selectedRole.RoleName : string.Empty) : option.RoleName,
                roleLevel = selectedRole != null ? (selectedRole.HasRole ? selectedRole.RoleLevel : 0) : option.RoleLevel,
                vipLevel = selectedRole != null ? (selectedRole.HasRole ? selectedRole.VipLevel : 0) : option.VipLevel,
                lastLoginTime = selectedRole != null && !string.IsNullOrEmpty(selectedRole.LastLoginTime)
                    ? selectedRole.LastLoginTime
                    : (!string.IsNullOrEmpty(option.PlayerLastLoginTime) ? option.PlayerLastLoginTime : option.LastLoginTime),
                lastLoginLocation = selectedRole != null && !string.IsNullOrEmpty(selectedRole.LastLoginLocation)
                    ? selectedRole.LastLoginLocation
                    : option.LastLoginLocation,
                isDefault = option.IsDefault,
                isSelected = option.IsSelected,
                canLogin = option.CanLogin,
                loginUnavailableReason = option.LoginUnavailableReason
            };
        }

        /// <summary>
        /// Returns the first non-null role whose ServerId equals the selected server. Returns null
        /// when there is no option, no roles or no selected server.
        /// </summary>
        private MelleVexServerRoleOption ResolveSelectedServerRole(MelleVexLoginOption option)
        {
            if (option == null || option.ServerRoles == null || option.ServerRoles.Count <= 0
                || _launcherManager == null || _launcherManager.SelectedServer == null)
            {
                return null;
            }

            int selectedServerId = _launcherManager.SelectedServer.Id;
            for (int i = 0; i < option.ServerRoles.Count; i++)
            {
                MelleVexServerRoleOption role = option.ServerRoles[i];
                if (role != null && role.ServerId == selectedServerId)
                {
                    return role;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the option whose OpenId equals SelectedOpenId, compared ordinally and
        /// case-sensitively. With no selection or no match it falls back to CurrentPlayer. Returns
        /// null for empty state.
        /// </summary>
        private MelleVexLoginOption ResolveCurrentWebPlayer(MelleVexAccountState state)
        {
            if (state == null || state.Options == null || state.Options.Count <= 0)
            {
                return null;
            }

            for (int i = 0; i < state.Options.Count; i++)
            {
                MelleVexLoginOption option = state.Options[i];
                if (option == null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(state.SelectedOpenId) && string.Equals(option.OpenId, state.SelectedOpenId, StringComparison.Ordinal))
                {
                    return option;
                }
            }

            return state.CurrentPlayer;
        }

        /// <summary>
        /// Refreshes the current player's per-server roles for the active auth. QQ auth takes the
        /// QQ path. MelleVex auth needs a current player and a phone, taken from the argument or
        /// else from the stored account state. Other platforms and invalid auth return without a
        /// query. Callers run it in busy actions and in a few UI-thread handlers. A failed query
        /// only logs and keeps the existing roles.
        /// </summary>
        private void RefreshCurrentWebPlayerRoles(string phone)
        {
            if (_launcherManager == null || _launcherManager.Auth == null || !_launcherManager.HasValidAuth)
            {
                return;
            }

            if (AuthPlatform.IsQqGame(_launcherManager.Auth.Platform))
            {
                RefreshCurrentQqWebPlayerRoles();
                return;
            }

            if (!AuthPlatform.IsMelleVex(_launcherManager.Auth.Platform))
            {
                return;
            }

            MelleVexLoginOption currentPlayer = ResolveCurrentWebPlayer(_launcherManager.MelleVexAccountState);
            if (currentPlayer == null || string.IsNullOrWhiteSpace(currentPlayer.OpenId))
            {
                return;
            }

            string resolvedPhone = (phone ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(resolvedPhone) && _launcherManager.MelleVexAccountState != null)
            {
                resolvedPhone = _launcherManager.MelleVexAccountState.Phone ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(resolvedPhone))
            {
                return;
            }

            MelleVexServerRolesQueryResult result = _xhAccountService.QueryOpenIdServerRoles(
                resolvedPhone,
                _launcherManager.Auth,
                currentPlayer.OpenId);

            if (!result.IsOk)
            {
                Logger.Warn("WebView 查询当前星辉角色失败: " + result.Msg);
                return;
            }

            ApplyServerRoles(currentPlayer, result);
        }

        /// <summary>
        /// Attaches the script request handler only when the launcher version yields a version
        /// folder name. The filter covers every URL in the Script context; OnWebResourceRequested
        /// then narrows it to the home app.js.
        /// </summary>
        private void ConfigureVersionedAppScriptRequests(CoreWebView2 core)
        {
            if (core == null || _versionedAppScriptRequestsConfigured)
            {
                return;
            }

            string versionDirectory = GetLauncherVersionDirectoryName();
            if (string.IsNullOrEmpty(versionDirectory))
            {
                Logger.Warn("未能解析启动器版本目录，跳过 app.js 版本资源加载。");
                return;
            }

            core.WebResourceRequested += OnWebResourceRequested;
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Script);
            _versionedAppScriptRequestsConfigured = true;
            Logger.Info("已启用 app.js 版本资源加载，优先目录: " + versionDirectory);
        }

        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                if (e == null || e.Request == null || string.IsNullOrWhiteSpace(e.Request.Uri))
                {
                    return;
                }

                if (!string.Equals(e.Request.Method, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                Uri requestUri;
                if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out requestUri))
                {
                    return;
                }

                if (_homeUsesVersionedWebDirectory || !IsHomeAppScriptRequest(requestUri))
                {
                    return;
                }

                string versionDirectory = GetLauncherVersionDirectoryName();
                if (string.IsNullOrEmpty(versionDirectory))
                {
                    return;
                }

                CoreWebView2WebResourceResponse response;
                if (TryCreateVersionedAppScriptResponse(requestUri, versionDirectory, out response))
                {
                    e.Response = response;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("app.js 版本资源加载失败，继续使用根目录 app.js: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the versioned URI relative to the request, so the version folder sits beside the
        /// requested app.js. File URIs read the local file and http(s) URIs download it; other
        /// schemes are left alone. The response carries no-cache headers so the browser cache does
        /// not serve an older script.
        /// </summary>
        private bool TryCreateVersionedAppScriptResponse(Uri requestUri, string versionDirectory,
            out CoreWebView2WebResourceResponse response)
        {
            response = null;
            if (requestUri == null || string.IsNullOrEmpty(versionDirectory) || _webView == null || _webView.CoreWebView2 == null)
            {
                return false;
            }

            Uri versionedUri = new Uri(requestUri, versionDirectory + "/" + AppScriptFileName);
            MemoryStream scriptStream;
            if (requestUri.IsFile)
            {
                if (!TryOpenLocalVersionedAppScript(requestUri, versionDirectory, out scriptStream))
                {
                    return false;
                }
            }
            else if (requestUri.Scheme == Uri.UriSchemeHttp || requestUri.Scheme == Uri.UriSchemeHttps)
            {
                if (!TryDownloadRemoteVersionedAppScript(versionedUri, out scriptStream))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            const string headers = "Content-Type: application/javascript; charset=utf-8\r\n" +
                                   "Cache-Control: no-cache, no-store, must-revalidate\r\n" +
                                   "Pragma: no-cache\r\n";
            response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                scriptStream,
                200,
                "OK",
                headers);
            Logger.Info("app.js 使用版本资源: " + versionedUri);
            return true;
        }

        /// <summary>
        /// Looks for the version folder beside the requested file and reads the script fully into
        /// memory. A missing file is logged and reported as false.
        /// </summary>
        private static bool TryOpenLocalVersionedAppScript(Uri requestUri, string versionDirectory, out MemoryStream scriptStream)
        {
            scriptStream = null;
            string localPath;
            try
            {
                localPath = requestUri.LocalPath;
            }
            catch (Exception ex)
            {
                Logger.Debug("读取本地版本化 app.js 路径失败: requestUri=" + requestUri + ", error=" + ex);
                return false;
            }

            string directory = Path.GetDirectoryName(localPath);
            if (string.IsNullOrEmpty(directory))
            {
                return false;
            }

            string versionedPath = Path.Combine(directory, versionDirectory, AppScriptFileName);
            if (!File.Exists(versionedPath))
            {
                Logger.Info("本地版本 app.js 不存在，回退根目录 app.js: " + versionedPath);
                return false;
            }

            byte[] bytes = File.ReadAllBytes(versionedPath);
            scriptStream = new MemoryStream(bytes);
            return true;
        }

        /// <summary>
        /// Downloads synchronously with the 5000 ms timeouts, accepting gzip or deflate with
        /// caching off. The body is copied into a MemoryStream rewound to position 0 for WebView2
        /// to read. A non-200 status or a WebException, which HttpWebRequest raises for HTTP error
        /// statuses, gives false; the error response is disposed after its status is logged. Other
        /// exceptions reach the caller's catch.
        /// </summary>
        private static bool TryDownloadRemoteVersionedAppScript(Uri versionedUri, out MemoryStream scriptStream)
        {
            scriptStream = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(versionedUri);
                request.Method = "GET";
                request.Timeout = VersionedAppScriptTimeoutMs;
                request.ReadWriteTimeout = VersionedAppScriptTimeoutMs;
                request.UserAgent = "GameLauncher/" + LauncherVersion.GetCurrent();
                request.Accept = "application/javascript, text/javascript, */*";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                request.Headers[HttpRequestHeader.CacheControl] = "no-cache, no-store, must-revalidate";
                request.Headers[HttpRequestHeader.Pragma] = "no-cache";

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                {
                    if (response.StatusCode != HttpStatusCode.OK || responseStream == null)
                    {
                        Logger.Info("远程版本 app.js 不可用，回退根目录 app.js: " + versionedUri + ", Status=" + (int)response.StatusCode);
                        return false;
                    }

                    MemoryStream buffer = new MemoryStream();
                    responseStream.CopyTo(buffer);
                    buffer.Position = 0;
                    scriptStream = buffer;
                    return true;
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    {
                        Logger.Info("远程版本 app.js 不可用，回退根目录 app.js: " + versionedUri + ", Status=" + (int)response.StatusCode);
                    }
                }
                else
                {
                    Logger.Warn("请求远程版本 app.js 失败，回退根目录 app.js: " + versionedUri + ", " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Stores the app.js location beside the home page: resolving 'app.js' against
        /// .../web/index.html gives .../web/app.js. An unparsable home URL clears it, and
        /// IsHomePageSource then rejects every command sender.
        /// </summary>
        private void RememberHomeAppScriptUri(string homeUrl)
        {
            Uri homeUri;
            if (!Uri.TryCreate(homeUrl, UriKind.Absolute, out homeUri))
            {
                _homeAppScriptUri = null;
                return;
            }

            _homeAppScriptUri = new Uri(homeUri, AppScriptFileName);
            Logger.Info("主界面 app.js 根资源: " + (_homeAppScriptUri == null ? null : _homeAppScriptUri.ToString()));
        }

        /// <summary>
        /// Exact match of the requested script against _homeAppScriptUri. For files the full local
        /// paths must match; for web URIs the host, port and path must match, case-insensitively.
        /// Query strings are ignored, so app.js?v=2 still matches.
        /// </summary>
        private bool IsHomeAppScriptRequest(Uri requestUri)
        {
            if (requestUri == null || _homeAppScriptUri == null)
            {
                return false;
            }

            if (!string.Equals(requestUri.Scheme, _homeAppScriptUri.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (requestUri.IsFile || _homeAppScriptUri.IsFile)
            {
                return requestUri.IsFile && _homeAppScriptUri.IsFile
                    && string.Equals(Path.GetFullPath(requestUri.LocalPath),
                        Path.GetFullPath(_homeAppScriptUri.LocalPath), StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(requestUri.Host, _homeAppScriptUri.Host, StringComparison.OrdinalIgnoreCase)
                && requestUri.Port == _homeAppScriptUri.Port
                && string.Equals(requestUri.AbsolutePath, _homeAppScriptUri.AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetLauncherVersionDirectoryName()
        {
            string version = LauncherVersion.GetCurrent();
            if (string.IsNullOrWhiteSpace(version))
            {
                return string.Empty;
            }

            string[] parts = version.Split('.');
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                int value;
                if (int.TryParse(parts[i], out value) && value >= 0)
                {
                    return value.ToString();
                }
            }

            return string.Empty;
        }

        private static string GetVersionedWebDirectoryName()
        {
            string version = LauncherVersion.GetCurrent();
            if (string.IsNullOrWhiteSpace(version))
            {
                return string.Empty;
            }

            const string prefix = "web_";
            string trimmed = version.Trim();
            System.Text.StringBuilder builder = new System.Text.StringBuilder(trimmed.Length);
            foreach (char c in trimmed)
            {
                builder.Append(char.IsLetterOrDigit(c) ? c : '_');
            }

            string normalized = builder.ToString().Trim('_');
            return string.IsNullOrEmpty(normalized) ? string.Empty : prefix + normalized;
        }

        /// <summary>
        /// Re-queries the MelleVex account list for the stored phone, keeping the selected OpenId
        /// as the preferred one. Runs only for valid MelleVex auth with a phone, and a failure is
        /// only logged here.
        /// </summary>
        private void RefreshMelleVexAccountStateForSelectedServer()
        {
            if (_launcherManager == null || _launcherManager.Auth == null
                || !_launcherManager.HasValidAuth
                || !AuthPlatform.IsMelleVex(_launcherManager.Auth.Platform))
            {
                return;
            }

            string phone = _launcherManager.MelleVexPhone ?? string.Empty;
            if (string.IsNullOrWhiteSpace(phone))
            {
                return;
            }

            string preferredOpenId = _launcherManager.MelleVexAccountState != null
                ? (_launcherManager.MelleVexAccountState.SelectedOpenId ?? string.Empty)
                : string.Empty;
            MelleVexAccountQueryResult queryResult = _launcherManager.RefreshMelleVexAccountState(phone, preferredOpenId);
            if (!queryResult.IsOk)
            {
                Logger.Warn("WebView 当前区服账号列表刷新失败: " + queryResult.Msg);
            }
        }

        /// <summary>
        /// For valid QQ auth, creates a new player entry (platform 3, selected, able to log in)
        /// whenever the auth OpenId differs from the cached one. It then fills the entry with
        /// server roles from the QQ query. A failed query leaves the entry without new roles and
        /// only logs.
        /// </summary>
        private void RefreshCurrentQqWebPlayerRoles()
        {
            if (_launcherManager == null || _launcherManager.Auth == null
                || !_launcherManager.HasValidAuth
                || !AuthPlatform.IsQqGame(_launcherManager.Auth.Platform)
                || string.IsNullOrWhiteSpace(_launcherManager.Auth.OpenId))
            {
                return;
            }

            AuthInfo auth = _launcherManager.Auth;
            if (_qqCurrentPlayer == null
                || !string.Equals(_qqCurrentPlayer.OpenId, auth.OpenId, StringComparison.Ordinal))
            {
                _qqCurrentPlayer = new MelleVexLoginOption
                {
                    OpenId = auth.OpenId,
                    CanonicalOpenId = auth.OpenId,
                    Platform = 3,
                    IsSelected = true,
                    CanLogin = true
                };
            }

            MelleVexServerRolesQueryResult result = _xhAccountService.QueryQqOpenIdServerRoles(auth);
            if (!result.IsOk)
            {
                Logger.Warn("WebView 查询当前 QQ 角色失败: " + result.Msg);
                return;
            }

            ApplyServerRoles(_qqCurrentPlayer, result);
            Logger.Info("WebView 当前 QQ 角色查询完成: roleCount=" + (_qqCurrentPlayer.ServerRoles != null ? _qqCurrentPlayer.ServerRoles.Count : 0)
                + ", roleName=" + (_qqCurrentPlayer.RoleName ?? string.Empty)
                + ", serverId=" + _qqCurrentPlayer.ServerId);
        }

        /// <summary>
        /// Copies query results into an option. With a selected server (id above 0), the option
        /// shows that server: its role if one exists, otherwise cleared role fields. Without one,
        /// it shows result.LastServerId when positive and the role chosen by
        /// ResolvePrimaryServerRole. ServerRoles is set to an empty list rather than null when the
        /// result has no roles. LastLoginTime is replaced only by a non-empty result value.
        /// </summary>
        private void ApplyServerRoles(MelleVexLoginOption option, MelleVexServerRolesQueryResult result)
        {
            if (option == null || result == null)
            {
                return;
            }

            option.ServerRoles = result.Roles ?? new System.Collections.Generic.List<MelleVexServerRoleOption>();
            option.LastLoginTime = string.IsNullOrEmpty(result.LastLoginTime) ? option.LastLoginTime : result.LastLoginTime;

            if (_launcherManager != null && _launcherManager.SelectedServer != null && _launcherManager.SelectedServer.Id > 0)
            {
                MelleVexServerRoleOption selectedRole = ResolveSelectedServerRole(option);
                option.ServerId = _launcherManager.SelectedServer.Id;
                if (selectedRole == null)
                {
                    option.HasRole = false;
                    option.PlayerId = 0;
                    option.RoleName = string.Empty;
                    option.RoleLevel = 0;
                    option.VipLevel = 0;
                    option.PlayerLastLoginTime = string.Empty;
                    option.LastLoginLocation = string.Empty;
                    return;
                }

                ApplyServerRole(option, selectedRole);
                return;
            }

            option.ServerId = result.LastServerId > 0 ? result.LastServerId : option.ServerId;

            MelleVexServerRoleOption primaryRole = ResolvePrimaryServerRole(option);
            if (primaryRole == null)
            {
                option.HasRole = false;
                option.PlayerId = 0;
                option.RoleName = string.Empty;
                option.RoleLevel = 0;
                option.VipLevel = 0;
                return;
            }

            ApplyServerRole(option, primaryRole);
        }

        /// <summary>
        /// Role details are copied only when the role has a character; otherwise name, levels, time
        /// and location are blanked. ServerId, HasRole and PlayerId are copied as they are.
        /// </summary>
        private static void ApplyServerRole(MelleVexLoginOption option, MelleVexServerRoleOption role)
        {
            if (option == null || role == null)
            {
                return;
            }

            option.ServerId = role.ServerId;
            option.HasRole = role.HasRole;
            option.PlayerId = role.PlayerId;
            option.RoleName = role.HasRole ? role.RoleName : string.Empty;
            option.RoleLevel = role.HasRole ? role.RoleLevel : 0;
            option.VipLevel = role.HasRole ? role.VipLevel : 0;
            option.PlayerLastLoginTime = role.HasRole ? role.LastLoginTime : string.Empty;
            option.LastLoginLocation = role.HasRole ? role.LastLoginLocation : string.Empty;
        }

        /// <summary>
        /// Priority: a last-played server with a character, then the first role with a character,
        /// then the first last-played server, then the first list entry. Example: roles [A no
        /// character, B character, C last without character] give B; if C also had a character, C
        /// would win.
        /// </summary>
        private static MelleVexServerRoleOption ResolvePrimaryServerRole(MelleVexLoginOption option)
        {
            if (option == null || option.ServerRoles == null || option.ServerRoles.Count <= 0)
            {
                return null;
            }

            MelleVexServerRoleOption firstLastServer = null;
            MelleVexServerRoleOption firstWithRole = null;
            for (int i = 0; i < option.ServerRoles.Count; i++)
            {
                MelleVexServerRoleOption role = option.ServerRoles[i];
                if (role == null)
                {
                    continue;
                }
                if (role.IsLastServer && role.HasRole)
                {
                    return role;
                }
                if (firstWithRole == null && role.HasRole)
                {
                    firstWithRole = role;
                }
                if (firstLastServer == null && role.IsLastServer)
                {
                    firstLastServer = role;
                }
            }

            return firstWithRole ?? firstLastServer ?? option.ServerRoles[0];
        }

        /// <summary>
        /// Keeps the last six characters visible: a 10-character OpenId becomes six asterisks
        /// followed by its last 6. An OpenId of six or fewer characters is returned unmasked.
        /// </summary>
        private static string MaskOpenId(string openid)
        {
            if (string.IsNullOrEmpty(openid) || openid.Length <= 6)
            {
                return openid ?? string.Empty;
            }
            return "******" + openid.Substring(openid.Length - 6);
        }

        /// <summary>
        /// Login page URL from the current profile, trimmed. Any error while reading the profile
        /// yields an empty string, which HandleOpenQqWebLogin reports as not configured.
        /// </summary>
        private static string ResolveQqWebLoginUrl()
        {
            try
            {
                ServerProfile profile = ServerProfileManager.Instance.CurrentProfile;
                if (profile != null && profile.QqWebLogin != null && !string.IsNullOrWhiteSpace(profile.QqWebLogin.Url))
                {
                    return profile.QqWebLogin.Url.Trim();
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Script injected into every document. Every 500 ms it reads window.openid and
        /// window.openkey; once both exist, it posts a qq_openkey_probe object with pf, pfkey, user
        /// IP and game frame URL, and posts again on each later tick. pf comes from window.get_pf,
        /// else the pf query parameter, else a fixed default. From the 8th tick (about 4 s) it
        /// calls GameAPI.ShowLoginDlg once, if that exists and no login_frame element is present,
        /// and reports the outcome as qq_openkey_log.
        /// </summary>
        private static string BuildQqTicketWatcherScript()
        {
            return @"
(function () {
  if (window.__gameLauncherQqTicketWatcherInstalled) return;
  window.__gameLauncherQqTicketWatcherInstalled = true;

  function post(type, payload) {
    try {
      payload = payload || {};
      payload.type = type;
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(payload);
      }
    } catch (_) {}
  }

  function getParam(url, name) {
    try {
      var q = '';
      var idx = url.indexOf('?');
      if (idx >= 0) q = url.substring(idx + 1);
      var hash = q.indexOf('#');
      if (hash >= 0) q = q.substring(0, hash);
      var parts = q.split('&');
      for (var i = 0; i < parts.length; i++) {
        var kv = parts[i].split('=');
        if (decodeURIComponent(kv[0] || '').toLowerCase() === name.toLowerCase()) {
          return decodeURIComponent((kv.slice(1).join('=') || '').replace(/\+/g, ' '));
        }
      }
    } catch (_) {}
    return '';
  }

  function getPf() {
    try {
      if (typeof window.get_pf === 'function') {
        var pf = window.get_pf();
        if (pf) return pf;
      }
    } catch (_) {}
    return getParam(location.href, 'pf') || 'qqgame-web';
  }

  function getFrameUrl() {
    var ids = ['iframe_app', 'app_frame', 'game_frame'];
    for (var i = 0; i < ids.length; i++) {
      var frame = document.getElementById(ids[i]);
      if (frame && frame.src) return frame.src;
    }
    var frames = document.getElementsByTagName('iframe');
    for (var j = 0; j < frames.length; j++) {
      if (frames[j].id !== 'login_frame' && frames[j].src) return frames[j].src;
    }
    return '';
  }

  function getUserIp(frameUrl) {
    return getParam(frameUrl, 'userip')
      || getParam(frameUrl, 'user_ip')
      || getParam(frameUrl, 'clientip')
      || getParam(frameUrl, 'client_ip')
      || getParam(location.href, 'userip')
      || getParam(location.href, 'user_ip')
      || getParam(location.href, 'clientip')
      || getParam(location.href, 'client_ip')
      || window.userip
      || window.user_ip
      || '';
  }

  var ticks = 0;
  var showLoginCalled = false;
  setInterval(function () {
    ticks++;
    var frameUrl = getFrameUrl();
    var openid = window.openid || '';
    var openkey = window.openkey || '';
    var pf = getPf();
    var pfkey = getParam(frameUrl, 'pfkey') || getParam(location.href, 'pfkey');
    var userip = getUserIp(frameUrl);

    if (openid && openkey) {
      post('qq_openkey_probe', {
        href: location.href,
        openid: openid,
        openkey: openkey,
        pf: pf,
        pfkey: pfkey,
        userip: userip,
        jumpUrl: frameUrl
      });
      return;
    }

    if (!showLoginCalled && ticks >= 8 && window.GameAPI && typeof window.GameAPI.ShowLoginDlg === 'function' && !document.getElementById('login_frame')) {
      showLoginCalled = true;
      try {
        window.GameAPI.ShowLoginDlg();
        post('qq_openkey_log', { message: '已自动调用 GameAPI.ShowLoginDlg()' });
      } catch (e) {
        post('qq_openkey_log', { message: '自动弹登录失败: ' + (e && e.message ? e.message : e) });
      }
    }
  }, 500);
})();";
        }

        /// <summary>
        /// Capture-phase keydown listener. It turns Ctrl with minus, plus/equals or 0 (main row or
        /// keypad, without Alt or Meta) into the string message
        /// 'webViewZoomShortcut:decrease|increase|reset' and stops the page from seeing the key.
        /// </summary>
        private static string BuildWebViewZoomShortcutScript()
        {
            return @"
(function () {
  if (window.__gameLauncherZoomShortcutInstalled) return;
  window.__gameLauncherZoomShortcutInstalled = true;

  window.addEventListener('keydown', function (event) {
    if (!event || !event.ctrlKey || event.altKey || event.metaKey) return;

    var key = event.key || '';
    var code = event.code || '';
    var action = '';
    if (key === '-' || key === '_' || code === 'Minus' || code === 'NumpadSubtract') {
      action = 'decrease';
    } else if (key === '+' || key === '=' || code === 'Equal' || code === 'NumpadAdd') {
      action = 'increase';
    } else if (key === '0' || code === 'Digit0' || code === 'Numpad0') {
      action = 'reset';
    }

    if (!action) return;

    event.preventDefault();
    event.stopImmediatePropagation();
    try {
      if (window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage('webViewZoomShortcut:' + action);
      }
    } catch (_) {}
  }, true);
})();";
        }

        /// <summary>
        /// Sends the launcher, local and remote versions and the update flag. Dropped before
        /// WebView2 setup finishes.
        /// </summary>
        private void SendVersionToWeb()
        {
            if (!_isInitialized) return;

            var versionObj = new
            {
                launcherVersion = LauncherVersion.GetCurrent(),
                local = _launcherManager.LocalVersion,
                remote = _launcherManager.RemoteVersion,
                needUpdate = _launcherManager.NeedUpdate
            };
            string json = _json.Serialize(versionObj);
            SendMessageToWeb("version", json);
        }

        /// <summary>
        /// Called on webReady. If config is already loaded, it resends config, version and busy
        /// state so a reloaded page catches up; before the first load it leaves that to
        /// TryStartInitialLoad. In both cases any held QQ login result is delivered.
        /// </summary>
        private void ReplayWebStateAfterReady()
        {
            if (!_isInitialized || !_webReady)
            {
                return;
            }

            if (_launcherManager.Config != null)
            {
                Logger.Info("Web 页面 ready，重新下发当前 Core 状态");
                SendConfigToWeb();
                SendVersionToWeb();
                SendMessageToWeb("busy", _isBusy ? "true" : "false");
            }
            else
            {
                Logger.Info("Web 页面 ready，但 Core 配置尚未加载，等待首次初始化流程");
            }

            FlushPendingQqWebLoginResult();
        }

        private void SendMessageToWeb(string type, string message)
        {
            SendMessageToWeb(type, message, true);
        }

        /// <summary>
        /// Dropped before WebView2 setup; otherwise runs on the UI thread. A ready page gets the
        /// message at once, and a page that is not ready gets it queued. Log messages, and any call
        /// with allowQueue false, are discarded while the page is not ready.
        /// </summary>
        private void SendMessageToWeb(string type, string message, bool allowQueue)
        {
            if (!_isInitialized) return;

            SafeInvoke(() =>
            {
                if (!_webReady)
                {
                    if (!allowQueue || string.Equals(type, "log", StringComparison.OrdinalIgnoreCase))
                        return;
                    lock (_pendingMessagesLock)
                    {
                        _pendingMessages.Add(new PendingWebMessage { Type = type, Message = message });
                    }
                    return;
                }
                SendMessageToWebCore(type, message);
            }, false);
        }

        /// <summary>
        /// Runs window.handleMessage('type', message) in the page. The message is serialized as a
        /// JSON string literal, so quotes and newlines in it are escaped. The type is inserted
        /// unescaped between single quotes, so it must not contain a quote. log and progress sends
        /// are not logged, since logging a log send would emit a new line and loop. The script task
        /// is not awaited, so only synchronous failures are caught.
        /// </summary>
        private void SendMessageToWebCore(string type, string message)
        {
            if (_webView == null || _webView.CoreWebView2 == null)
            {
                Logger.Warn("[SendWeb] CoreWebView2 不可用，跳过发送: type=" + type);
                return;
            }

            if (type != "log" && type != "progress")
            {
                Logger.Info("[SendWeb] type=" + type + ", msg=" + (message != null && message.Length > 200 ? message.Substring(0, 200) + "..." : message));
            }

            try
            {
                string script = string.Format("window.handleMessage('{0}', {1});",
                    type, _json.Serialize(message));
                _webView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _suppressLogForwarding);
                try
                {
                    Logger.Error("[SendWeb] 发送失败, type=" + type + ": " + ex.Message, ex);
                }
                finally
                {
                    Interlocked.Decrement(ref _suppressLogForwarding);
                }
            }
        }

        /// <summary>
        /// Copies and clears the queue under the lock, then sends outside the lock in the original
        /// order. A failed item is logged and the rest still go out.
        /// </summary>
        private void FlushPendingMessages()
        {
            System.Collections.Generic.List<PendingWebMessage> pending;
            lock (_pendingMessagesLock)
            {
                if (_pendingMessages.Count == 0) return;
                pending = new System.Collections.Generic.List<PendingWebMessage>(_pendingMessages);
                _pendingMessages.Clear();
            }

            Logger.Info("回放缓存 Web 消息: " + pending.Count + " 条");
            foreach (var m in pending)
            {
                try { SendMessageToWebCore(m.Type, m.Message); }
                catch (Exception ex) { Logger.Error("回放 Web 消息失败, type=" + m.Type, ex); }
            }
        }

        #endregion

        #region 更新进度回调

        /// <summary>
        /// Forwards update progress as JSON, converting speed from bytes to MiB per second; for
        /// example, 2,621,440 B/s becomes 2.5.
        /// </summary>
        private void OnUpdateProgressChanged(object sender, UpdateProgressEventArgs e)
        {
            if (!_isInitialized) return;

            var progressObj = new
            {
                file = e.CurrentFile,
                index = e.CurrentIndex,
                total = e.TotalFiles,
                fileProgress = e.FileProgress,
                overallProgress = e.OverallProgress,
                speedMb = e.SpeedBytesPerSecond / 1024.0 / 1024.0
            };
            string json = _json.Serialize(progressObj);
            SendMessageToWeb("progress", json);
        }

        /// <summary>
        /// Forwards status text from the update engine. A completion phrase also sends an empty
        /// progressComplete message.
        /// </summary>
        private void OnUpdateMessage(string message)
        {
            SendMessageToWeb("status", message);
            if (IsProgressCompleteMessage(message))
            {
                SendMessageToWeb("progressComplete", string.Empty);
            }
        }

        /// <summary>
        /// Switches between cached logins. 'qq' restores a copy of the last QQ auth if that auth is
        /// still valid, keeping _qqRuntimeAuth a separate object; 'phone' asks LauncherManager to
        /// restore the cached MelleVex auth. Each refreshes roles and config and answers
        /// authCardSwitchResult with code 0, or -1 with a reason. Other card names get no reply.
        /// </summary>
        private void HandleSwitchAuthCard(string param)
        {
            string normalized = (param ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "qq")
            {
                if (_qqRuntimeAuth != null && _qqRuntimeAuth.IsValid)
                {
                    _launcherManager.SetAuth(CloneAuthInfo(_qqRuntimeAuth));
                    RefreshCurrentWebPlayerRoles(string.Empty);
                    SendConfigToWeb();
                    SendMessageToWeb("authCardSwitchResult", _json.Serialize(new
                    {
                        code = 0,
                        card = "qq",
                        platform = AuthPlatform.QqGameCode,
                        authValid = _launcherManager.HasValidAuth
                    }));
                }
                else
                {
                    SendMessageToWeb("authCardSwitchResult", _json.Serialize(new
                    {
                        code = -1,
                        card = "qq",
                        msg = "当前没有可用的 QQ 登录态"
                    }));
                }
                return;
            }

            if (normalized == "phone")
            {
                string message;
                if (_launcherManager.TrySwitchToCachedMelleVexAuth(out message))
                {
                    RefreshCurrentWebPlayerRoles(_launcherManager.MelleVexPhone);
                    SendConfigToWeb();
                    SendMessageToWeb("authCardSwitchResult", _json.Serialize(new
                    {
                        code = 0,
                        card = "phone",
                        platform = AuthPlatform.MelleVexCode,
                        authValid = _launcherManager.HasValidAuth,
                        phone = _launcherManager.MelleVexPhone
                    }));
                }
                else
                {
                    SendMessageToWeb("authCardSwitchResult", _json.Serialize(new
                    {
                        code = -1,
                        card = "phone",
                        msg = message
                    }));
                }
            }
        }

        /// <summary>
        /// Same forwarding as OnUpdateMessage, applied to LauncherManager status text.
        /// </summary>
        private void OnStatusChanged(string status)
        {
            SendMessageToWeb("status", status);
            if (IsProgressCompleteMessage(status))
            {
                SendMessageToWeb("progressComplete", string.Empty);
            }
        }

        /// <summary>
        /// Forwards logger output to the page without queueing. Skipped while the page is not ready
        /// and while a send failure is being logged.
        /// </summary>
        private void OnLogEmitted(string line)
        {
            if (!_webReady)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref _suppressLogForwarding, 0, 0) != 0)
            {
                return;
            }

            SendMessageToWeb("log", line, false);
        }

        #endregion

        #region 工具方法

        /// <summary>
        /// Runs workerAction on the thread pool with a single-flight guard: if a job is already
        /// running, the new one is dropped with a warning, not queued. The page gets busy true
        /// before and busy false after. _isBusy is reset through BeginInvoke, so a new action can
        /// start only after that posted call runs. On failure, config is resent and the exception
        /// message is shown as an error.
        /// </summary>
        private void RunBusyAction(Action workerAction)
        {
            if (_isBusy)
            {
                Logger.Warn("[RunBusy] 已有后台任务在执行，跳过");
                return;
            }

            Logger.Info("[RunBusy] 开始后台任务...");
            _isBusy = true;
            SendMessageToWeb("busy", "true");

            ThreadPool.QueueUserWorkItem(_ =>
            {
                Exception failure = null;
                try
                {
                    workerAction();
                    Logger.Info("[RunBusy] 后台任务执行完成");
                }
                catch (Exception ex)
                {
                    failure = ex;
                    Logger.Error("[RunBusy] 后台任务失败: " + ex.Message, ex);
                }
                finally
                {
                    SafeInvoke(() =>
                    {
                        _isBusy = false;
                        SendMessageToWeb("busy", "false");

                        if (failure != null)
                        {
                            SendConfigToWeb();
                            SendMessageToWeb("error", "操作失败: " + failure.Message);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Ordinal match for the completion phrases the update engine reports (all files updated,
        /// game update finished, already latest) or the exact ready status.
        /// </summary>
        private static bool IsProgressCompleteMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return false;
            return message.IndexOf("所有文件更新完成", StringComparison.Ordinal) >= 0
                   || message.IndexOf("游戏更新完成", StringComparison.Ordinal) >= 0
                   || message.IndexOf("已是最新版本", StringComparison.Ordinal) >= 0
                   || string.Equals(message, "就绪", StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs the action on the UI thread: inline when already there, otherwise through Invoke
        /// when sync is true or BeginInvoke when it is false. Invoke errors during shutdown are
        /// swallowed, and nothing runs once the form is disposed.
        /// </summary>
        private void SafeInvoke(Action action, bool sync = false)
        {
            if (IsDisposed) return;

            if (InvokeRequired)
            {
                try
                {
                    if (sync)
                    {
                        Invoke(action);
                    }
                    else
                    {
                        BeginInvoke(action);
                    }
                }
                catch
                {
                    // 窗体正在关闭时可能抛出
                }
            }
            else
            {
                action();
            }
        }

        private static bool TryNormalizeNewsUrl(string rawUrl, out string normalized)
        {
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(rawUrl)) return false;

            string input = rawUrl.Trim();
            Uri uri;
            if (!Uri.TryCreate(input, UriKind.Absolute, out uri))
            {
                if (!Uri.TryCreate("http://" + input, UriKind.Absolute, out uri))
                    return false;
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            normalized = uri.AbsoluteUri;
            return true;
        }

        /// <summary>
        /// Form-style decode: '+' becomes a space before percent-decoding, so 'a+b%21' gives 'a
        /// b!'. If decoding fails, the input is returned unchanged.
        /// </summary>
        private static string SafeUrlDecode(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            try
            {
                return Uri.UnescapeDataString(value.Replace("+", " "));
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Cuts the value to maxLength characters and appends '...'. Null returns an empty string.
        /// </summary>
        private static string TruncateForLog(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }
            return value.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Accepts '1', '0', or true/false in any case. Anything else, including a missing setting,
        /// means off.
        /// </summary>
        private static bool IsEditViewModeEnabled()
        {
            string raw = ConfigurationManager.AppSettings["EditViewMode"];
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            raw = raw.Trim();
            if (string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(raw, "0", StringComparison.OrdinalIgnoreCase)) return false;

            bool boolValue;
            if (bool.TryParse(raw, out boolValue)) return boolValue;
            return false;
        }

        /// <summary>
        /// Modal folder picker. It starts at the current root only if that directory exists;
        /// cancelling or an empty choice returns false.
        /// </summary>
        private static bool TrySelectFolder(string currentRoot, out string selectedPath)
        {
            selectedPath = string.Empty;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "请选择游戏目录（例如 D:\\Games\\firerush）";
                dialog.ShowNewFolderButton = true;

                if (!string.IsNullOrWhiteSpace(currentRoot) && Directory.Exists(currentRoot))
                {
                    dialog.SelectedPath = currentRoot;
                }

                if (dialog.ShowDialog() != DialogResult.OK
                    || string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    return false;
                }

                selectedPath = dialog.SelectedPath;
                return true;
            }
        }

        /// <summary>
        /// Parses the URL-encoded JSON sent by settingsApply. Missing keys keep their defaults
        /// (empty root, no move, 100% zoom, WebView mode). Values may be typed or strings: zoom
        /// accepts 110 or '110', and the booleans accept true or 'true'. A present key with an
        /// unparsable value also keeps its default. Only a blank payload, failed decoding or
        /// non-object JSON return false.
        /// </summary>
        private bool TryParseSettingsPayload(
            string rawParam,
            out string gameRoot,
            out bool moveCurrentFiles,
            out int webViewZoomPercent,
            out bool nextLaunchMiniLauncher)
        {
            gameRoot = string.Empty;
            moveCurrentFiles = false;
            webViewZoomPercent = DefaultWebViewZoomPercent;
            nextLaunchMiniLauncher = false;

            if (string.IsNullOrWhiteSpace(rawParam))
            {
                return false;
            }

            string json;
            try
            {
                json = Uri.UnescapeDataString(rawParam);
            }
            catch (Exception ex)
            {
                Logger.Debug("设置参数 URL 解码失败: rawLength=" + rawParam.Length
                    + ", preview=" + TruncateForLog(rawParam, 256) + ", error=" + ex);
                return false;
            }

            System.Collections.Generic.Dictionary<string, object> args;
            try
            {
                args = _json.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                Logger.Debug("设置参数 JSON 解析失败: decodedLength=" + json.Length
                    + ", preview=" + TruncateForLog(json, 256) + ", error=" + ex);
                return false;
            }
            if (args == null)
            {
                return false;
            }

            object percentObj;
            if (args.TryGetValue("webViewZoomPercent", out percentObj))
            {
                if (percentObj is int)
                {
                    webViewZoomPercent = GameLauncher.Core.ConfigManager.NormalizeWebViewZoomPercent((int)percentObj);
                }
                else
                {
                    int parsedPercent;
                    if (int.TryParse(Convert.ToString(percentObj), out parsedPercent))
                    {
                        webViewZoomPercent = GameLauncher.Core.ConfigManager.NormalizeWebViewZoomPercent(parsedPercent);
                    }
                }
            }

            object gameRootObj;
            if (args.TryGetValue("gameRoot", out gameRootObj))
            {
                gameRoot = gameRootObj == null ? string.Empty : gameRootObj.ToString();
            }

            object moveObj;
            if (args.TryGetValue("moveCurrentFiles", out moveObj))
            {
                if (moveObj is bool)
                {
                    moveCurrentFiles = (bool)moveObj;
                }
                else
                {
                    bool parsedBool;
                    if (bool.TryParse(Convert.ToString(moveObj), out parsedBool))
                    {
                        moveCurrentFiles = parsedBool;
                    }
                }
            }

            object miniLauncherObj;
            if (args.TryGetValue("nextLaunchMiniLauncher", out miniLauncherObj))
            {
                if (miniLauncherObj is bool)
                {
                    nextLaunchMiniLauncher = (bool)miniLauncherObj;
                }
                else
                {
                    bool parsedMini;
                    if (bool.TryParse(Convert.ToString(miniLauncherObj), out parsedMini))
                    {
                        nextLaunchMiniLauncher = parsedMini;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the zoom from the loaded user settings, normalizes it and caches it. Without
        /// settings, the cached value is returned.
        /// </summary>
        private int GetWebViewZoomPercent()
        {
            if (_launcherManager != null && _launcherManager.Settings != null)
            {
                _currentWebViewZoomPercent = ConfigManager.NormalizeWebViewZoomPercent(
                    _launcherManager.Settings.WebViewZoomPercent);
            }
            return _currentWebViewZoomPercent;
        }

        /// <summary>
        /// Normalizes and caches the zoom, then saves it to user settings through a new
        /// ConfigManager. If LauncherManager has no settings object, a new UserSettings holding
        /// this zoom is saved. Finally it applies the value to the control.
        /// </summary>
        private void SaveWebViewZoomPercent(int percent)
        {
            int normalized = ConfigManager.NormalizeWebViewZoomPercent(percent);
            _currentWebViewZoomPercent = normalized;
            if (_launcherManager != null)
            {
                UserSettings settings = _launcherManager.Settings ?? new UserSettings();
                settings.WebViewZoomPercent = normalized;
                if (_launcherManager.Settings != null)
                {
                    _launcherManager.Settings.WebViewZoomPercent = normalized;
                }
                new ConfigManager().SaveUserSettings(settings);
            }
            ApplyWebViewZoom(normalized);
        }

        /// <summary>
        /// Caches the normalized percent, then sets the control's ZoomFactor to 1.0 synchronously
        /// on the UI thread. The stored percent therefore reaches the page only as
        /// webViewZoomPercent in the config message.
        /// </summary>
        private void ApplyWebViewZoom(int percent)
        {
            _currentWebViewZoomPercent = ConfigManager.NormalizeWebViewZoomPercent(percent);
            if (_webView == null)
            {
                return;
            }

            SafeInvoke(() =>
            {
                try
                {
                    _webView.ZoomFactor = 1.0;
                }
                catch (Exception ex)
                {
                    Logger.Warn("应用 WebView 缩放失败: " + ex.Message);
                }
            }, true);
        }

        /// <summary>
        /// Returns the window DPI as a percent of 96, never below 100: 144 DPI gives 150, 120 gives
        /// 125, and 96 or less gives 100. Off the UI thread it waits for the UI thread to compute
        /// the value. Before the window handle exists it reports 100.
        /// </summary>
        private int GetCurrentDpiPercent()
        {
            if (InvokeRequired)
            {
                int result = DefaultWebViewZoomPercent;
                SafeInvoke(() => { result = GetCurrentDpiPercent(); }, true);
                return result;
            }

            float dpi = DefaultDpi;
            try
            {
                if (IsHandleCreated)
                {
                    uint nativeDpi = GetDpiForWindow(Handle);
                    if (nativeDpi > 0)
                    {
                        dpi = nativeDpi;
                    }
                }
            }
            catch (EntryPointNotFoundException)
            {
                using (var graphics = CreateGraphics())
                {
                    dpi = graphics.DpiX;
                }
            }
            catch (DllNotFoundException)
            {
                using (var graphics = CreateGraphics())
                {
                    dpi = graphics.DpiX;
                }
            }

            return Math.Max(DefaultWebViewZoomPercent, (int)Math.Round(dpi * 100d / DefaultDpi));
        }

        /// <summary>
        /// Requests an SMS code in a busy action and returns the service's code and message as
        /// phoneSendCodeResult. An empty phone is answered with -1 at once.
        /// </summary>
        private void HandlePhoneSendCode(string phone)
        {
            if (string.IsNullOrEmpty(phone))
            {
                SendMessageToWeb("phoneSendCodeResult", _json.Serialize(new { code = -1, msg = "手机号为空" }));
                return;
            }
            RunBusyAction(() =>
            {
                var result = _xhService.SendSmsCode(phone.Trim());
                SendMessageToWeb("phoneSendCodeResult", _json.Serialize(new { code = result.Code, msg = result.Msg }));
            });
        }

        /// <summary>
        /// SMS login: decode the JSON {phone, code}, log in, verify the token, store the auth with
        /// Extra pid '50' and cache it for 72 hours, refresh the account list and roles, then
        /// resend config. The reply code is 0 only when the list refresh also succeeds; otherwise
        /// the list's error code is returned, with its message alone for the hardware mismatch
        /// code. The auth stays set even when the list refresh fails.
        /// </summary>
        private void HandlePhoneLogin(string param)
        {
            if (string.IsNullOrEmpty(param))
            {
                SendMessageToWeb("phoneLoginResult", _json.Serialize(new { code = -1, msg = "参数为空" }));
                return;
            }

            string json;
            try
            {
                json = Uri.UnescapeDataString(param);
            }
            catch
            {
                json = param;
            }

            System.Collections.Generic.Dictionary<string, object> args;
            try
            {
                args = _json.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
            }
            catch
            {
                SendMessageToWeb("phoneLoginResult", _json.Serialize(new { code = -1, msg = "参数解析失败" }));
                return;
            }
            if (args == null)
            {
                SendMessageToWeb("phoneLoginResult", _json.Serialize(new { code = -1, msg = "参数解析失败" }));
                return;
            }

            string phone = args.ContainsKey("phone") ? Convert.ToString(args["phone"]) : "";
            string code = args.ContainsKey("code") ? Convert.ToString(args["code"]) : "";
            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(code))
            {
                SendMessageToWeb("phoneLoginResult", _json.Serialize(new { code = -1, msg = "手机号或验证码为空" }));
                return;
            }

            RunBusyAction(() =>
            {
                var loginResult = _xhService.SmsLogin(phone.Trim(), code.Trim());
                if (!loginResult.IsOk)
                {
                    SendMessageToWeb("phoneLoginResult", _json.Serialize(new
                    {
                        code = loginResult.Code,
                        msg = loginResult.Msg
                    }));
                    return;
                }

                var verifyResult = _xhService.VerifyToken(loginResult.OpenId, loginResult.AccessToken);
                if (!verifyResult.IsOk)
                {
                    SendMessageToWeb("phoneLoginResult", _json.Serialize(new
                    {
                        code = verifyResult.Code,
                        msg = "Token校验失败: " + verifyResult.Msg
                    }));
                    return;
                }

                AuthInfo auth = new AuthInfo
                {
                    OpenId = loginResult.OpenId,
                    OpenKey = loginResult.AccessToken,
                    Platform = AuthPlatform.MelleVexCode,
                    UserInfoRaw = verifyResult.PlatformData
                };
                auth.Extra["pid"] = "50";
                _launcherManager.SetAuth(auth);
                _launcherManager.SaveMelleVexAuthCache(auth, TimeSpan.FromHours(72));

                MelleVexAccountQueryResult listResult =
                    _launcherManager.RefreshMelleVexAccountState(phone.Trim(), null);
                RefreshCurrentWebPlayerRoles(phone.Trim());
                SendConfigToWeb();
                SendMessageToWeb("phoneLoginResult", _json.Serialize(new
                {
                    code = listResult.IsOk ? 0 : listResult.Code,
                    msg = listResult.IsOk ? "登录成功" : (listResult.Code == MelleVexAccountService.HardwareMismatchCode ? listResult.Msg : "登录成功，账号列表刷新失败: " + listResult.Msg),
                    openId = _launcherManager.Auth != null ? _launcherManager.Auth.OpenId : loginResult.OpenId,
                    authValid = _launcherManager.HasValidAuth,
                    platform = AuthPlatform.MelleVexCode,
                    authExpireAtUtc = _launcherManager.MelleVexAuthExpireAtUtc,
                    phone = phone.Trim(),
                    accountListOk = listResult.IsOk
                }));
            });
        }

        /// <summary>
        /// Asks LauncherManager to switch to the target OpenId. Success counts only if the active
        /// auth now has exactly that OpenId; an OK result without that change reports that the
        /// target has no usable credentials.
        /// </summary>
        private void HandleMelleVexSwitchOpenId(string param)
        {
            if (string.IsNullOrWhiteSpace(param))
            {
                SendMessageToWeb("mellevexSwitchResult", _json.Serialize(new { code = -1, msg = "OpenID为空" }));
                return;
            }

            string targetOpenId;
            try
            {
                targetOpenId = Uri.UnescapeDataString(param);
            }
            catch
            {
                targetOpenId = param;
            }

            RunBusyAction(() =>
            {
                string currentOpenId = _launcherManager.Auth != null ? _launcherManager.Auth.OpenId : string.Empty;
                MelleVexAccountQueryResult result = _launcherManager.SubmitAndSwitchMelleVexOpenId(targetOpenId);
                RefreshCurrentWebPlayerRoles(string.Empty);
                bool success = result.IsOk
                    && _launcherManager.Auth != null
                    && string.Equals(_launcherManager.Auth.OpenId, targetOpenId, StringComparison.Ordinal);
                SendConfigToWeb();
                SendMessageToWeb("mellevexSwitchResult", _json.Serialize(new
                {
                    code = success ? 0 : -1,
                    msg = success ? "切换成功" : (result.IsOk ? "目标OpenID暂无可用登录凭证" : result.Msg),
                    openId = _launcherManager.Auth != null ? _launcherManager.Auth.OpenId : currentOpenId
                }));
            });
        }

        /// <summary>
        /// Re-queries the login options with an empty phone and no preferred OpenId, refreshes
        /// roles and config, and reports the result code together with the selected OpenId.
        /// </summary>
        private void HandleMelleVexRefreshLoginOptions()
        {
            RunBusyAction(() =>
            {
                MelleVexAccountQueryResult result = _launcherManager.RefreshMelleVexAccountState(string.Empty, null);

                RefreshCurrentWebPlayerRoles(string.Empty);
                SendConfigToWeb();
                SendMessageToWeb("mellevexLoginOptionsChanged", _json.Serialize(new
                {
                    code = result.Code,
                    msg = result.Msg,
                    selectedOpenId = _launcherManager.MelleVexAccountState != null ? _launcherManager.MelleVexAccountState.SelectedOpenId : string.Empty
                }));
            });
        }

        /// <summary>
        /// Opens the MelleVex web shop for the current player. It requires valid MelleVex auth, a
        /// selected server and a character on that server, and logs the URL with token values
        /// masked.
        /// </summary>
        private void HandleOpenMelleVexShop()
        {
            if (_launcherManager.Auth == null || !_launcherManager.HasValidAuth
                || !AuthPlatform.IsMelleVex(_launcherManager.Auth.Platform))
            {
                SendMessageToWeb("error", "请先完成星辉登录");
                return;
            }

            if (_launcherManager.SelectedServer == null)
            {
                SendMessageToWeb("error", "请先选择服务器");
                return;
            }

            MelleVexLoginOption currentPlayer = ResolveCurrentWebPlayer(_launcherManager.MelleVexAccountState);
            MelleVexServerRoleOption selectedRole = ResolveSelectedServerRole(currentPlayer);
            if (currentPlayer == null || selectedRole == null || !selectedRole.HasRole
                || string.IsNullOrWhiteSpace(currentPlayer.OpenId))
            {
                SendMessageToWeb("error", "请先选择当前区服的充值角色");
                return;
            }

            string shopUrl = LauncherExternalLinks.BuildMelleVexShopUrl(
                _launcherManager.Auth,
                _launcherManager.SelectedServer,
                currentPlayer.OpenId);

            try
            {
                OpenExternalUrl(shopUrl);
                Logger.Info("已打开星辉网页商城: " + MaskShopUrlForLog(shopUrl));
            }
            catch (Exception ex)
            {
                Logger.Error("打开星辉网页商城失败: " + MaskShopUrlForLog(shopUrl), ex);
                SendMessageToWeb("error", "打开星辉商城失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Async void. With forceFreshLogin it first clears QQ cookies and site storage. It then
        /// enters QQ mode, marks the page not ready and drops queued messages before navigating the
        /// main WebView to the profile's login URL. On failure it leaves QQ mode and replies -1;
        /// because the page is already marked not ready, that reply is queued.
        /// </summary>
        private async void HandleOpenQqWebLogin(bool forceFreshLogin)
        {
            if (!_isInitialized || _webView == null || _webView.CoreWebView2 == null)
            {
                SendMessageToWeb("qqWebLoginResult", _json.Serialize(new { code = -1, msg = "WebView 尚未初始化完成" }));
                return;
            }

            string loginUrl = ResolveQqWebLoginUrl();
            if (string.IsNullOrWhiteSpace(loginUrl))
            {
                SendMessageToWeb("qqWebLoginResult", _json.Serialize(new { code = -1, msg = "未配置 QQ 登录页地址" }));
                return;
            }

            try
            {
                if (forceFreshLogin)
                {
                    await ClearQqLoginStateAsync();
                }
                // QQ mode is set before Navigate so the login page's navigation events take the QQ
                // branches.
                _qqWebLoginMode = true;
                _webReady = false;
                lock (_pendingMessagesLock) _pendingMessages.Clear();
                Logger.Info((forceFreshLogin ? "在主 WebView 中打开 QQ Web 登录页（强制重新登录）: " : "在主 WebView 中打开 QQ Web 登录页: ") + loginUrl);
                _webView.CoreWebView2.Navigate(loginUrl);
            }
            catch (Exception ex)
            {
                Logger.Error("打开 QQ Web 登录页失败", ex);
                _qqWebLoginMode = false;
                SendMessageToWeb("qqWebLoginResult", _json.Serialize(new { code = -1, msg = "打开 QQ 登录页失败: " + ex.Message }));
            }
        }

        /// <summary>
        /// Handles the three commands allowed from the QQ login page. webLog is decoded and logged,
        /// qqWebLoginCancel returns home as a non-error, and qqWebLogin parses its parameter with
        /// the 'qqWebLogin:' prefix put back, then completes or fails the login.
        /// </summary>
        private void HandleQqWebLoginPageCommand(string command, string param)
        {
            if (string.Equals(command, "webLog", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(param))
                    Logger.Debug("[QQWeb] " + SafeUrlDecode(param));
                return;
            }

            if (string.Equals(command, "qqWebLoginCancel", StringComparison.OrdinalIgnoreCase))
            {
                ReturnFromQqWebLogin("已取消 QQ 登录", false);
                return;
            }

            if (string.Equals(command, "qqWebLogin", StringComparison.OrdinalIgnoreCase))
            {
                QqWebLoginResult loginResult;
                if (QqWebLoginForm.TryParseLoginResult("qqWebLogin:" + param, out loginResult))
                {
                    CompleteQqWebLogin(loginResult);
                }
                else
                {
                    Logger.Warn("QQ Web 登录票据解析失败: length=" + (param ?? string.Empty).Length);
                    ReturnFromQqWebLogin("QQ 登录票据解析失败", true);
                }
            }
        }

        /// <summary>
        /// Turns a ticket into QQ auth; OpenId and OpenKey are required. Extra gets pid '3', pf
        /// (default 'qqgame'), the platform code and, when present, pfkey, param and user IP, all
        /// trimmed. A copy goes to _qqRuntimeAuth before SetAuth. Roles are then refreshed
        /// synchronously on the calling thread, and the form returns home with a success payload.
        /// </summary>
        private void CompleteQqWebLogin(QqWebLoginResult result)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.OpenId) || string.IsNullOrWhiteSpace(result.OpenKey))
            {
                ReturnFromQqWebLogin("QQ 登录票据不完整", true);
                return;
            }

            AuthInfo auth = new AuthInfo
            {
                OpenId = result.OpenId,
                OpenKey = result.OpenKey,
                Platform = AuthPlatform.QqGameCode,
                UserInfoRaw = string.Empty
            };
            auth.Extra["pid"] = "3";
            auth.Extra["pf"] = string.IsNullOrWhiteSpace(result.Pf) ? "qqgame" : result.Pf.Trim();
            auth.Extra["platform"] = AuthPlatform.QqGameCode;

            if (!string.IsNullOrWhiteSpace(result.PfKey))
            {
                auth.Extra["pfkey"] = result.PfKey.Trim();
            }
            if (!string.IsNullOrWhiteSpace(result.Param))
            {
                auth.Extra["param"] = result.Param.Trim();
            }
            if (!string.IsNullOrWhiteSpace(result.UserIp))
            {
                auth.Extra["userip"] = result.UserIp.Trim();
            }

            _qqRuntimeAuth = CloneAuthInfo(auth);
            _launcherManager.SetAuth(auth);
            RefreshCurrentWebPlayerRoles(string.Empty);
            Logger.Info("QQ Web 登录后 Core 认证态: HasValidAuth=" + _launcherManager.HasValidAuth
                + ", AuthPlatform=" + (_launcherManager.Auth == null ? string.Empty : (_launcherManager.Auth.Platform ?? string.Empty))
                + ", SelectedServerId=" + (_launcherManager.SelectedServer != null ? _launcherManager.SelectedServer.Id : 0)
                + ", OwnedServerCount=" + (_launcherManager.OwnedServerIds != null ? new System.Collections.Generic.List<int>(_launcherManager.OwnedServerIds).Count : 0));
            Logger.Info("QQ Web 登录成功并已注入运行时认证: OpenId=" + MaskOpenId(result.OpenId)
                + ", Pf=" + auth.Extra["pf"]
                + ", HasPfKey=" + auth.Extra.ContainsKey("pfkey")
                + ", HasUserIp=" + auth.Extra.ContainsKey("userip"));
            ReturnFromQqWebLogin("QQ 登录成功", false, result, auth);
        }

        /// <summary>
        /// Field-by-field copy into a new AuthInfo, with the source Extra entries copied into the
        /// clone's own Extra. Later Extra changes on one object therefore do not affect the other.
        /// </summary>
        private static AuthInfo CloneAuthInfo(AuthInfo source)
        {
            if (source == null)
            {
                return null;
            }

            AuthInfo clone = new AuthInfo
            {
                OpenId = source.OpenId,
                OpenKey = source.OpenKey,
                Platform = source.Platform,
                UserInfoRaw = source.UserInfoRaw,
                RawCommandLine = source.RawCommandLine
            };

            if (source.Extra != null)
            {
                foreach (var pair in source.Extra)
                {
                    clone.Extra[pair.Key] = pair.Value;
                }
            }

            return clone;
        }

        private void ReturnFromQqWebLogin(string message, bool isError)
        {
            ReturnFromQqWebLogin(message, isError, null, null);
        }

        /// <summary>
        /// Queues the result payload. If a home URL resolves, it then navigates home with the page
        /// marked not ready, so the payload waits for the new page's webReady. QQ mode ends in both
        /// cases. Without CoreWebView2 or a home URL, the payload goes to the pending slot or the
        /// normal queue, depending on readiness.
        /// </summary>
        private void ReturnFromQqWebLogin(string message, bool isError, QqWebLoginResult result, AuthInfo auth)
        {
            string homeUrl = string.Empty;
            string homeError = string.Empty;
            bool canReturn = false;
            if (_webView != null && _webView.CoreWebView2 != null)
            {
                canReturn = TryResolveHomeUrl(out homeUrl, out homeError);
            }

            QueueQqWebLoginResult(CreateQqWebLoginResultPayload(message, isError, result, auth), canReturn);

            if (canReturn)
            {
                Logger.Info("QQ Web 登录结束，返回登录器页面。");
                _returningFromQqWebLogin = true;
                _webReady = false;
                RememberHomeAppScriptUri(homeUrl);
                _webView.CoreWebView2.Navigate(homeUrl);
            }

            _qqWebLoginMode = false;
        }

        /// <summary>
        /// Resets the fallback state, then builds the home URL. With an http(s) base it returns the
        /// versioned index.html under the base path plus the web_ folder name, and records the root
        /// index.html as fallback; without a version name it returns the root page. Example: base
        /// path /a/web with version 1.2.3 gives /a/web/web_1_2_3/index.html, falling back to
        /// /a/web/index.html. A base that is not http(s) is treated as a directory, and a missing
        /// index.html returns false with an error.
        /// </summary>
        private bool TryResolveHomeUrl(out string homeUrl, out string error)
        {
            homeUrl = string.Empty;
            error = string.Empty;
            _versionedHomeUrl = null;
            _fallbackHomeUrl = null;
            _homeVersionFallbackAttempted = false;
            _homeUsesVersionedWebDirectory = false;

            // Release 始终加载远程 Web 资源。
            string remoteWebResourceBase = ReleaseDefaultWebResourceBase;
            try
            {
                ServerProfile profile = ServerProfileManager.Instance.CurrentProfile;
                if (profile != null && !string.IsNullOrWhiteSpace(profile.WebResourceBase))
                {
                    string configuredBase = profile.WebResourceBase.Trim();
                    Uri configuredUri;
                    if (Uri.TryCreate(configuredBase, UriKind.Absolute, out configuredUri)
                        && (configuredUri.Scheme == Uri.UriSchemeHttp || configuredUri.Scheme == Uri.UriSchemeHttps))
                    {
                        remoteWebResourceBase = configuredBase;
                    }
                    else
                    {
                        Logger.Warn("Release 模式忽略非远程 WebResourceBase: " + configuredBase);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("读取 WebResourceBase 失败，使用默认远程 Web 资源: " + ex.Message);
            }

            Logger.Info("Release 模式使用远程 Web 资源: " + remoteWebResourceBase);

            Uri remoteBaseUri;
            if (Uri.TryCreate(remoteWebResourceBase, UriKind.Absolute, out remoteBaseUri)
                && (remoteBaseUri.Scheme == Uri.UriSchemeHttp || remoteBaseUri.Scheme == Uri.UriSchemeHttps))
            {
                // Relative resolution against a path without a trailing slash would replace its
                // last segment, so /a/web first becomes /a/web/.
                string basePath = EnsureTrailingSlash(remoteBaseUri.AbsolutePath);
                string remoteHomeUrl = new Uri(remoteBaseUri, basePath + "index.html").ToString();
                string versionedWebDirectory = GetVersionedWebDirectoryName();
                if (!string.IsNullOrEmpty(versionedWebDirectory))
                {
                    _versionedHomeUrl = new Uri(remoteBaseUri, basePath + versionedWebDirectory + "/index.html").ToString();
                    _fallbackHomeUrl = remoteHomeUrl;
                    homeUrl = _versionedHomeUrl;
                    _homeUsesVersionedWebDirectory = true;
                    Logger.Info("优先加载版本化 Web 目录首页: " + homeUrl + "，失败时回退: " + remoteHomeUrl);
                }
                else
                {
                    homeUrl = remoteHomeUrl;
                    Logger.Warn("未能解析启动器版本，使用根 Web 首页: " + homeUrl);
                }
                return true;
            }

            string baseDir = Path.IsPathRooted(remoteWebResourceBase) ? remoteWebResourceBase : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, remoteWebResourceBase);
            string rootIndexPath = Path.Combine(baseDir, "index.html");
            string versionedDirectory = GetVersionedWebDirectoryName();
            string versionedIndexPath = string.IsNullOrEmpty(versionedDirectory)
                ? string.Empty
                : Path.Combine(baseDir, versionedDirectory, "index.html");
            string indexPath = !string.IsNullOrEmpty(versionedIndexPath) && File.Exists(versionedIndexPath)
                ? versionedIndexPath
                : rootIndexPath;
            _homeUsesVersionedWebDirectory = !string.IsNullOrEmpty(versionedIndexPath)
                && string.Equals(indexPath, versionedIndexPath, StringComparison.OrdinalIgnoreCase);
            if (!string.Equals(indexPath, versionedIndexPath, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(versionedIndexPath))
            {
                Logger.Info("本地版本化 Web 目录首页不存在，回退根页面: " + versionedIndexPath);
            }
            if (!File.Exists(indexPath))
            {
                error = "未找到界面文件: " + indexPath;
                return false;
            }

            homeUrl = new Uri(indexPath).AbsoluteUri;
            return true;
        }

        /// <summary>
        /// Called from NavigationCompleted outside QQ mode. It acts only when the completed
        /// navigation targeted the versioned home URL and either failed or returned HTTP 400 or
        /// higher. It then marks the single fallback as used, resets readiness and the versioned
        /// flag, points app.js at the root and navigates to the root page. Otherwise it returns
        /// false and the caller logs the result normally.
        /// </summary>
        private bool TryFallbackVersionedHomeNavigation(CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e == null || _homeVersionFallbackAttempted || string.IsNullOrEmpty(_versionedHomeUrl)
                || string.IsNullOrEmpty(_fallbackHomeUrl) || _webView == null || _webView.CoreWebView2 == null)
            {
                return false;
            }

            Uri currentUri;
            Uri versionedUri;
            if (!Uri.TryCreate(_currentNavigationUrl, UriKind.Absolute, out currentUri)
                || !Uri.TryCreate(_versionedHomeUrl, UriKind.Absolute, out versionedUri)
                || !string.Equals(currentUri.AbsoluteUri, versionedUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The status check makes an HTTP error page count as a failure even when IsSuccess is
            // true.
            if (e.IsSuccess && e.HttpStatusCode < 400)
            {
                return false;
            }

            _homeVersionFallbackAttempted = true;
            _webReady = false;
            _homeUsesVersionedWebDirectory = false;
            RememberHomeAppScriptUri(_fallbackHomeUrl);
            Logger.Warn("版本化 Web 目录首页不可用，回退根页面: " + _versionedHomeUrl
                + ", status=" + e.HttpStatusCode + ", error=" + e.WebErrorStatus);
            _webView.CoreWebView2.Navigate(_fallbackHomeUrl);
            return true;
        }

        /// <summary>
        /// Returns '/' for empty input, otherwise the path ending in exactly one added or existing
        /// slash.
        /// </summary>
        private static string EnsureTrailingSlash(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "/";
            }
            return path.EndsWith("/", StringComparison.Ordinal) ? path : path + "/";
        }

        /// <summary>
        /// Deletes cookies whose domain contains qq.com for a fixed host list. It then clears all
        /// DOM storage and cookies of the WebView profile, which affects every site in it,
        /// including the launcher's own pages. Each step logs and continues on failure, so the
        /// login page still opens.
        /// </summary>
        private async System.Threading.Tasks.Task ClearQqLoginStateAsync()
        {
            if (_webView == null || _webView.CoreWebView2 == null)
            {
                return;
            }

            try
            {
                CoreWebView2 core = _webView.CoreWebView2;
                CoreWebView2CookieManager cookieManager = core.CookieManager;
                string[] hosts = new[]
                {
                    "https://qq.com/",
                    "https://ptlogin2.qq.com/",
                    "https://xui.ptlogin2.qq.com/",
                    "https://minigame.qq.com/",
                    "https://qqgame.qq.com/",
                    "https://qqgameplatcdn.qq.com/"
                };

                for (int i = 0; i < hosts.Length; i++)
                {
                    try
                    {
                        var cookies = await cookieManager.GetCookiesAsync(hosts[i]);
                        foreach (var cookie in cookies)
                        {
                            if ((cookie.Domain ?? string.Empty).IndexOf("qq.com", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            cookieManager.DeleteCookie(cookie);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("读取 QQ 登录 Cookie 失败(" + hosts[i] + "): " + ex.Message);
                    }
                }

                try
                {
                    await core.Profile.ClearBrowsingDataAsync(
                        CoreWebView2BrowsingDataKinds.AllDomStorage
                        | CoreWebView2BrowsingDataKinds.Cookies);
                }
                catch (Exception ex)
                {
                    Logger.Warn("清理 QQ 登录浏览数据失败: " + ex.Message);
                }

                Logger.Info("已准备全新 QQ 登录态，将重新拉起官方登录框。");
            }
            catch (Exception ex)
            {
                Logger.Warn("准备全新 QQ 登录态失败: " + ex.Message);
            }
        }

        /// <summary>
        /// The success payload (code 0) carries the OpenId, the platform, pf as pfApiVer, and
        /// whether a pfkey exists. Otherwise the code is -1 for errors and 1 for non-error endings
        /// such as a cancel.
        /// </summary>
        private object CreateQqWebLoginResultPayload(string message, bool isError, QqWebLoginResult result, AuthInfo auth)
        {
            if (result != null && auth != null)
            {
                return new
                {
                    code = 0,
                    msg = message,
                    openId = result.OpenId,
                    platform = auth.Platform,
                    pfApiVer = auth.Extra["pf"],
                    hasPfKey = auth.Extra.ContainsKey("pfkey"),
                    authValid = _launcherManager.HasValidAuth
                };
            }

            return new
            {
                code = isError ? -1 : 1,
                msg = message
            };
        }

        /// <summary>
        /// When the caller will navigate home, or the page is not ready, the result goes into a
        /// single slot that a later result overwrites; FlushPendingQqWebLoginResult delivers it
        /// after webReady. Otherwise it joins the normal message queue.
        /// </summary>
        private void QueueQqWebLoginResult(object result, bool waitForHomeReady)
        {
            string json = _json.Serialize(result);
            lock (_pendingMessagesLock)
            {
                if (waitForHomeReady || !_webReady)
                {
                    _pendingQqWebLoginResultJson = json;
                    Logger.Info("QQ 登录结果已挂起，等待首页 ready 后发送: waitForHomeReady="
                        + waitForHomeReady + ", webReady=" + _webReady + ", payload=" + json);
                }
                else
                {
                    Logger.Info("QQ 登录结果加入普通待发送队列: " + json);
                    _pendingMessages.Add(new PendingWebMessage { Type = "qqWebLoginResult", Message = json });
                }
            }
        }

        /// <summary>
        /// Takes the held result under the lock and clears the slot, so the result is delivered
        /// once. Sending it also ends the return-from-login phase.
        /// </summary>
        private void FlushPendingQqWebLoginResult()
        {
            string pending;
            lock (_pendingMessagesLock)
            {
                pending = _pendingQqWebLoginResultJson;
                _pendingQqWebLoginResultJson = string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(pending))
            {
                _returningFromQqWebLogin = false;
                Logger.Info("发送挂起的 QQ 登录结果到 Web: " + pending);
                SendMessageToWeb("qqWebLoginResult", pending);
            }
            else
            {
                Logger.Info("没有挂起的 QQ 登录结果需要发送");
            }
        }

        /// <summary>
        /// Creates a payment order for the selected server, which requires valid MelleVex auth. The
        /// decoded JSON supplies roleId, productId, quantity and payment, and a missing or
        /// non-numeric quantity becomes 0. The service call runs in a busy action, and its fields
        /// go to the page unchanged as chargeOrderResult.
        /// </summary>
        private void HandleChargeCreateOrder(string param)
        {
            if (string.IsNullOrWhiteSpace(param))
            {
                SendMessageToWeb("chargeOrderResult", _json.Serialize(new { code = -1, msg = "参数为空" }));
                return;
            }

            if (_launcherManager.Auth == null || !_launcherManager.HasValidAuth
                || !AuthPlatform.IsMelleVex(_launcherManager.Auth.Platform))
            {
                SendMessageToWeb("chargeOrderResult", _json.Serialize(new { code = -1, msg = "请先完成星辉登录" }));
                return;
            }

            if (_launcherManager.SelectedServer == null)
            {
                SendMessageToWeb("chargeOrderResult", _json.Serialize(new { code = -1, msg = "请先选择服务器" }));
                return;
            }

            string json;
            try
            {
                json = Uri.UnescapeDataString(param);
            }
            catch
            {
                json = param;
            }

            System.Collections.Generic.Dictionary<string, object> args;
            try
            {
                args = _json.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
            }
            catch
            {
                SendMessageToWeb("chargeOrderResult", _json.Serialize(new { code = -1, msg = "参数解析失败" }));
                return;
            }
            if (args == null)
            {
                SendMessageToWeb("chargeOrderResult", _json.Serialize(new { code = -1, msg = "参数解析失败" }));
                return;
            }

            XhChargeOrderRequest request = new XhChargeOrderRequest
            {
                RoleId = ReadStringArg(args, "roleId"),
                ProductId = ReadStringArg(args, "productId"),
                Quantity = ReadIntArg(args, "quantity"),
                Payment = ReadStringArg(args, "payment")
            };

            RunBusyAction(() =>
            {
                XhChargeOrderResult result = _xhPaymentService.CreateOrder(
                    _launcherManager.Auth,
                    _launcherManager.SelectedServer,
                    request);
                SendMessageToWeb("chargeOrderResult", _json.Serialize(new
                {
                    code = result.Code,
                    msg = result.Msg,
                    appTransNo = result.AppTransNo,
                    transNo = result.TransNo,
                    content = result.Content,
                    qrCodeUrl = result.QrCodeUrl,
                    timeExpire = result.TimeExpire,
                    queryUrl = result.QueryUrl,
                    paymentType = result.PaymentType,
                    pfApiVer = result.PfApiVer,
                    appAttach = result.AppAttach,
                    productId = result.ProductId,
                    productName = result.ProductName,
                    quantity = result.Quantity,
                    payAmt = result.PayAmt,
                    gold = result.Gold
                }));
            });
        }

        /// <summary>
        /// Accepts only the tiers 1, 10, 100 or 1000. It requires valid QQ auth and a selected
        /// server, then opens the URL built by LauncherExternalLinks through the shell.
        /// </summary>
        private void HandleOpenQqGamePurchase(string param)
        {
            int tier;
            if (!int.TryParse(param, out tier)
                || (tier != 1 && tier != 10 && tier != 100 && tier != 1000))
            {
                SendMessageToWeb("error", "充值档位无效");
                return;
            }

            if (_launcherManager.Auth == null || !_launcherManager.HasValidAuth
                || !AuthPlatform.IsQqGame(_launcherManager.Auth.Platform))
            {
                SendMessageToWeb("error", "请先完成 QQ 游戏登录");
                return;
            }

            if (_launcherManager.SelectedServer == null)
            {
                SendMessageToWeb("error", "请先选择服务器");
                return;
            }

            string purchaseUrl = LauncherExternalLinks.BuildQqGamePurchaseUrl(
                _launcherManager.Auth,
                _launcherManager.SelectedServer,
                tier);
            if (string.IsNullOrWhiteSpace(purchaseUrl))
            {
                SendMessageToWeb("error", "充值地址生成失败");
                return;
            }

            try
            {
                OpenExternalUrl(purchaseUrl);
                Logger.Info("已打开 QQ 游戏充值地址: 档位=" + tier + " Host=qqgameplatcdn.qq.com");
            }
            catch (Exception ex)
            {
                Logger.Error("打开 QQ 游戏充值地址失败", ex);
                SendMessageToWeb("error", "打开充值页面失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Missing keys and null values give an empty string. Other values go through
        /// Convert.ToString, so the number 5 becomes '5'.
        /// </summary>
        private static string ReadStringArg(System.Collections.Generic.Dictionary<string, object> args, string key)
        {
            object value;
            if (args == null || !args.TryGetValue(key, out value) || value == null)
            {
                return string.Empty;
            }
            return Convert.ToString(value) ?? string.Empty;
        }

        /// <summary>
        /// Parses the string form of the value. Missing or non-integer values, such as 2.5 or 'x',
        /// give 0.
        /// </summary>
        private static int ReadIntArg(System.Collections.Generic.Dictionary<string, object> args, string key)
        {
            int number;
            return int.TryParse(ReadStringArg(args, key), out number) ? number : 0;
        }

        /// <summary>
        /// Shell execution opens the URL with the user's default handler for its scheme.
        /// </summary>
        private static void OpenExternalUrl(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Opens the game root in Explorer after checking that it is set and exists.
        /// </summary>
        private void HandleOpenGameDirectory()
        {
            string targetPath = _launcherManager != null ? _launcherManager.GameRoot : string.Empty;
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                SendMessageToWeb("error", "游戏目录尚未设置");
                return;
            }

            if (!Directory.Exists(targetPath))
            {
                SendMessageToWeb("error", "游戏目录不存在: " + targetPath);
                return;
            }

            try
            {
                Process.Start("explorer.exe", targetPath);
                Logger.Info("已打开游戏目录: " + targetPath);
            }
            catch (Exception ex)
            {
                Logger.Error("打开游戏目录失败: " + targetPath, ex);
                SendMessageToWeb("error", "打开游戏目录失败: " + ex.Message);
            }
        }

        /// <summary>
        /// DesktopShortcutHelper chooses the shortcut path. Both success and failure are reported
        /// to the page and the log.
        /// </summary>
        private void HandleCreateDesktopShortcut()
        {
            string createdPath;
            string error;
            if (DesktopShortcutHelper.TryEnsureShortcut(out createdPath, out error))
            {
                Logger.Info("已创建桌面快捷方式: " + createdPath);
                SendMessageToWeb("status", "桌面快捷方式已创建");
            }
            else
            {
                Logger.Error("创建桌面快捷方式失败: " + error);
                SendMessageToWeb("error", "创建桌面快捷方式失败: " + error);
            }
        }

        /// <summary>
        /// If the game root is not yet a Defender path exclusion, writes a .reg file for it into
        /// the config directory and opens Explorer with that file selected, leaving the import to
        /// the user. The path is made absolute with no trailing backslash so it matches registry
        /// value names. Backslashes are doubled as .reg string syntax requires, so D:\Games becomes
        /// D:\\Games. The file is written as UTF-16, the encoding used by version 5.00 .reg files.
        /// </summary>
        private void HandleAddDefenderExclusion()
        {
            try
            {
                string targetPath = _launcherManager != null ? _launcherManager.GameRoot : string.Empty;
                if (string.IsNullOrWhiteSpace(targetPath))
                {
                    SendMessageToWeb("error", "游戏目录尚未设置，无法生成 Defender 排除项。");
                    return;
                }

                targetPath = Path.GetFullPath(targetPath).TrimEnd('\\');

                if (IsDirectoryExcluded(targetPath))
                {
                    MessageBox.Show(
                        "当前游戏目录已在 Windows Defender 排除列表中，无需进一步操作。",
                        "提示",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    SendMessageToWeb("status", "当前游戏目录已在排除列表中");
                    return;
                }

                // 生成双击可导入的注册表文件（需要管理员权限才能写入 HKLM）
                Directory.CreateDirectory(AppPaths.ConfigDirectory);
                string regPath = Path.Combine(AppPaths.ConfigDirectory, "双击导入排除目录.reg");
                string escaped = targetPath.Replace("\\", "\\\\");
                string regContent = "Windows Registry Editor Version 5.00\r\n\r\n"
                    + "[HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows Defender\\Exclusions\\Paths]\r\n"
                    + "\"" + escaped + "\"=dword:00000000\r\n";
                File.WriteAllText(regPath, regContent, System.Text.Encoding.Unicode);

                SendMessageToWeb("status", "已生成游戏目录排除注册表文件，请双击导入。");
                Process.Start("explorer.exe", "/select,\"" + regPath + "\"");
            }
            catch (Exception ex)
            {
                Logger.Error("生成排除误报注册表文件失败", ex);
                SendMessageToWeb("error", "生成失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves a fixed folder under the user's Documents folder to a full path and deletes it
        /// recursively. A missing folder is reported as having nothing to delete.
        /// </summary>
        private void HandleDeleteHallVersion()
        {
            string documentsRoot = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (string.IsNullOrWhiteSpace(documentsRoot))
            {
                SendMessageToWeb("error", "无法定位用户文档目录。");
                return;
            }

            string hallPath;
            try
            {
                hallPath = Path.GetFullPath(Path.Combine(documentsRoot, "firerush"));
            }
            catch (Exception ex)
            {
                Logger.Error("解析大厅版目录失败", ex);
                SendMessageToWeb("error", "无法定位大厅版目录: " + ex.Message);
                return;
            }

            if (!Directory.Exists(hallPath))
            {
                Logger.Info("大厅版目录不存在，无需删除: " + hallPath);
                SendMessageToWeb("status", "大厅版目录不存在，无需删除");
                return;
            }

            try
            {
                Directory.Delete(hallPath, true);
                Logger.Info("已删除大厅版目录: " + hallPath);
                SendMessageToWeb("status", "大厅版枪林弹雨已删除");
            }
            catch (Exception ex)
            {
                Logger.Error("删除大厅版目录失败: " + hallPath, ex);
                SendMessageToWeb("error", "删除大厅版失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks for a value named exactly like the directory under the Defender path exclusions
        /// key; registry value names compare without case. Any read error, such as missing access
        /// rights, returns false.
        /// </summary>
        private static bool IsDirectoryExcluded(string directory)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows Defender\Exclusions\Paths"))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    return key.GetValue(directory) != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the values of token and access_token query parameters with *** for logging and
        /// keeps the other parameters. Example: ?id=1&amp;token=abc becomes ?id=1&amp;token=***.
        /// URLs that do not parse, or have no query, are returned as given.
        /// </summary>
        private static string MaskShopUrlForLog(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return url;
            }

            string query = uri.Query;
            if (string.IsNullOrEmpty(query))
            {
                return url;
            }

            string[] parts = query.TrimStart('?').Split('&');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                int idx = part.IndexOf('=');
                string key = idx >= 0 ? part.Substring(0, idx) : part;
                string decodedKey;
                try
                {
                    decodedKey = Uri.UnescapeDataString(key);
                }
                catch
                {
                    decodedKey = key;
                }

                if (string.Equals(decodedKey, "token", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(decodedKey, "access_token", StringComparison.OrdinalIgnoreCase))
                {
                    parts[i] = key + "=***";
                }
            }

            return url.Substring(0, url.Length - query.Length) + "?" + string.Join("&", parts);
        }

        #endregion

        /// <summary>
        /// Undoes the registrations made in the constructor and disposes the WebView before the
        /// base form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Program.UnregisterWebLauncherForm(this);
                Logger.LogEmitted -= OnLogEmitted;
                if (_launcherManager != null)
                {
                    _launcherManager.UpdateProgressChanged -= OnUpdateProgressChanged;
                    _launcherManager.UpdateMessage -= OnUpdateMessage;
                    _launcherManager.StatusChanged -= OnStatusChanged;
                }
                if (_webView != null)
                {
                    _webView.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Application-wide key filter that lets zoom shortcuts work while focus is anywhere inside
        /// this form, including the browser's child window.
        /// </summary>
        private sealed class WebViewKeyboardMessageFilter : IMessageFilter
        {
            private const int WmKeyDown = 0x0100;
            private const int WmSysKeyDown = 0x0104;

            private readonly WebLauncherForm _owner;

            public WebViewKeyboardMessageFilter(WebLauncherForm owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Looks only at key-down messages while the form contains focus. The key data combines
            /// the current modifier state with the virtual-key code from the low 16 bits of wParam,
            /// so Ctrl with the minus key yields Control|OemMinus. Returning true consumes the
            /// message, so neither WinForms nor the browser sees it.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                if (_owner == null || !_owner.ContainsFocus)
                {
                    return false;
                }

                if (m.Msg != WmKeyDown && m.Msg != WmSysKeyDown)
                {
                    return false;
                }

                Keys keyData = Control.ModifierKeys | (Keys)(m.WParam.ToInt32() & 0xFFFF);
                return _owner.TryHandleWebViewZoomShortcut(keyData);
            }
        }
    }
}
