/*
 * Main launcher window that loads the launcher configuration, works out the game directory and
 * server, compares local and remote versions, runs updates, handles the MelleVex SMS login and
 * OpenID switching, and starts the game process, hiding itself until the game exits. Slow work
 * runs on thread-pool threads, either through RunBusyAction or through the phone handlers, which
 * set _isBusy themselves. Results come back to the UI thread through SafeInvoke. The fields
 * _config, _settings, _auth, _selectedServer, _gameRoot and the version fields are shared by
 * worker and UI code. LoadConfigInternal has to run before CheckAndMaybeUpdateInternal or any
 * server or account action, because those read what it fills in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GameLauncher.Core;
using GameLauncher.Models;
using GameLauncher.Utils;

namespace GameLauncher.Forms
{
    /// <summary>
    /// 经典 WinForms 登录器主窗体。
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// The services are created once in the constructor and live as long as the form. The game
        /// location manager gets the same ConfigManager instance, so both work from the same
        /// configuration source.
        /// </summary>
        private readonly ConfigManager _configManager;
        private readonly GameLocationManager _gameLocationManager;
        private readonly VersionManager _versionManager;
        private readonly UpdateManager _updateManager;
        private readonly AuthManager _authManager;
        private readonly GameProcessLauncher _gameProcessLauncher;
        private readonly MelleVexAccountService _xhAccountService;

        /// <summary>
        /// These stay null until LoadConfigInternal runs. That is why most handlers refuse to act,
        /// or disable their buttons, while _config is null.
        /// </summary>
        private LauncherConfig _config;
        private UserSettings _settings;
        private AuthInfo _auth;
        private ServerInfo _selectedServer;
        /// <summary>
        /// Set when BtnStartOnClick launches the game, and released and nulled in
        /// GameProcessOnExited. While it is set, the form is hidden.
        /// </summary>
        private Process _gameProcess;
        private string _gameRoot;

        /// <summary>
        /// Both start at "0" so the version label reads zero on both sides before any load.
        /// RefreshVersionState overwrites them, and _needUpdate is VersionManager's comparison of
        /// the two.
        /// </summary>
        private string _localVersion = "0";
        private string _remoteVersion = "0";
        private bool _needUpdate;
        /// <summary>
        /// Becomes true when the user picks a server in the combo, and is reset by each config
        /// load. While it is false, RefreshMelleVexAccountStateInternal may move the selection to
        /// the server of the account's current player.
        /// </summary>
        private bool _hasExplicitServerSelection;
        /// <summary>
        /// A value of -1 means no legacy patch has been loaded for any server. A server change or a
        /// reload sets it back to -1 and nulls _serverPatchVersion, so the next version check loads
        /// the patch again.
        /// </summary>
        private int _legacyPatchServerId = -1;
        private string _serverPatchVersion;
        /// <summary>
        /// _isBusy blocks a second background action and disables most buttons. _isUpdating is read
        /// by the closing handler to ask for confirmation before quitting during an update.
        /// </summary>
        private bool _isBusy;
        private bool _isUpdating;
        /// <summary>
        /// Set while the server or OpenID combo is refilled in code, so that the
        /// SelectedIndexChanged handlers ignore changes the user did not make.
        /// </summary>
        private bool _bindingServers;
        private bool _bindingMelleVexOpenIds;
        /// <summary>
        /// Fires every 1000 ms once started, counting _phoneCodeRetryRemainingSeconds down to zero.
        /// While that count is positive, the send-code button is disabled.
        /// </summary>
        private readonly System.Windows.Forms.Timer _phoneCodeTimer;
        private int _phoneCodeRetryRemainingSeconds;
        /// <summary>
        /// Shown only by a Shift plus right-click on the start button. It is created in code and
        /// not by the designer.
        /// </summary>
        private readonly ContextMenuStrip _startDebugMenu;
        /// <summary>
        /// Holds the result of the last successful account query. It is replaced whole, never
        /// merged, and ClearMelleVexRuntimeAuth resets it to an empty state.
        /// </summary>
        private MelleVexAccountState _xhAccountState = new MelleVexAccountState();
        private readonly MelleVexAuthService _xhService = new MelleVexAuthService();
        private readonly MelleVexPaymentService _xhPaymentService = new MelleVexPaymentService();
        /// <summary>
        /// Added to the current UTC time each time a login is cached. A login cached at 08:00 UTC
        /// on one day therefore expires at 08:00 UTC three days later.
        /// </summary>
        private static readonly TimeSpan MelleVexAuthCacheDuration = TimeSpan.FromHours(72);

        public MainForm()
        {
            // Registration runs before anything else, so Program knows this form even if a later
            // step in the constructor throws.
            Program.RegisterMainForm(this);

            _configManager = new ConfigManager();
            _gameLocationManager = new GameLocationManager(_configManager);
            _versionManager = new VersionManager();
            _updateManager = new UpdateManager();
            _authManager = new AuthManager();
            _gameProcessLauncher = new GameProcessLauncher();
            _xhAccountService = new MelleVexAccountService();

            // Services are built before InitializeComponent because the designer wires event
            // handlers that read them. The charge button is hidden right after the controls exist,
            // and RefreshButtonState hides it again every time it runs.
            InitializeComponent();
            HideWinFormsChargeEntry();

            // The cooldown timer is a WinForms timer, so Tick runs on the UI thread and can update
            // the controls directly.
            _phoneCodeTimer = new System.Windows.Forms.Timer();
            _phoneCodeTimer.Interval = 1000;
            _phoneCodeTimer.Tick += PhoneCodeTimerOnTick;

            _startDebugMenu = new ContextMenuStrip();
            _btnStart.MouseUp += BtnStartOnMouseUp;

            // The handlers are attached before the first Logger calls below, so the startup lines
            // are emitted after the log box is already listening.
            _updateManager.ProgressChanged += UpdateManagerOnProgressChanged;
            _updateManager.Message += UpdateManagerOnMessage;
            Logger.LogEmitted += LoggerOnLogEmitted;

            Logger.Info("WinForms 日志已连接，启动器版本: " + LauncherVersion.GetCurrent());
            Logger.LogRuntimePaths("WinForms日志连接");

            // The phone panel starts with a neutral hint, and the send and login buttons start
            // disabled until the inputs are valid.
            SetPhoneAuthHint("请输入手机号并获取短信验证码", false);
            RefreshPhoneAuthState();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unhooking the static Logger event and the manager events stops them from calling
            // into this closed form. SafeInvoke still drops any call that arrives after disposal.
            Program.UnregisterMainForm(this);
            _btnStart.MouseUp -= BtnStartOnMouseUp;
            if (_phoneCodeTimer != null)
            {
                _phoneCodeTimer.Stop();
                _phoneCodeTimer.Tick -= PhoneCodeTimerOnTick;
                _phoneCodeTimer.Dispose();
            }
            if (_startDebugMenu != null)
            {
                _startDebugMenu.Dispose();
            }
            Logger.LogEmitted -= LoggerOnLogEmitted;
            _updateManager.ProgressChanged -= UpdateManagerOnProgressChanged;
            _updateManager.Message -= UpdateManagerOnMessage;
            base.OnFormClosed(e);
        }

        private void MainFormOnShown(object sender, EventArgs e)
        {
            // Loading waits for the first Shown event so the window exists when worker results are
            // marshaled back. Passing autoUpdate true means a needed update starts at once, while
            // a forced update is not requested.
            RunBusyAction("正在加载配置...", delegate
            {
                LoadConfigInternal();
                CheckAndMaybeUpdateInternal(true, false);
            });
        }

        private void MainFormOnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Once a launcher exit has been requested, this close is part of that exit and is let
            // through without asking again.
            if (Program.LauncherExitRequested)
            {
                return;
            }

            // The user is asked to confirm only while an update is running. Answering No cancels
            // the close and leaves the form open.
            if (_isUpdating && MessageBox.Show("当前正在更新中，确定要退出吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
            {
                e.Cancel = true;
                return;
            }

            Program.RequestLauncherExit(this);
        }

        private void BtnReloadConfigOnClick(object sender, EventArgs e)
        {
            // Reloads everything, then checks the version without updating, so a reload never
            // starts a download by itself.
            RunBusyAction("正在重载配置...", delegate
            {
                LoadConfigInternal();
                CheckAndMaybeUpdateInternal(false, false);
            });
        }

        private void BtnCheckVersionOnClick(object sender, EventArgs e)
        {
            RunBusyAction("正在检查版本...", delegate
            {
                // Compares versions and refreshes the labels only. No update runs from here.
                CheckAndMaybeUpdateInternal(false, false);
            });
        }

        private void BtnUpdateNowOnClick(object sender, EventArgs e)
        {
            RunBusyAction("正在执行更新...", delegate
            {
                // forceUpdate true runs the update even when _needUpdate is false, which lets the
                // user repair files on an up-to-date install.
                CheckAndMaybeUpdateInternal(true, true);
            });
        }

        private void BtnClearCacheOnClick(object sender, EventArgs e)
        {
            // Cache clearing is destructive, so it needs an explicit Yes before any work is
            // queued.
            var confirm = MessageBox.Show("当前已改为每次从服务器拉取配置。\n是否清理历史遗留缓存文件？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            // Three separate stores are cleared in order: the config manager's cache, the contents
            // of the cache folder under the game root, and the web player cache.
            RunBusyAction("正在清理缓存...", delegate
            {
                _configManager.ClearCache();
                ClearLocalCacheDirectoryContents();
                LegacyCacheCleaner.ClearUnityWebPlayerCache();
                SafeInvoke(delegate
                {
                    SetStatusText("历史缓存清理完成");
                });
            });
        }

        private void BtnChangeGameRootOnClick(object sender, EventArgs e)
        {
            // This check, and the config check after it, run on the UI thread before the modal
            // dialog opens, because a dialog cannot be shown from the worker.
            if (_isBusy)
            {
                return;
            }
            if (_config == null)
            {
                MessageBox.Show("请先加载配置后再修改目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string selectedPath;
            bool moveCurrentFiles;
            using (var dialog = new SettingsForm(_gameRoot))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                selectedPath = dialog.SelectedGameRoot;
                // Files are never moved on a change of directory from this form. Only the path is
                // changed.
                moveCurrentFiles = false;
            }

            RunBusyAction("正在更新游戏目录...", delegate
            {
                // Settings may still be null if loading failed. A fresh UserSettings object gives
                // TryChangeGameRoot something to write into.
                if (_settings == null)
                {
                    _settings = new UserSettings();
                }

                string root;
                string error;
                if (!_gameLocationManager.TryChangeGameRoot(_config, _settings, selectedPath, moveCurrentFiles, out root, out error))
                {
                    // Throwing inside the busy action makes RunBusyAction show the error message
                    // and set the failure status.
                    throw new InvalidOperationException(error);
                }

                _gameRoot = root;
                // The new root is normalized, and the local version is read again from it, before
                // the labels are updated on the UI thread.
                EnsureNormalizedGameRoot("ChangeGameRoot");
                RefreshVersionState();
                SafeInvoke(delegate
                {
                    UpdateGameRootLabel();
                    UpdateVersionLabel();
                    SetStatusText("游戏目录已更新: " + _gameRoot);
                });
            });
        }

        private void BtnOpenWebViewOnClick(object sender, EventArgs e)
        {
            if (_isBusy)
            {
                return;
            }
            // If the WebView2 runtime is not available, nothing opens and the status stays
            // unchanged.
            if (!Program.EnsureWebView2Runtime())
            {
                return;
            }

            Program.ShowWebLauncherForm(this);
            SetStatusText("已打开 WebView 窗口");
        }

        private void BtnInstallToQqHallOnClick(object sender, EventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            // Without a detected hall directory the install stops before any confirmation is
            // shown.
            string qqHallDir;
            if (!Program.TryGetQqHallDirectory(out qqHallDir))
            {
                MessageBox.Show("未检测到 QQ 大厅安装目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // This path only appears in the confirmation text. The copy itself is done by
            // Program.TryCopyToQqHallDirectory, which works out its own target.
            string targetPath = Path.Combine(qqHallDir, "qldy");
            var confirm = MessageBox.Show("是否安装到 QQ 大厅目录？\n\n目标目录：" + targetPath, "安装到QQ大厅", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            RunBusyAction("正在安装到 QQ 大厅目录...", delegate
            {
                string message;
                // The copy runs on the worker thread. Its outcome, good or bad, is shown in a
                // message box on the UI thread and never thrown.
                bool ok = Program.TryCopyToQqHallDirectory(out message);
                SafeInvoke(delegate
                {
                    MessageBox.Show(message, ok ? "安装完成" : "安装失败", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                    SetStatusText(ok ? "已安装到 QQ 大厅目录" : "安装到 QQ 大厅目录失败");
                });
            });
        }

        private void CmbServerOnSelectedIndexChanged(object sender, EventArgs e)
        {
            // Changes made while BindConfigToUi refills the combo are ignored, so only a real user
            // choice goes past this point.
            if (_bindingServers)
            {
                return;
            }

            var selected = _cmbServer.SelectedItem as ServerInfo;
            if (selected == null)
            {
                return;
            }

            // A real choice marks the selection as explicit and drops the cached legacy patch
            // data. The next version check then loads the patch for this server.
            _selectedServer = selected;
            _hasExplicitServerSelection = true;
            _legacyPatchServerId = -1;
            _serverPatchVersion = null;
            UpdateServerStatusLabel();
            // The last server is saved even when no config is loaded. The version check below runs
            // only once a config exists.
            SaveLastServer(selected.Id);

            if (_config != null)
            {
                RunBusyAction("正在切换服务器并检查版本...", delegate
                {
                    // The account list is refreshed first, because its query uses the newly
                    // selected server id. The version check for that server follows.
                    RefreshMelleVexAccountStateForSelectedServer();
                    CheckAndMaybeUpdateInternal(false, false);
                });
            }
        }

        private void LvNewsOnMouseClick(object sender, MouseEventArgs e)
        {
            // Only a left click on an actual row opens a news item.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            var hit = _lvNews.HitTest(e.Location);
            if (hit == null || hit.Item == null)
            {
                return;
            }

            // BindConfigToUi stores each NewsItem in the row's Tag. A row without a usable URL
            // does nothing.
            var item = hit.Item.Tag as NewsItem;
            if (item == null || string.IsNullOrWhiteSpace(item.Url))
            {
                return;
            }

            string normalizedUrl;
            if (!TryNormalizeNewsUrl(item.Url, out normalizedUrl))
            {
                MessageBox.Show("公告链接无效: " + item.Url, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Using shell execute opens the normalized http or https address in the system's
                // default handler. A failure is logged and shown, and does not leave this handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = normalizedUrl,
                    UseShellExecute = true
                });
                Logger.Info("打开公告链接: " + normalizedUrl);
            }
            catch (Exception ex)
            {
                Logger.Error("打开公告链接失败: " + normalizedUrl, ex);
                MessageBox.Show("打开公告失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnStartOnClick(object sender, EventArgs e)
        {
            // The guards run in a fixed order: config, server, maintenance, pending update, auth,
            // dangerous processes. The first one that fails decides the message and stops the
            // launch.
            if (_config == null)
            {
                MessageBox.Show("配置尚未加载完成。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_selectedServer == null)
            {
                MessageBox.Show("请选择服务器。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Status 1 is the value UpdateServerStatusLabel shows in red, and it blocks the launch
            // here.
            if (_selectedServer.Status == 1)
            {
                MessageBox.Show("当前服务器维护中，请切换服务器。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Choosing to update starts the update action but does not launch. The user must press
            // start again once the update has finished.
            if (_needUpdate)
            {
                var updateConfirm = MessageBox.Show("检测到未更新到最新版本，是否先执行更新？", "版本提示", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (updateConfirm == DialogResult.Yes)
                {
                    BtnUpdateNowOnClick(sender, e);
                }
                return;
            }

            if (_auth == null || !_auth.IsValid)
            {
                // An invalid MelleVex login blocks the start. Any other incomplete auth may start
                // with debug parameters after confirmation.
                if (_auth != null && AuthPlatform.IsMelleVex(_auth.Platform))
                {
                    MessageBox.Show("当前启动方式已判定为星辉平台，请先完成短信登录后再启动游戏。", "认证提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var debugConfirm = MessageBox.Show("未检测到完整认证信息，将以调试参数启动。是否继续？", "认证提示", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (debugConfirm == DialogResult.No)
                {
                    return;
                }
            }

            // Listed processes only produce a warning. The user can still choose to launch.
            var dangerous = DetectDangerousProcesses();
            if (dangerous.Count > 0)
            {
                var riskConfirm = MessageBox.Show("检测到以下进程可能影响游戏体验:\n\n" + string.Join("\n", dangerous.ToArray()) + "\n\n是否继续启动？", "风险提示", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (riskConfirm != DialogResult.Yes)
                {
                    return;
                }
            }

            string error;
            // If no auth exists after confirming a debug start, an empty AuthInfo is passed so the
            // launcher always gets an object. A null return means failure, and the error text
            // comes back through the out parameter.
            var process = _gameProcessLauncher.LaunchGame(_config, _selectedServer, _auth ?? new AuthInfo(), _gameRoot, Environment.CommandLine, out error);
            if (process == null)
            {
                MessageBox.Show("启动失败: " + error, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The chosen server is reported only after the process has started.
            LastServerService.TryReport(_auth, _selectedServer.Id);

            _gameProcess = process;
            // EnableRaisingEvents must be set, or Exited never fires and the form would stay
            // hidden after the game quits.
            _gameProcess.EnableRaisingEvents = true;
            _gameProcess.Exited += GameProcessOnExited;

            SetStatusText("游戏已启动，登录器已隐藏，等待游戏退出...");
            // The window is hidden, not closed. GameProcessOnExited shows it again.
            Hide();
        }

        private void BtnChargeOnClick(object sender, EventArgs e)
        {
            // Charging needs a valid MelleVex login and a selected server. The button stays
            // hidden, but the handler still checks both before opening the order dialog.
            if (_auth == null || !_auth.IsValid || !AuthPlatform.IsMelleVex(_auth.Platform))
            {
                MessageBox.Show("请先完成星辉短信登录后再发起充值。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (_selectedServer == null)
            {
                MessageBox.Show("请先选择服务器。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new MelleVexChargeForm(_selectedServer, _auth, _xhPaymentService))
            {
                dialog.ShowDialog(this);
            }
        }

        private void BtnSendSmsCodeOnClick(object sender, EventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            // The number is checked again on click even though the button is enabled only for
            // valid input, because the text can change between the state refresh and the click.
            string phone = _txtPhoneNumber.Text.Trim();
            if (!IsValidPhoneNumber(phone))
            {
                SetPhoneAuthHint("请输入正确的 11 位手机号码", true);
                RefreshPhoneAuthState();
                return;
            }

            // This handler sets _isBusy directly instead of using RunBusyAction. It therefore
            // refreshes only the phone controls and clears the flag in its own callback.
            _isBusy = true;
            RefreshPhoneAuthState();
            SetPhoneAuthHint("正在发送验证码...", false);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                var result = _xhService.SendSmsCode(phone);
                SafeInvoke(() =>
                {
                    _isBusy = false;
                    if (result.IsOk)
                    {
                        // A successful send starts a 99-second cooldown. The timer counts it down
                        // and RefreshPhoneAuthState keeps the send button disabled until it
                        // reaches zero.
                        _phoneCodeRetryRemainingSeconds = 99;
                        _phoneCodeTimer.Start();
                        SetPhoneAuthHint("验证码已发送到 " + phone + "，99 秒后可重试。", false);
                    }
                    else
                    {
                        SetPhoneAuthHint("发送失败: " + result.Msg, true);
                    }
                    RefreshPhoneAuthState();
                });
            });
        }

        private void BtnPhoneAuthOnClick(object sender, EventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            string phone = _txtPhoneNumber.Text.Trim();
            string code = _txtSmsCode.Text.Trim();
            if (!IsValidPhoneNumber(phone))
            {
                SetPhoneAuthHint("请输入正确的 11 位手机号码", true);
                RefreshPhoneAuthState();
                return;
            }
            if (!IsValidSmsCode(code))
            {
                SetPhoneAuthHint("请输入 4 到 6 位数字验证码", true);
                RefreshPhoneAuthState();
                return;
            }

            _isBusy = true;
            RefreshPhoneAuthState();
            SetPhoneAuthHint("正在登录...", false);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The login takes three network steps in order: SMS login, token verification,
                // then an account list query. A failed login stops at once and leaves _auth as it
                // was.
                var loginResult = _xhService.SmsLogin(phone, code);
                if (!loginResult.IsOk)
                {
                    SafeInvoke(() =>
                    {
                        _isBusy = false;
                        SetPhoneAuthHint("登录失败: " + loginResult.Msg, true);
                        RefreshPhoneAuthState();
                    });
                    return;
                }

                var verifyResult = _xhService.VerifyToken(loginResult.OpenId, loginResult.AccessToken);
                MelleVexAccountQueryResult accountResult = null;
                if (verifyResult.IsOk)
                {
                    // The auth is built only from a verified token. The raw user info is the
                    // platform data returned by the verification, and the pid extra is fixed at
                    // "50".
                    var auth = new AuthInfo
                    {
                        OpenId = loginResult.OpenId,
                        OpenKey = loginResult.AccessToken,
                        Platform = AuthPlatform.MelleVexCode,
                        UserInfoRaw = verifyResult.PlatformData
                    };
                    auth.Extra["pid"] = "50";
                    // _auth is replaced and cached on the worker thread, before the UI callback
                    // runs. The account refresh that follows reads this new value.
                    _auth = auth;
                    SaveMelleVexAuthCache(_auth);
                    accountResult = RefreshMelleVexAccountStateInternal(phone, null);
                }

                SafeInvoke(() =>
                {
                    _isBusy = false;
                    if (verifyResult.IsOk)
                    {
                        Logger.Info("星辉登录成功: OpenId=" + _auth.OpenId);
                        BindMelleVexAccountStateToUi();
                        // The hint is shown as an error only when the account query ran and
                        // failed. A successful login with no query result is not flagged.
                        SetPhoneAuthHint(BuildPhoneLoginSuccessHint(accountResult), accountResult != null && !accountResult.IsOk);
                    }
                    else
                    {
                        SetPhoneAuthHint("Token 校验失败: " + verifyResult.Msg, true);
                    }
                    // Start and account buttons depend on _auth, so their state is refreshed along
                    // with the phone panel.
                    RefreshButtonState();
                    RefreshPhoneAuthState();
                });
            });
        }

        private void CmbMelleVexOpenIdOnSelectedIndexChanged(object sender, EventArgs e)
        {
            // Refilling the combo from code does not start a role query. Only a change made by the
            // user does.
            if (_bindingMelleVexOpenIds)
            {
                return;
            }

            var selected = _cmbMelleVexOpenId.SelectedItem as MelleVexLoginOption;
            RefreshMelleVexPlayerLabels(selected);
            RefreshSelectedMelleVexOpenIdRoles(selected);
            RefreshButtonState();
        }

        private void BtnRefreshMelleVexOpenIdsOnClick(object sender, EventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            // The phone saved in settings is preferred, and the text box is used when none is
            // saved. A valid number is still required before the query runs.
            string phone = _settings == null ? _txtPhoneNumber.Text.Trim() : (_settings.MelleVexPhone ?? string.Empty);
            if (string.IsNullOrWhiteSpace(phone))
            {
                phone = _txtPhoneNumber.Text.Trim();
            }
            if (!IsValidPhoneNumber(phone))
            {
                SetPhoneAuthHint("请输入手机号后再刷新账号列表", true);
                return;
            }

            _isBusy = true;
            RefreshButtonState();
            SetPhoneAuthHint("正在刷新星辉账号列表...", false);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                var result = RefreshMelleVexAccountStateInternal(phone, null);
                SafeInvoke(() =>
                {
                    _isBusy = false;
                    BindMelleVexAccountStateToUi();
                    // A hardware-mismatch result shows the service's own message unchanged. Other
                    // failures get a generic prefix. Either failure is shown as an error.
                    SetPhoneAuthHint(result.IsOk ? "账号列表已刷新" : result.Code == MelleVexAccountService.HardwareMismatchCode ? result.Msg : "账号列表刷新失败: " + result.Msg, !result.IsOk);
                    RefreshButtonState();
                });
            });
        }

        private void BtnSwitchMelleVexOpenIdOnClick(object sender, EventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            var selected = _cmbMelleVexOpenId.SelectedItem as MelleVexLoginOption;
            if (selected == null || string.IsNullOrWhiteSpace(selected.OpenId))
            {
                SetPhoneAuthHint("请选择要切换的 OpenID", true);
                return;
            }
            // Choosing the OpenID that is already the default does nothing, so no needless switch
            // request is sent.
            if (_xhAccountState != null && string.Equals(_xhAccountState.DefaultOpenId, selected.OpenId, StringComparison.Ordinal))
            {
                SetPhoneAuthHint("当前已经是所选 OpenID", false);
                return;
            }

            string phone = _settings == null ? string.Empty : (_settings.MelleVexPhone ?? string.Empty);
            if (string.IsNullOrWhiteSpace(phone))
            {
                phone = _txtPhoneNumber.Text.Trim();
            }

            _isBusy = true;
            RefreshButtonState();
            SetPhoneAuthHint("正在切换 OpenID...", false);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The refresh after a successful switch targets the chosen OpenID, so the new
                // default comes back selected. A failed switch is wrapped in a query result so the
                // UI code below handles both cases the same way.
                var switchResult = _xhAccountService.SetCanonicalOpenId(phone, _auth, selected.OpenId);
                MelleVexAccountQueryResult refreshResult = switchResult.IsOk
                    ? RefreshMelleVexAccountStateInternal(phone, selected.OpenId)
                    : new MelleVexAccountQueryResult
                    {
                        Code = switchResult.Code,
                        Msg = switchResult.Msg
                    };

                SafeInvoke(() =>
                {
                    _isBusy = false;
                    // The account state is rebound even after a failure, because a hardware
                    // mismatch during the refresh clears the runtime auth and the state.
                    BindMelleVexAccountStateToUi();
                    if (switchResult.IsOk)
                    {
                        SetPhoneAuthHint(refreshResult.IsOk ? "已切换默认 OpenID: " + selected.OpenId : "已切换默认 OpenID，但刷新失败: " + refreshResult.Msg, !refreshResult.IsOk);
                    }
                    else
                    {
                        string msg = switchResult.Msg ?? "切换失败";
                        SetPhoneAuthHint(switchResult.Code == MelleVexAccountService.HardwareMismatchCode ? msg : "切换失败: " + msg, true);
                    }
                    RefreshButtonState();
                });
            });
        }

        private void BtnStartOnMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }
            // The debug menu needs a right-click with Shift held. A plain right-click does nothing
            // here.
            if ((ModifierKeys & Keys.Shift) != Keys.Shift)
            {
                return;
            }

            _startDebugMenu.Show(_btnStart, e.Location);
        }

        private void PhoneCodeTimerOnTick(object sender, EventArgs e)
        {
            // The count goes down by one each second. Starting from 99, the 99th tick reaches
            // zero, stops the timer and shows the retry hint. Entering with zero or less stops the
            // timer on the first tick.
            if (_phoneCodeRetryRemainingSeconds > 0)
            {
                _phoneCodeRetryRemainingSeconds--;
            }

            if (_phoneCodeRetryRemainingSeconds <= 0)
            {
                _phoneCodeRetryRemainingSeconds = 0;
                _phoneCodeTimer.Stop();
                SetPhoneAuthHint("可以重新获取验证码。", false);
            }

            RefreshPhoneAuthState();
        }

        private void PhoneAuthInputOnTextChanged(object sender, EventArgs e)
        {
            var input = sender as TextBox;
            if (input == null)
            {
                return;
            }

            // The phone box keeps at most 11 digits and the code box at most 6. Assigning the
            // cleaned text raises TextChanged again, and that second call finds the text already
            // clean and returns early.
            NormalizeDigitsTextBox(input, ReferenceEquals(input, _txtPhoneNumber) ? 11 : 6);
            RefreshPhoneAuthState();
        }

        private void GameProcessOnExited(object sender, EventArgs e)
        {
            // Exited is raised off the UI thread. ExitCode can throw, so a failure to read it is
            // ignored and the log reports 0.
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
                // ignore
            }
            finally
            {
                // The handler is detached and the process is disposed in all cases, so a later
                // launch starts from a null _gameProcess.
                if (_gameProcess != null)
                {
                    _gameProcess.Exited -= GameProcessOnExited;
                    _gameProcess.Dispose();
                    _gameProcess = null;
                }
            }

            Logger.Info("游戏进程退出, ExitCode=" + exitCode);
            // Restoring the window needs the UI thread. WindowState and Activate bring it back to
            // front even if it had been minimized before it was hidden.
            SafeInvoke(() =>
            {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
                SetStatusText("游戏已退出，登录器已恢复显示");
            });
        }

        private void LoadConfigInternal()
        {
            // Each load forgets any explicit server choice, so the account's current server can
            // take effect again.
            _hasExplicitServerSelection = false;
            var activeProfile = ServerProfileManager.Instance.CurrentProfile;
            // A profile in simple mode builds its config locally. Otherwise the profile's config
            // URL is used when it has one, and null is passed when it does not.
            if (activeProfile != null && activeProfile.IsSimpleMode)
            {
                _config = ConfigManager.BuildFromProfile(activeProfile);
            }
            else
            {
                string configUrl = activeProfile != null && !string.IsNullOrWhiteSpace(activeProfile.ConfigUrl)
                    ? activeProfile.ConfigUrl
                    : null;
                _config = _configManager.Load(configUrl);
            }
            _settings = _configManager.LoadUserSettings();
            // Auth is parsed from the command line on every load. A cached MelleVex login may
            // replace it next.
            _auth = _authManager.ParseCommandLine(Environment.CommandLine);
            // Restore must come before the account refresh, which needs a valid MelleVex auth. Both
            // run before _selectedServer is re-resolved below, so the query uses the previous
            // selection, or server id 0 on first load.
            TryRestoreCachedMelleVexAuth();
            TryRefreshCachedMelleVexAccountState();
            // The game root comes from the fresh config and settings and is normalized before it
            // is logged or used.
            _gameRoot = _gameLocationManager.GetGameRoot(_config, _settings);
            EnsureNormalizedGameRoot("LoadConfig");
            Logger.Info("游戏根目录: " + _gameRoot);

            // The previous server is restored from LastServerId when it still exists. Otherwise
            // ResolveServer falls back as it describes. A reload also drops any cached legacy
            // patch data.
            _selectedServer = ResolveServer(_config, _settings != null ? _settings.LastServerId : 0);
            _legacyPatchServerId = -1;
            _serverPatchVersion = null;

            SafeInvoke(delegate
            {
                // The server combo, news list and labels are bound first, and then the account
                // panel, which needs the server list to show server names.
                BindConfigToUi();
                BindMelleVexAccountStateToUi();
                SetStatusText("配置加载完成");
            });

            Logger.Info("认证信息: OpenId=" + (_auth != null ? _auth.OpenId : string.Empty) + ", Platform=" + (_auth != null ? _auth.Platform : string.Empty));
        }

        private void TryRestoreCachedMelleVexAuth()
        {
            if (_settings == null || _auth == null)
            {
                return;
            }
            // Only a MelleVex-platform auth that is not already valid is replaced from the cache.
            if (!AuthPlatform.IsMelleVex(_auth.Platform) || _auth.IsValid)
            {
                return;
            }

            AuthInfo cachedAuth;
            DateTime expireAtUtc;
            // A cached login is used only after the server verifies its token again. A rejected
            // token clears the cache and asks for a new SMS login, and _auth is left as parsed.
            if (_configManager.TryLoadCachedMelleVexAuth(_settings, out cachedAuth, out expireAtUtc))
            {
                var verifyResult = _xhService.VerifyToken(cachedAuth.OpenId, cachedAuth.OpenKey);
                if (!verifyResult.IsOk)
                {
                    _configManager.ClearCachedMelleVexAuth(_settings);
                    Logger.Warn("星辉缓存登录态校验失败，已清理缓存: " + verifyResult.Msg);
                    SafeInvoke(delegate
                    {
                        SetPhoneAuthHint("星辉登录态已过期，请重新短信登录。", true);
                    });
                    return;
                }

                // Fresh platform data replaces the stored raw user info in both the auth and the
                // settings, and the settings are saved at once.
                if (!string.IsNullOrWhiteSpace(verifyResult.PlatformData))
                {
                    cachedAuth.UserInfoRaw = verifyResult.PlatformData;
                    _settings.MelleVexUserInfoRaw = verifyResult.PlatformData;
                    _configManager.SaveUserSettings(_settings);
                }

                _auth = cachedAuth;
                Logger.Info("已校验并恢复星辉缓存登录态，过期时间(UTC)=" + expireAtUtc.ToString("o"));
                SafeInvoke(delegate
                {
                    SetPhoneAuthHint("已恢复星辉登录态，有效至 " + expireAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), false);
                });
            }
        }

        private void SaveMelleVexAuthCache(AuthInfo auth)
        {
            // Settings are loaded on demand, so a login that happens before any config load still
            // has somewhere to store the cache.
            if (_settings == null)
            {
                _settings = _configManager.LoadUserSettings();
            }
            DateTime expireAtUtc = DateTime.UtcNow.Add(MelleVexAuthCacheDuration);
            _configManager.SaveCachedMelleVexAuth(_settings, auth, expireAtUtc);
            Logger.Info("星辉登录态已缓存，有效至(UTC)=" + expireAtUtc.ToString("o"));
        }

        private void TryRefreshCachedMelleVexAccountState()
        {
            // The saved account list is restored only when a phone is stored and the current auth
            // is a valid MelleVex login. A failed restore is only logged.
            if (_settings == null || string.IsNullOrWhiteSpace(_settings.MelleVexPhone) || _auth == null || !_auth.IsValid || !AuthPlatform.IsMelleVex(_auth.Platform))
            {
                return;
            }

            var result = RefreshMelleVexAccountStateInternal(
                _settings.MelleVexPhone,
                _settings.MelleVexSelectedOpenId);
            if (!result.IsOk)
            {
                Logger.Warn("恢复星辉账号列表失败: " + result.Msg);
            }
        }

        private MelleVexAccountQueryResult RefreshMelleVexAccountStateInternal(string phone, string targetOpenId)
        {
            // Without a valid MelleVex auth, a result with code -1 is returned without any network
            // call. Callers show its message like any other failure.
            if (_auth == null || !_auth.IsValid || !AuthPlatform.IsMelleVex(_auth.Platform))
            {
                return new MelleVexAccountQueryResult { Code = -1, Msg = "当前没有有效星辉登录态" };
            }

            // With no server selected, the query is sent with server id 0.
            int serverId = _selectedServer == null ? 0 : _selectedServer.Id;
            var result = _xhAccountService.QueryPhoneOpenIds(phone, _auth, targetOpenId, serverId);
            if (!result.IsOk || result.State == null)
            {
                // A hardware mismatch clears both the cached and the runtime login. On every
                // failure the previous account state is kept.
                if (result.Code == MelleVexAccountService.HardwareMismatchCode)
                {
                    ClearMelleVexRuntimeAuth();
                }
                return result;
            }

            _xhAccountState = result.State;
            if (_settings == null)
            {
                _settings = _configManager.LoadUserSettings();
            }
            // The phone and the selected OpenID are written into settings so the next start can
            // restore the same account.
            _settings.MelleVexPhone = phone ?? string.Empty;
            _settings.MelleVexSelectedOpenId = _xhAccountState.SelectedOpenId ?? string.Empty;

            // _auth is switched to the selected account only when the service returns an OpenId,
            // token and platform data that are all non-blank. Caching that login stores the
            // settings with it, and otherwise the settings are saved directly.
            if (_xhAccountState.SelectedAuth != null &&
                !string.IsNullOrWhiteSpace(_xhAccountState.SelectedAuth.OpenId) &&
                !string.IsNullOrWhiteSpace(_xhAccountState.SelectedAuth.AccessToken) &&
                !string.IsNullOrWhiteSpace(_xhAccountState.SelectedAuth.PlatformData))
            {
                _auth = new AuthInfo
                {
                    OpenId = _xhAccountState.SelectedAuth.OpenId,
                    OpenKey = _xhAccountState.SelectedAuth.AccessToken,
                    Platform = AuthPlatform.MelleVexCode,
                    UserInfoRaw = _xhAccountState.SelectedAuth.PlatformData
                };
                _auth.Extra["pid"] = "50";
                SaveMelleVexAuthCache(_auth);
            }
            else
            {
                _configManager.SaveUserSettings(_settings);
            }

            var currentPlayer = _xhAccountState.CurrentPlayer;
            // The account's current server is adopted only if the user has not picked one since
            // the last load. The id check is needed because ResolveServer falls back to another
            // server when the id is missing.
            if (!_hasExplicitServerSelection && currentPlayer != null && currentPlayer.ServerId > 0 && _config != null)
            {
                var latestServer = ResolveServer(_config, currentPlayer.ServerId);
                if (latestServer != null && latestServer.Id == currentPlayer.ServerId)
                {
                    _selectedServer = latestServer;
                    SaveLastServer(latestServer.Id);
                }
            }

            return result;
        }

        private void RefreshMelleVexAccountStateForSelectedServer()
        {
            if (_auth == null || !_auth.IsValid || !AuthPlatform.IsMelleVex(_auth.Platform))
            {
                return;
            }

            string phone = _settings == null ? string.Empty : (_settings.MelleVexPhone ?? string.Empty);
            if (string.IsNullOrWhiteSpace(phone))
            {
                return;
            }

            // The OpenID from the current state is preferred, with the one saved in settings as
            // fallback. The refresh then keeps the same account selected for the new server.
            string selectedOpenId = _xhAccountState == null || string.IsNullOrWhiteSpace(_xhAccountState.SelectedOpenId)
                ? (_settings == null ? string.Empty : (_settings.MelleVexSelectedOpenId ?? string.Empty))
                : _xhAccountState.SelectedOpenId;

            var result = RefreshMelleVexAccountStateInternal(phone, selectedOpenId);
            SafeInvoke(delegate
            {
                BindMelleVexAccountStateToUi();
                SetPhoneAuthHint(result.IsOk ? "已按当前区服刷新账号列表" : "当前区服账号列表刷新失败: " + result.Msg, !result.IsOk);
            });
        }

        private void ClearMelleVexRuntimeAuth()
        {
            if (_settings == null)
            {
                _settings = _configManager.LoadUserSettings();
            }
            _configManager.ClearCachedMelleVexAuth(_settings);
            // A blank AuthInfo is used instead of null so later code sees a present but invalid
            // auth.
            _auth = new AuthInfo();
            _xhAccountState = new MelleVexAccountState();
        }

        private void CheckAndMaybeUpdateInternal(bool autoUpdate, bool forceUpdate)
        {
            // The order matters here. The root is normalized first, then the legacy patch may set
            // _serverPatchVersion, then the version state is read, so the remote version reflects
            // the current server's patch.
            EnsureNormalizedGameRoot("CheckAndMaybeUpdate");
            EnsureLegacyPatchForCurrentServer();
            RefreshVersionState();

            // tooOld compares the local version with the config's minimum version. It decides
            // between the full bootstrap package and an incremental update.
            bool tooOld = _versionManager.IsTooOld(_localVersion, _config == null ? string.Empty : _config.MinVersion);
            Logger.Info("更新策略评估: local=" + _localVersion + ", remote=" + _remoteVersion + ", min=" + (_config == null ? string.Empty : _config.MinVersion) + ", tooOld=" + tooOld);
            // An update runs when forced, or when one is needed and auto-update is on. With both
            // flags false, as in the check and reload buttons, only the labels and status change.
            if (forceUpdate || (_needUpdate && autoUpdate))
            {
                _isUpdating = true;

                bool ok;
                string error;
                if (tooOld)
                {
                    Logger.Info("更新策略命中: 强制首包更新(type=2)");
                    // Too old a version goes straight to the full package, with no incremental
                    // attempt first.
                    ok = TryRunLegacyBootstrap(out error);
                    if (ok)
                    {
                        RefreshVersionState();
                    }
                }
                else
                {
                    Logger.Info("更新策略命中: 增量更新(type=1/type=0)");
                    ok = _updateManager.UpdateAll(_config, _selectedServer, _gameRoot, out error);
                    if (!ok)
                    {
                        // When the incremental update fails, the full package is tried as a
                        // fallback. If the fallback succeeds, ok becomes true and the combined
                        // error text is never thrown.
                        Logger.Warn("增量更新失败，尝试回退首包(type=2)。原因: " + error);
                        string bootstrapError;
                        if (TryRunLegacyBootstrap(out bootstrapError))
                        {
                            RefreshVersionState();
                            ok = true;
                        }
                        error = "增量失败: " + error + "；首包回退失败: " + bootstrapError;
                    }
                }

                _isUpdating = false;
                if (!ok)
                {
                    throw new InvalidOperationException(error);
                }

                // The remote version is written as the local version only after a successful
                // update. Reading the state again updates the label and the need-update flag.
                _versionManager.WriteLocalVersion(_gameRoot, _remoteVersion);
                RefreshVersionState();
            }

            // The labels are refreshed whether or not an update ran, so a plain check also updates
            // the displayed versions.
            SafeInvoke(delegate
            {
                UpdateVersionLabel();
                if (_needUpdate)
                {
                    SetStatusText("发现新版本，请执行更新");
                }
                else
                {
                    SetStatusText("就绪");
                }
            });
        }

        private void EnsureLegacyPatchForCurrentServer()
        {
            // Only legacy configs load a patch per server. Other configs and an unselected server
            // skip this step.
            if (_config == null || !_config.IsLegacyConfig || _selectedServer == null)
            {
                return;
            }

            // The patch is reused if it was loaded for this same server and the update list is not
            // empty. An empty list forces a new load even for the same id.
            if (_legacyPatchServerId == _selectedServer.Id && _config.UpdateFiles.Count > 0)
            {
                return;
            }

            string configSource;
            string patchVersion;
            if (!_configManager.TryLoadLegacyPatch(_config, _selectedServer, out configSource, out patchVersion))
            {
                // A failed load throws with the reported source, which ends the current busy
                // action with an error message.
                throw new InvalidOperationException("加载服务器更新配置失败: " + configSource);
            }

            _serverPatchVersion = patchVersion;
            _legacyPatchServerId = _selectedServer.Id;
            Logger.Info("服务器补丁配置已加载, serverId=" + _legacyPatchServerId);
        }

        private void RefreshVersionState()
        {
            EnsureNormalizedGameRoot("RefreshVersionState");
            // The remote version is picked in this order: patch version, config version, then "0".
            // For example, with no patch and a config version of 1203, the remote version is 1203.
            _remoteVersion = !string.IsNullOrEmpty(_serverPatchVersion)
                ? _serverPatchVersion
                : (!string.IsNullOrEmpty(_config?.Version) ? _config.Version : "0");

            _localVersion = _versionManager.GetLocalVersion(_config, _gameRoot);
            _needUpdate = _versionManager.NeedUpdate(_localVersion, _remoteVersion);
        }

        private void BindConfigToUi()
        {
            // While the flag is set, setting the server combo in code does not trigger the
            // user-change handler. The finally block clears it even if binding throws.
            _bindingServers = true;
            try
            {
                _cmbServer.Items.Clear();
                if (_config != null && _config.Servers != null)
                {
                    foreach (var server in _config.Servers)
                    {
                        _cmbServer.Items.Add(server);
                    }
                }

                if (_selectedServer != null)
                {
                    // The items are new objects from the reloaded config, so the previous server
                    // is matched by Id and not by reference.
                    _cmbServer.SelectedItem = _cmbServer.Items.Cast<object>().FirstOrDefault(item => ((ServerInfo)item).Id == _selectedServer.Id);
                }
                // If nothing matched, the first server is shown and also adopted as
                // _selectedServer, so the field and the combo agree.
                if (_cmbServer.SelectedIndex < 0 && _cmbServer.Items.Count > 0)
                {
                    _cmbServer.SelectedIndex = 0;
                    _selectedServer = _cmbServer.SelectedItem as ServerInfo;
                }

                _lvNews.Items.Clear();
                if (_config != null && _config.News != null)
                {
                    foreach (var item in _config.News)
                    {
                        // A news item with no title shows its content instead. An empty type or
                        // date shows as a dash.
                        var lvItem = new ListViewItem(string.IsNullOrEmpty(item.Title) ? item.Content : item.Title);
                        lvItem.SubItems.Add(string.IsNullOrEmpty(item.Type) ? "-" : item.Type);
                        lvItem.SubItems.Add(string.IsNullOrEmpty(item.Date) ? "-" : item.Date);
                        lvItem.Tag = item;
                        _lvNews.Items.Add(lvItem);
                    }
                }

                _lblConfigSource.Text = "配置来源: " + (_config != null ? _config.ConfigSource : "(无)");
                UpdateGameRootLabel();
                UpdateServerStatusLabel();
                UpdateVersionLabel();
            }
            finally
            {
                _bindingServers = false;
            }
            // Button state is refreshed after the binding flag is cleared, once the combo and
            // labels are final.
            RefreshButtonState();
        }

        private void BindMelleVexAccountStateToUi()
        {
            if (_cmbMelleVexOpenId == null)
            {
                return;
            }

            _bindingMelleVexOpenIds = true;
            try
            {
                _cmbMelleVexOpenId.Items.Clear();
                if (_xhAccountState != null && _xhAccountState.Options != null)
                {
                    foreach (var option in _xhAccountState.Options)
                    {
                        _cmbMelleVexOpenId.Items.Add(option);
                    }
                }

                string selectedOpenId = _xhAccountState == null ? string.Empty : _xhAccountState.SelectedOpenId;
                // The stored selected OpenID is matched by exact ordinal comparison. If nothing
                // matches, the first option is chosen so a non-empty list always has a selection.
                for (int i = 0; i < _cmbMelleVexOpenId.Items.Count; i++)
                {
                    var item = _cmbMelleVexOpenId.Items[i] as MelleVexLoginOption;
                    if (item != null && string.Equals(item.OpenId, selectedOpenId, StringComparison.Ordinal))
                    {
                        _cmbMelleVexOpenId.SelectedIndex = i;
                        break;
                    }
                }
                if (_cmbMelleVexOpenId.SelectedIndex < 0 && _cmbMelleVexOpenId.Items.Count > 0)
                {
                    _cmbMelleVexOpenId.SelectedIndex = 0;
                }
            }
            finally
            {
                _bindingMelleVexOpenIds = false;
            }

            // The labels and the role query run after the binding flag is cleared. For a valid
            // MelleVex login, RefreshSelectedMelleVexOpenIdRoles starts a background query for the
            // selected option.
            var selected = _cmbMelleVexOpenId.SelectedItem as MelleVexLoginOption;
            RefreshMelleVexPlayerLabels(selected);
            RefreshSelectedMelleVexOpenIdRoles(selected);
            RefreshButtonState();
        }

        private void RefreshMelleVexPlayerLabels(MelleVexLoginOption option)
        {
            if (_lblMelleVexRoleInfo == null || _lblMelleVexLoginInfo == null)
            {
                return;
            }

            // No option means placeholder labels and a role list that only shows its empty entry.
            if (option == null)
            {
                _lblMelleVexRoleInfo.Text = "角色: 暂无";
                _lblMelleVexLoginInfo.Text = "登录: 暂无";
                RefreshMelleVexServerRoleList(null);
                return;
            }

            // The option's own fields are overwritten from its primary role before display, so the
            // labels reflect the role list when one exists.
            var primaryRole = ResolvePrimaryServerRole(option);
            if (primaryRole != null)
            {
                option.ServerId = primaryRole.ServerId;
                option.HasRole = primaryRole.HasRole;
                option.PlayerId = primaryRole.PlayerId;
                option.RoleName = primaryRole.HasRole ? primaryRole.RoleName : string.Empty;
                option.RoleLevel = primaryRole.HasRole ? primaryRole.RoleLevel : 0;
                option.VipLevel = primaryRole.HasRole ? primaryRole.VipLevel : 0;
                option.PlayerLastLoginTime = primaryRole.LastLoginTime;
                option.LastLoginLocation = primaryRole.LastLoginLocation;
            }

            string serverName = string.Empty;
            if (_config != null && _config.Servers != null && option.ServerId > 0)
            {
                var server = _config.Servers.FirstOrDefault(s => s.Id == option.ServerId);
                serverName = server == null ? string.Empty : server.Name;
            }

            // The server text is the id, the server suffix and the local name when known. For
            // example, id 3 named East gives "3服 East", and an id of 0 or less gives the unknown
            // text.
            string serverText = option.ServerId > 0 ? option.ServerId.ToString() + "服" + (string.IsNullOrEmpty(serverName) ? string.Empty : " " + serverName) : "未知";
            string roleName = string.IsNullOrEmpty(option.RoleName) ? "暂无角色" : option.RoleName;
            // The player's own last login time is preferred, and the account-level time is used
            // when it is empty.
            string lastLoginTime = !string.IsNullOrEmpty(option.PlayerLastLoginTime) ? option.PlayerLastLoginTime : option.LastLoginTime;
            _lblMelleVexRoleInfo.Text = "角色: " + roleName + "    等级: " + option.RoleLevel + "    VIP: " + option.VipLevel + "\r\n最近服务器: " + serverText;
            _lblMelleVexLoginInfo.Text = "最后登录: " + (string.IsNullOrEmpty(lastLoginTime) ? "未知" : lastLoginTime) + "\r\n位置: " + (string.IsNullOrEmpty(option.LastLoginLocation) ? "未知" : option.LastLoginLocation);
            RefreshMelleVexServerRoleList(option);
        }

        private void RefreshSelectedMelleVexOpenIdRoles(MelleVexLoginOption option)
        {
            // A query needs a chosen OpenID, a valid MelleVex login and a phone from settings or
            // the text box. Without any one of them, nothing is queried and the labels stay as
            // they are.
            if (option == null || string.IsNullOrWhiteSpace(option.OpenId))
            {
                return;
            }
            if (_auth == null || !_auth.IsValid || !AuthPlatform.IsMelleVex(_auth.Platform))
            {
                return;
            }

            string phone = _settings == null ? string.Empty : (_settings.MelleVexPhone ?? string.Empty);
            if (string.IsNullOrWhiteSpace(phone) && _txtPhoneNumber != null)
            {
                phone = _txtPhoneNumber.Text.Trim();
            }
            if (string.IsNullOrWhiteSpace(phone))
            {
                return;
            }

            string selectedOpenId = option.OpenId;
            SetPhoneAuthHint("正在查询 " + selectedOpenId + " 的全服角色...", false);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                var result = _xhAccountService.QueryOpenIdServerRoles(phone, _auth, selectedOpenId);
                SafeInvoke(() =>
                {
                    // The result is dropped if the user picked another OpenID while the query ran,
                    // so an old answer never overwrites the labels for the new choice.
                    var selected = _cmbMelleVexOpenId == null ? null : _cmbMelleVexOpenId.SelectedItem as MelleVexLoginOption;
                    if (selected == null || !string.Equals(selected.OpenId, selectedOpenId, StringComparison.Ordinal))
                    {
                        return;
                    }

                    if (result.IsOk)
                    {
                        ApplyServerRoles(selected, result);
                        RefreshMelleVexPlayerLabels(selected);
                        SetPhoneAuthHint("全服角色已刷新: " + selectedOpenId, false);
                    }
                    else
                    {
                        SetPhoneAuthHint("全服角色查询失败: " + result.Msg, true);
                    }
                    RefreshButtonState();
                });
            });
        }

        private void ApplyServerRoles(MelleVexLoginOption option, MelleVexServerRolesQueryResult result)
        {
            if (option == null || result == null)
            {
                return;
            }

            // A null role list becomes an empty list, and an empty last-login time keeps the old
            // value.
            option.ServerRoles = result.Roles ?? new List<MelleVexServerRoleOption>();
            option.LastLoginTime = string.IsNullOrEmpty(result.LastLoginTime) ? option.LastLoginTime : result.LastLoginTime;

            // With a server selected, the option describes that server. It gets the role found
            // there, or cleared role fields when the account has no role on it.
            if (_selectedServer != null && _selectedServer.Id > 0)
            {
                var selectedRole = ResolveSelectedServerRole(option);
                option.ServerId = _selectedServer.Id;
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

            // Without a selected server, the last server id from the result is adopted when
            // positive, and the primary role fills the fields.
            option.ServerId = result.LastServerId > 0 ? result.LastServerId : option.ServerId;

            var fallbackRole = ResolvePrimaryServerRole(option);
            if (fallbackRole == null)
            {
                option.HasRole = false;
                option.PlayerId = 0;
                option.RoleName = string.Empty;
                option.RoleLevel = 0;
                option.VipLevel = 0;
                return;
            }

            ApplyServerRole(option, fallbackRole);
        }

        private void ApplyServerRole(MelleVexLoginOption option, MelleVexServerRoleOption role)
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

        private MelleVexServerRoleOption ResolveSelectedServerRole(MelleVexLoginOption option)
        {
            // Returns null for a missing or empty role list or when no server is selected.
            // Otherwise it returns the first role whose server id equals the selected server's id.
            if (option == null || option.ServerRoles == null || option.ServerRoles.Count == 0 || _selectedServer == null)
            {
                return null;
            }

            int serverId = _selectedServer.Id;
            return option.ServerRoles.FirstOrDefault(r => r != null && r.ServerId == serverId);
        }

        private MelleVexServerRoleOption ResolvePrimaryServerRole(MelleVexLoginOption option)
        {
            if (option == null || option.ServerRoles == null || option.ServerRoles.Count == 0)
            {
                return null;
            }

            // The preference order is: last server with a role, then any server with a role, then
            // the last server, then the first non-null entry. For example, roles on servers 2 and
            // 5 with 5 marked last yields 5.
            var lastServerWithRole = option.ServerRoles.FirstOrDefault(r => r != null && r.IsLastServer && r.HasRole);
            if (lastServerWithRole != null)
            {
                return lastServerWithRole;
            }

            var firstWithRole = option.ServerRoles.FirstOrDefault(r => r != null && r.HasRole);
            if (firstWithRole != null)
            {
                return firstWithRole;
            }

            var lastServer = option.ServerRoles.FirstOrDefault(r => r != null && r.IsLastServer);
            return lastServer ?? option.ServerRoles.FirstOrDefault(r => r != null);
        }

        private void RefreshMelleVexServerRoleList(MelleVexLoginOption option)
        {
            if (_lstMelleVexServerRoles == null)
            {
                return;
            }

            // The list is rebuilt from scratch. An option without roles shows a single placeholder
            // line.
            _lstMelleVexServerRoles.Items.Clear();
            if (option == null || option.ServerRoles == null || option.ServerRoles.Count == 0)
            {
                _lstMelleVexServerRoles.Items.Add("全服角色: 暂无");
                return;
            }

            foreach (var role in option.ServerRoles)
            {
                if (role == null)
                {
                    continue;
                }

                // The last server is marked with an asterisk, and every line uses the same
                // two-character indent so the rows stay aligned.
                string marker = role.IsLastServer ? "* " : "  ";
                string serverName = GetLocalServerName(role.ServerId);
                string serverText = role.ServerId.ToString() + "服" + (string.IsNullOrEmpty(serverName) ? string.Empty : " " + serverName);
                string roleText = role.HasRole ? role.RoleName + " / Lv." + role.RoleLevel : "(无)";
                _lstMelleVexServerRoles.Items.Add(marker + serverText + " / " + roleText);
            }
        }

        private string GetLocalServerName(int serverId)
        {
            // An id of 0 or less, or a missing config, gives an empty name. Callers then leave the
            // name out of the text.
            if (_config == null || _config.Servers == null || serverId <= 0)
            {
                return string.Empty;
            }

            var server = _config.Servers.FirstOrDefault(s => s.Id == serverId);
            return server == null ? string.Empty : server.Name;
        }

        private static string BuildPhoneLoginSuccessHint(MelleVexAccountQueryResult accountResult)
        {
            // A null result means the account query never ran. A hardware mismatch shows the
            // service message unchanged. Success reports the selected OpenID and the number of
            // bound accounts.
            if (accountResult == null)
            {
                return "登录成功，账号列表未刷新";
            }

            if (!accountResult.IsOk)
            {
                if (accountResult.Code == MelleVexAccountService.HardwareMismatchCode)
                {
                    return accountResult.Msg;
                }
                return "登录成功，但账号列表刷新失败: " + accountResult.Msg;
            }

            var state = accountResult.State;
            if (state == null)
            {
                return "登录成功";
            }

            return "登录成功，当前 OpenID: " + state.SelectedOpenId + "，绑定账号数: " + state.Options.Count;
        }

        private ServerInfo ResolveServer(LauncherConfig config, int preferredServerId)
        {
            if (config == null || config.Servers == null || config.Servers.Count == 0)
            {
                return null;
            }

            ServerInfo selected = null;
            // The preferred id is used when it is positive and present, then the first default
            // server, then the first server. For example, a preferred 7 that is missing, with
            // server 2 as default, yields server 2.
            if (preferredServerId > 0)
            {
                selected = config.Servers.FirstOrDefault(s => s.Id == preferredServerId);
            }
            if (selected == null)
            {
                selected = config.Servers.FirstOrDefault(s => s.IsDefault);
            }
            if (selected == null)
            {
                selected = config.Servers[0];
            }

            return selected;
        }

        private void SaveLastServer(int serverId)
        {
            if (_settings == null)
            {
                // Settings are created if missing, so saving the last server works even before any
                // load.
                _settings = new UserSettings();
            }

            _settings.LastServerId = serverId;
            // The time is stored as local time in a fixed pattern, and the settings are saved at
            // once on each call.
            _settings.LastLoginTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            _configManager.SaveUserSettings(_settings);
        }

        private void UpdateServerStatusLabel()
        {
            if (_selectedServer == null)
            {
                _lblServerStatus.Text = "状态: 未选择";
                _lblServerStatus.ForeColor = System.Drawing.Color.Black;
                return;
            }

            // Status 1 is shown in red and blocks the launch. Any other status is shown in green.
            if (_selectedServer.Status == 1)
            {
                _lblServerStatus.Text = "状态: 维护中";
                _lblServerStatus.ForeColor = System.Drawing.Color.Red;
            }
            else
            {
                _lblServerStatus.Text = "状态: 正常";
                _lblServerStatus.ForeColor = System.Drawing.Color.DarkGreen;
            }
        }

        private void UpdateVersionLabel()
        {
            _lblVersion.Text = string.Format("当前版本: {0} / 最新版本: {1}", _localVersion, _remoteVersion);
        }

        private void UpdateGameRootLabel()
        {
            _lblGameRoot.Text = "游戏目录: " + (string.IsNullOrWhiteSpace(_gameRoot) ? "(未设置)" : _gameRoot);
        }

        private bool TryRunLegacyBootstrap(out string error)
        {
            EnsureNormalizedGameRoot("TryRunLegacyBootstrap");

            error = string.Empty;
            // The bootstrap needs a legacy config that lists update files. Otherwise it fails with
            // an error and downloads nothing.
            if (_config == null || !_config.IsLegacyConfig || _config.UpdateFiles == null || _config.UpdateFiles.Count == 0)
            {
                error = "缺少 legacy 首包更新配置";
                return false;
            }

            // Only the first entry of type 2 whose path ends in .zip counts as the bootstrap
            // package. The type is compared without regard to case.
            var bootstrapFile = _config.UpdateFiles.FirstOrDefault(file =>
                file != null &&
                string.Equals(file.Type, "2", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(file.Path) &&
                file.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            if (bootstrapFile == null)
            {
                error = "未找到首包更新项(type=2)";
                return false;
            }

            // A one-file config is built so UpdateAll downloads only the bootstrap package, using
            // the same progress events as a normal update.
            var bootstrapConfig = new LauncherConfig();
            bootstrapConfig.UpdateFiles.Add(bootstrapFile);
            Logger.Info("首包下载准备: GameRoot=" + _gameRoot + ", FilePath=" + bootstrapFile.Path);

            string downloadError;
            if (!_updateManager.UpdateAll(bootstrapConfig, _selectedServer, _gameRoot, out downloadError))
            {
                error = downloadError;
                return false;
            }

            string bootstrapPackagePath;
            // PathHelper joins the relative path to the game root and fails when the result would
            // lie outside it. That case is logged and ends the bootstrap.
            if (!PathHelper.TryCombineGamePath(_gameRoot, bootstrapFile.Path, out bootstrapPackagePath))
            {
                error = "首包路径越界: " + bootstrapFile.Path;
                Logger.Error(error);
                return false;
            }
            Logger.Info("首包路径解析: GameRoot=" + _gameRoot + ", FilePath=" + bootstrapFile.Path + ", PackagePath=" + bootstrapPackagePath);
            // The fallback path is the package path without its .zip ending. For example,
            // res/base.zip under the root gives res/base.
            string fallbackResPath = bootstrapPackagePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? bootstrapPackagePath.Substring(0, bootstrapPackagePath.Length - 4)
                : bootstrapPackagePath;

            bool packageExists = File.Exists(bootstrapPackagePath);
            bool fallbackExists = File.Exists(fallbackResPath);
            // Either the downloaded package or an existing unpacked file is enough to go on. Only
            // when both are missing does it fail.
            if (!packageExists && !fallbackExists)
            {
                error = "首包文件不存在: " + bootstrapPackagePath;
                Logger.Error(error);
                return false;
            }

            try
            {
                if (packageExists)
                {
                    string toolsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools");
                    string sevenZipPath = Path.Combine(toolsDir, "7za.exe");
                    if (File.Exists(sevenZipPath))
                    {
                        string currentFile = bootstrapPackagePath;
                        // At most two extraction attempts are made. The loop always ends through
                        // the success break, the rename retry, or the failure return.
                        for (int attempt = 1; attempt <= 2; attempt++)
                        {
                            var psi = new ProcessStartInfo();
                            psi.FileName = sevenZipPath;
                            psi.Arguments = "x \"" + currentFile + "\" -o\"" + _gameRoot + "\" -y";
                            psi.WorkingDirectory = toolsDir;
                            psi.UseShellExecute = false;
                            psi.CreateNoWindow = true;
                            psi.RedirectStandardError = true;

                            using (var process = Process.Start(psi))
                            {
                                // Standard error is read to its end before waiting, so the tool
                                // cannot block on a full pipe while this thread waits for it to
                                // exit.
                                string stderr = process.StandardError.ReadToEnd();
                                process.WaitForExit();
                                if (process.ExitCode == 0)
                                {
                                    Logger.Info("已使用 7za.exe 解压首包到: " + _gameRoot);
                                    break;
                                }

                                // 7za 说 "Is not archive"，可能文件是 7z 伪装
                                bool isNotArchive = stderr.Contains("Is not archive");
                                // The retry happens only on the first attempt, when the tool
                                // reports that the file is not an archive and it ends in .zip. The
                                // file is renamed without the extension and extracted again.
                                if (attempt == 1 && isNotArchive && currentFile.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                                {
                                    string tryName7z = currentFile.Substring(0, currentFile.Length - 4);
                                    Logger.Info("文件非 zip 归档，重命名为 " + tryName7z + " 重试 7za 解压");
                                    File.Move(currentFile, tryName7z);
                                    currentFile = tryName7z;
                                    continue;
                                }

                                error = "7za 解压失败, ExitCode=" + process.ExitCode;
                                if (!string.IsNullOrWhiteSpace(stderr))
                                {
                                    error += ", stderr: " + stderr;
                                }
                                Logger.Error(error);
                                return false;
                            }
                        }
                    }
                    else if (!File.Exists(fallbackResPath) || !HashHelper.IsMatch(fallbackResPath, bootstrapFile.Md5))
                    {
                        File.Copy(bootstrapPackagePath, fallbackResPath, true);
                    }
                }

                // If only the fallback file existed, nothing is extracted here and success is
                // still reported.
                Logger.Info("首包更新完成");
                SafeInvoke(() =>
                {
                    SetStatusText("游戏更新完成");
                });
                return true;
            }
            catch (Exception ex)
            {
                error = "首包更新失败: " + ex.Message;
                Logger.Error(error, ex);
                return false;
            }
            finally
            {
                // The finally block clears _isUpdating on every exit from the bootstrap, whether
                // it succeeds, fails or throws.
                _isUpdating = false;
            }
        }

        private void EnsureNormalizedGameRoot(string reason)
        {
            // The delegate supplies a root from the config and settings when one is loaded, and
            // the current value otherwise. NormalizeAndEnsure gets it along with the reason, which
            // names the caller.
            _gameRoot = GameRootRuntime.NormalizeAndEnsure(
                _gameRoot,
                () => _config == null ? _gameRoot : _gameLocationManager.GetGameRoot(_config, _settings),
                reason);
        }

        private void UpdateManagerOnProgressChanged(object sender, UpdateProgressEventArgs e)
        {
            SafeInvoke(delegate
            {
                // The overall percentage is clamped to 0 to 100 before it is given to the progress
                // bar. The speed is converted from bytes per second to MB per second. For example,
                // 5,242,880 bytes per second shows as 5.00.
                int overall = e.OverallProgress;
                if (overall < 0)
                {
                    overall = 0;
                }
                if (overall > 100)
                {
                    overall = 100;
                }

                _progressBar.Value = overall;
                _lblProgressDetail.Text = string.Format("更新进度: {0}%  文件: {1} ({2}/{3})  速度: {4:F2} MB/s",
                    overall, e.CurrentFile, e.CurrentIndex, e.TotalFiles, e.SpeedBytesPerSecond / 1024.0 / 1024.0);
            });
        }

        private void UpdateManagerOnMessage(string message)
        {
            SafeInvoke(delegate
            {
                SetStatusText(message);
                // The message becomes the status text. A completion message also resets the bar
                // and the detail label.
                if (IsProgressCompleteMessage(message))
                {
                    ResetProgressDisplay();
                }
            });
        }

        private void ResetProgressDisplay()
        {
            // The bar goes to zero and the detail label to its neutral text, as after an update
            // completes or fails.
            _progressBar.Value = 0;
            _lblProgressDetail.Text = "更新进度: -";
        }

        private static bool IsProgressCompleteMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }
            // A message counts as a completion if it contains one of three finish phrases, or if
            // it is exactly the ready status.
            return message.IndexOf("所有文件更新完成", StringComparison.Ordinal) >= 0
                || message.IndexOf("游戏更新完成", StringComparison.Ordinal) >= 0
                || message.IndexOf("已是最新版本", StringComparison.Ordinal) >= 0
                || string.Equals(message, "就绪", StringComparison.Ordinal);
        }

        private void LoggerOnLogEmitted(string line)
        {
            SafeInvoke(delegate
            {
                // Once the log passes 120,000 characters, only the last 90,000 are kept. For
                // example, a box holding 120,500 characters keeps 90,000 before the new line is
                // added.
                if (_txtLog.TextLength > 120000)
                {
                    _txtLog.Text = _txtLog.Text.Substring(_txtLog.TextLength - 90000);
                }
                _txtLog.AppendText(line + Environment.NewLine);
            });
        }

        private void SetStatusText(string status)
        {
            // Must run on the UI thread. Besides the label, it resets the progress display on
            // completion text, logs the status and refreshes every button.
            _lblStatus.Text = "状态: " + status;
            if (IsProgressCompleteMessage(status))
            {
                ResetProgressDisplay();
            }
            Logger.Info(status);
            RefreshButtonState();
        }

        private void RefreshButtonState()
        {
            bool hasConfig = _config != null;
            bool serverAvailable = _selectedServer != null && _selectedServer.Status != 1;
            // A null or non-MelleVex auth always counts as ready, while MelleVex needs a valid auth.
            // This mirrors the checks in BtnStartOnClick.
            bool authReady = _auth == null || !AuthPlatform.IsMelleVex(_auth.Platform) || (_auth != null && _auth.IsValid);

            // These buttons need only an idle form. The version, directory and server controls
            // also need a loaded config.
            _btnReloadConfig.Enabled = !_isBusy;
            _btnClearCache.Enabled = !_isBusy;
            _btnChangeGameRoot.Enabled = hasConfig && !_isBusy;
            _btnCheckVersion.Enabled = hasConfig && !_isBusy;
            _btnUpdateNow.Enabled = hasConfig && !_isBusy;
            if (_btnOpenWebView != null)
            {
                _btnOpenWebView.Enabled = !_isBusy;
            }
            if (_btnInstallToQqHall != null)
            {
                _btnInstallToQqHall.Enabled = !_isBusy;
            }
            _cmbServer.Enabled = hasConfig && !_isBusy && _cmbServer.Items.Count > 0;
            // Start needs a config, an idle form, no pending update, a server that is not in
            // maintenance, and a ready auth.
            _btnStart.Enabled = hasConfig && !_isBusy && !_needUpdate && serverAvailable && authReady;
            HideWinFormsChargeEntry();
            if (_cmbMelleVexOpenId != null)
            {
                _cmbMelleVexOpenId.Enabled = !_isBusy && _cmbMelleVexOpenId.Items.Count > 0;
            }
            if (_btnSwitchMelleVexOpenId != null)
            {
                var selected = _cmbMelleVexOpenId == null ? null : _cmbMelleVexOpenId.SelectedItem as MelleVexLoginOption;
                // Switching needs an idle form, a selected option, a valid auth, and an option
                // that differs from the current default OpenID.
                _btnSwitchMelleVexOpenId.Enabled = !_isBusy && selected != null && _auth != null && _auth.IsValid &&
                    !string.Equals(_xhAccountState == null ? string.Empty : _xhAccountState.DefaultOpenId, selected.OpenId, StringComparison.Ordinal);
            }
            if (_btnRefreshMelleVexOpenIds != null)
            {
                _btnRefreshMelleVexOpenIds.Enabled = !_isBusy && _auth != null && _auth.IsValid && AuthPlatform.IsMelleVex(_auth.Platform);
            }
            RefreshPhoneAuthState();
        }

        private void HideWinFormsChargeEntry()
        {
            if (_btnCharge == null)
            {
                return;
            }
            // The charge button is hidden and disabled on every call, so no state refresh can
            // bring it back.
            _btnCharge.Visible = false;
            _btnCharge.Enabled = false;
        }

        private void RefreshPhoneAuthState()
        {
            if (_btnSendSmsCode == null || _btnPhoneAuth == null || _txtPhoneNumber == null || _txtSmsCode == null)
            {
                return;
            }

            bool phoneValid = IsValidPhoneNumber(_txtPhoneNumber.Text);
            bool codeValid = IsValidSmsCode(_txtSmsCode.Text);
            // Any positive count means cooldown. The button then shows the seconds left and stays
            // disabled whatever the phone field holds.
            bool inCooldown = _phoneCodeRetryRemainingSeconds > 0;

            _txtPhoneNumber.Enabled = !_isBusy;
            _txtSmsCode.Enabled = !_isBusy;
            _btnSendSmsCode.Text = inCooldown ? string.Format("重试({0}s)", _phoneCodeRetryRemainingSeconds) : "获取验证码";
            _btnSendSmsCode.Enabled = !_isBusy && phoneValid && !inCooldown;
            _btnPhoneAuth.Enabled = !_isBusy && phoneValid && codeValid;
        }

        private void SetPhoneAuthHint(string message, bool isError)
        {
            if (_lblPhoneAuthHint == null)
            {
                return;
            }

            _lblPhoneAuthHint.Text = message;
            // Errors are shown in red and other hints in green. A missing label makes the call do
            // nothing.
            _lblPhoneAuthHint.ForeColor = isError ? System.Drawing.Color.Firebrick : System.Drawing.Color.DarkGreen;
        }

        private static bool IsValidPhoneNumber(string value)
        {
            string text = value == null ? string.Empty : value.Trim();
            // A valid number is exactly 11 digits after trimming and starts with 1.
            return text.Length == 11 && text.StartsWith("1", StringComparison.Ordinal) && text.All(char.IsDigit);
        }

        private static bool IsValidSmsCode(string value)
        {
            string text = value == null ? string.Empty : value.Trim();
            // A valid code is 4 to 6 digits after trimming. The text box allows at most 6
            // characters.
            return text.Length >= 4 && text.Length <= 6 && text.All(char.IsDigit);
        }

        private static void NormalizeDigitsTextBox(TextBox textBox, int maxLength)
        {
            string current = textBox.Text ?? string.Empty;
            // Non-digits are removed and the result is cut to maxLength. For example, 138-0013
            // becomes 1380013. The caret keeps its old index, limited to the new length.
            string normalized = new string(current.Where(char.IsDigit).Take(maxLength).ToArray());
            if (string.Equals(current, normalized, StringComparison.Ordinal))
            {
                return;
            }

            int selectionStart = textBox.SelectionStart;
            textBox.Text = normalized;
            textBox.SelectionStart = Math.Min(selectionStart, textBox.TextLength);
        }

        private void RunBusyAction(string statusText, Action workerAction)
        {
            // A second call while busy is dropped without notice and does not queue. The flag is
            // set at once, before the status update is posted to the UI thread.
            if (_isBusy)
            {
                return;
            }
            _isBusy = true;
            SafeInvoke(delegate
            {
                SetStatusText(statusText);
                RefreshButtonState();
            });

            ThreadPool.QueueUserWorkItem(_ =>
            {
                // A thrown exception is caught and logged. It is then shown to the user on the UI
                // thread, after _isBusy is cleared and the buttons are refreshed.
                Exception failure = null;
                try
                {
                    workerAction();
                }
                catch (Exception ex)
                {
                    failure = ex;
                    Logger.Error("后台任务失败: " + ex);
                }
                finally
                {
                    SafeInvoke(delegate
                    {
                        _isBusy = false;
                        RefreshButtonState();
                        if (failure != null)
                        {
                            ResetProgressDisplay();
                        }
                        if (failure != null)
                        {
                            MessageBox.Show("操作失败: " + failure.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            SetStatusText("操作失败");
                        }
                    });
                }
            });
        }

        private List<string> DetectDangerousProcesses()
        {
            var hits = new List<string>();
            // With no configured list, the result is empty and no process is checked.
            if (_config == null || _config.DangerousProcesses == null || _config.DangerousProcesses.Count == 0)
            {
                return hits;
            }

            // Names are trimmed, a trailing .exe is removed and case is ignored, because
            // ProcessName has no extension. For example, Foo.EXE matches a running foo.
            var blacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in _config.DangerousProcesses)
            {
                if (string.IsNullOrWhiteSpace(item))
                {
                    continue;
                }
                var name = item.Trim();
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(0, name.Length - 4);
                }
                blacklist.Add(name);
            }

            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // A process that cannot be read, for example one that exited during the scan,
                    // is skipped. Duplicate names are removed from the result.
                    if (blacklist.Contains(p.ProcessName))
                    {
                        hits.Add(p.ProcessName);
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return hits.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static bool TryNormalizeNewsUrl(string rawUrl, out string normalized)
        {
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return false;
            }

            var text = rawUrl.Trim();
            Uri parsed;
            if (!Uri.TryCreate(text, UriKind.Absolute, out parsed))
            {
                if (!Uri.TryCreate("http://" + text, UriKind.Absolute, out parsed))
                {
                    return false;
                }
            }

            if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The normalized form is the parsed AbsoluteUri, which is what gets opened.
            normalized = parsed.AbsoluteUri;
            return true;
        }

        private void ClearLocalCacheDirectoryContents()
        {
            // Only the contents of the cache folder under the game root are removed. The folder
            // itself stays. Any error is logged as a warning and stops the rest of the deletion.
            if (string.IsNullOrWhiteSpace(_gameRoot))
            {
                return;
            }

            string cacheDir = Path.Combine(_gameRoot, "cache");
            if (!Directory.Exists(cacheDir))
            {
                return;
            }

            try
            {
                foreach (var file in Directory.GetFiles(cacheDir))
                {
                    File.Delete(file);
                }
                foreach (var directory in Directory.GetDirectories(cacheDir))
                {
                    Directory.Delete(directory, true);
                }
                Logger.Info("已清空本地额外缓存目录: " + cacheDir);
            }
            catch (Exception ex)
            {
                Logger.Warn("清空本地额外缓存目录失败: " + cacheDir + ", Error=" + ex.Message);
            }
        }

        private void SafeInvoke(Action action)
        {
            // Calls made after disposal are dropped. On another thread the action is posted with
            // BeginInvoke and not waited for, so the worker goes on at once. Posting errors during
            // shutdown are ignored. On the UI thread the action runs inline.
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(action);
                }
                catch
                {
                    // ignore during shutdown
                }
                return;
            }
            action();
        }
    }
}
