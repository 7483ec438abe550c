/*
 * Hosts a launcher window that loads configuration and news, lets the user pick a server, sign in
 * with a phone SMS code, choose a bound role, check, update or repair the game files and start the
 * game. Long operations go through RunBusyAction, which runs the work on a thread-pool thread and
 * then returns to the UI thread through SafeInvoke. There it clears the busy flag, shows any
 * failure, or runs a success callback, usually BindAll, which rebuilds every panel from
 * LauncherManager's current state. The shared _isBusy flag makes RunBusyAction refuse new work and
 * makes RefreshBusyState disable most controls. LauncherManager progress and status events are
 * marshalled the same way, and closing the window asks Program to exit the launcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GameLauncher.Core;
using GameLauncher.Models;
using GameLauncher.Utils;

namespace GameLauncher.Forms
{
    /// <summary>
    /// The form owns no game state of its own. Servers, auth, versions and roles are read from
    /// LauncherManager on every bind, so after any action that changes them, BindAll must run again
    /// for the display to match.
    /// </summary>
    public sealed class MiniLauncherForm : Form
    {
        /// <summary>
        /// Every Bind method reads from this manager, and every worker action in RunBusyAction
        /// calls into it.
        /// </summary>
        private readonly LauncherManager _launcherManager;
        private readonly ConfigManager _configManager;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread. It fires every 1000 ms and drives the
        /// resend countdown on the send-code button.
        /// </summary>
        private readonly Timer _phoneCodeTimer;

        /// <summary>
        /// Set by RunBusyAction before it queues work and cleared in its UI-thread continuation.
        /// While it is true, new busy actions are rejected and RefreshBusyState disables the
        /// guarded controls.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// True only while the update or repair worker body is running. OnFormClosing checks it to
        /// ask for confirmation before closing.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// Guards CmbServerOnSelectedIndexChanged. Without it, every SelectedIndex change made
        /// while BindServers repopulates the combo would start a server switch.
        /// </summary>
        private bool _bindingServers;
        /// <summary>
        /// Seconds left before another SMS code may be requested. SendPhoneCode sets it to 99 and
        /// each timer tick lowers it, and the send button stays disabled while it is above zero.
        /// </summary>
        private int _phoneCodeRetryRemainingSeconds;
        private IContainer components;
        private MenuStrip _menuStrip;
        private ToolStripMenuItem _menuGame;
        private ToolStripMenuItem _menuStartGame;
        private ToolStripMenuItem _menuSelectServer;
        private ToolStripMenuItem _menuExit;
        private ToolStripMenuItem _menuQuickCharge;
        private ToolStripMenuItem _menuMaintenance;
        private ToolStripMenuItem _menuCheckVersion;
        private ToolStripMenuItem _menuUpdate;
        private ToolStripMenuItem _menuRepair;
        private ToolStripMenuItem _menuClearCache;
        private ToolStripMenuItem _menuTools;
        private ToolStripMenuItem _menuOpenGameDirectory;
        private ToolStripMenuItem _menuCreateShortcut;
        private ToolStripMenuItem _menuSettings;
        private ToolStripMenuItem _menuGameRoot;
        private ToolStripMenuItem _menuTryWebViewNext;
        private ToolStripMenuItem _menuHelp;
        private ToolStripMenuItem _menuOfficialWebsite;
        private ToolStripMenuItem _menuBanInfo;
        private ToolStripMenuItem _menuQqCustomerService;
        private ToolStripMenuItem _menuWechatCustomerService;
        private ToolStripMenuItem _menuPhoneCustomerService;
        private ToolStripMenuItem _menuDownloadPage;
        private ToolStripMenuItem _menuAbout;
        private TableLayoutPanel _rootLayout;
        private TableLayoutPanel _topLayout;
        private TabControl _newsTabs;
        private TabPage _noticeTabPage;
        private TabPage _newsTabPage;
        private TabPage _activityTabPage;
        private ListView _noticeList;
        private ColumnHeader _noticeTitleColumn;
        private ColumnHeader _noticeDateColumn;
        private ListView _newsList;
        private ColumnHeader _newsTitleColumn;
        private ColumnHeader _newsDateColumn;
        private ListView _activityList;
        private ColumnHeader _activityTitleColumn;
        private ColumnHeader _activityDateColumn;
        private GroupBox _loginGroup;
        private TableLayoutPanel _loginLayout;
        private Label _lblPhoneCaption;
        private TextBox _txtPhone;
        private Button _btnSendCode;
        private Label _lblSmsCodeCaption;
        private TextBox _txtSmsCode;
        private Button _btnPhoneLogin;
        private Label _lblPhoneHint;
        private SplitContainer _middleSplit;
        private GroupBox _versionGroup;
        private TableLayoutPanel _versionLayout;
        private Label _lblServerCaption;
        private ComboBox _cmbServer;
        private Label _lblServerStatusCaption;
        private Label _lblServerStatus;
        private Label _lblVersionCaption;
        private Label _lblVersion;
        private ProgressBar _progressBar;
        private Label _lblProgress;
        private GroupBox _rolesGroup;
        private TableLayoutPanel _rolesLayout;
        private Label _lblCurrentRole;
        private DataGridView _gridRoles;
        private Button _btnUseRole;
        private Button _btnStart;
        private StatusStrip _statusStrip;
        private ToolStripStatusLabel _statusLabel;
        private ToolStripStatusLabel _versionStatusLabel;
        /// <summary>
        /// Runs in step with the grid: BindRoles adds grid row i from _roleRows[i], and
        /// GetSelectedRoleRow maps the selected grid row index back into this list.
        /// </summary>
        private List<MelleVexServerRoleDisplayItem> _roleRows = new List<MelleVexServerRoleDisplayItem>();

        /// <summary>
        /// InitializeComponent must run before WireEvents and RefreshLaunchModeMenu, because both
        /// touch controls that it creates. The manager events are hooked last, so their handlers
        /// can only fire once the labels and progress bar exist.
        /// </summary>
        public MiniLauncherForm()
        {
            Program.RegisterMiniLauncherForm(this);
            _launcherManager = new LauncherManager();
            _configManager = new ConfigManager();
            _phoneCodeTimer = new Timer();
            _phoneCodeTimer.Interval = 1000;
            _phoneCodeTimer.Tick += PhoneCodeTimerOnTick;

            InitializeComponent();
            WireEvents();
            RefreshLaunchModeMenu();
            SetStatus("待初始化");
            _launcherManager.UpdateProgressChanged += LauncherManagerOnUpdateProgressChanged;
            _launcherManager.UpdateMessage += LauncherManagerOnUpdateMessage;
            _launcherManager.StatusChanged += LauncherManagerOnStatusChanged;
        }

        /// <summary>
        /// Loads the configuration and runs a version check that updates only if auto-update is
        /// enabled. BindAll runs only if both succeed; on failure the panels keep their designer
        /// defaults and RunBusyAction shows the error.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            RunBusyAction("正在加载配置...", delegate
            {
                _launcherManager.LoadConfig();
                // The first flag comes from the stored auto-update setting; every later call in
                // this form passes explicit values.
                _launcherManager.CheckAndMaybeUpdate(ServerProfileManager.Instance.AutoUpdateEnabled, false);
            }, BindAll);
        }

        /// <summary>
        /// When Program has already requested an exit, closing proceeds with no prompt and without
        /// a second exit request. Otherwise a running update asks for confirmation, and answering
        /// No cancels the close before Program is told to exit.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (Program.LauncherExitRequested)
            {
                base.OnFormClosing(e);
                return;
            }

            if (_isUpdating)
            {
                if (MessageBox.Show(this, "当前正在更新中，确定要退出吗？", "确认",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }

            Program.RequestLauncherExit(this);
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Stops and unhooks the countdown timer and detaches the manager handlers, so later
        /// manager events no longer reach the closed form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Program.UnregisterMiniLauncherForm(this);
            _phoneCodeTimer.Stop();
            _phoneCodeTimer.Tick -= PhoneCodeTimerOnTick;
            _phoneCodeTimer.Dispose();
            _launcherManager.UpdateProgressChanged -= LauncherManagerOnUpdateProgressChanged;
            _launcherManager.UpdateMessage -= LauncherManagerOnUpdateMessage;
            _launcherManager.StatusChanged -= LauncherManagerOnStatusChanged;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Connects menus and controls to their actions. Several share a target: the start menu and
        /// button both call StartGame, a grid double-click and the use-role button both call
        /// UseSelectedRole, and all three news lists share one double-click handler.
        /// </summary>
        private void WireEvents()
        {
            _menuStartGame.Click += (s, e) => StartGame();
            // Only opens the drop-down. Choosing an entry then raises SelectedIndexChanged, which
            // performs the switch.
            _menuSelectServer.Click += (s, e) => _cmbServer.DroppedDown = true;
            // Close goes through OnFormClosing, so the update confirmation and the exit request
            // still apply.
            _menuExit.Click += (s, e) => Close();

            _menuQuickCharge.Click += (s, e) => OpenQuickCharge();
            _menuCheckVersion.Click += (s, e) => CheckVersion();
            _menuUpdate.Click += (s, e) => UpdateNow();
            _menuRepair.Click += (s, e) => RepairGame();
            _menuClearCache.Click += (s, e) => ClearCache();

            _menuOpenGameDirectory.Click += (s, e) => OpenGameDirectory();
            _menuCreateShortcut.Click += (s, e) => CreateDesktopShortcut();

            _menuGameRoot.Click += (s, e) => ChangeGameRoot();
            _menuTryWebViewNext.Click += MenuTryWebViewNextOnClick;

            _menuOfficialWebsite.Click += (s, e) => OpenExternalUrl("https://www.game-portal.example/");
            _menuBanInfo.Click += (s, e) => OpenExternalUrl("https://www.game-portal.example/fsb/index.htm");
            _menuQqCustomerService.Click += (s, e) => OpenExternalUrl(LauncherExternalLinks.GetQqCustomerServiceUrl());
            _menuWechatCustomerService.Click += (s, e) => OpenExternalUrl(LauncherExternalLinks.GetWechatCustomerServiceUrl());
            _menuPhoneCustomerService.Click += (s, e) => ShowCustomerPhone();
            _menuDownloadPage.Click += (s, e) => OpenExternalUrl("https://dl.game-portal.example/index.htm");
            _menuAbout.Click += (s, e) => MessageBox.Show(this,
                "枪林弹雨启动器\nv" + LauncherVersion.GetCurrent(),
                "关于", MessageBoxButtons.OK, MessageBoxIcon.Information);

            _btnSendCode.Click += (s, e) => SendPhoneCode();
            _btnPhoneLogin.Click += (s, e) => PhoneLogin();
            // Re-evaluates enablement on every keystroke, so the send and login buttons turn on as
            // soon as the input passes validation.
            _txtPhone.TextChanged += (s, e) => RefreshBusyState();
            _txtSmsCode.TextChanged += (s, e) => RefreshBusyState();

            _btnUseRole.Click += (s, e) => UseSelectedRole();
            _btnStart.Click += (s, e) => StartGame();

            _cmbServer.SelectedIndexChanged += CmbServerOnSelectedIndexChanged;
            _gridRoles.CellDoubleClick += (s, e) => UseSelectedRole();
            _gridRoles.SelectionChanged += (s, e) => RefreshCurrentRoleLabel();
            _noticeList.DoubleClick += NewsListOnDoubleClick;
            _newsList.DoubleClick += NewsListOnDoubleClick;
            _activityList.DoubleClick += NewsListOnDoubleClick;
        }

        /// <summary>
        /// Rebuilds every panel from the manager's state. RefreshBusyState runs last so that button
        /// enablement sees the rebuilt role grid and its selection.
        /// </summary>
        private void BindAll()
        {
            BindNews();
            BindServers();
            BindVersions();
            BindRoles();
            RefreshLaunchModeMenu();
            RefreshBusyState();
        }

        /// <summary>
        /// Clears all three lists first, so rebinding never duplicates entries. A null config or
        /// null news list leaves the lists empty, and each item goes to the list that its resolved
        /// category picks.
        /// </summary>
        private void BindNews()
        {
            _noticeList.Items.Clear();
            _newsList.Items.Clear();
            _activityList.Items.Clear();

            LauncherConfig config = _launcherManager.Config;
            if (config == null || config.News == null)
            {
                return;
            }

            foreach (NewsItem item in config.News)
            {
                ListView target = GetNewsListByCategory(ResolveNewsCategory(item));
                target.Items.Add(CreateNewsListViewItem(item));
            }
        }

        /// <summary>
        /// The NewsItem is kept in Tag so NewsListOnDoubleClick can read its Url. A null or empty
        /// title gets a placeholder, and a null date becomes an empty cell.
        /// </summary>
        private static ListViewItem CreateNewsListViewItem(NewsItem item)
        {
            ListViewItem viewItem = new ListViewItem(string.IsNullOrEmpty(item.Title) ? "(无标题)" : item.Title);
            viewItem.SubItems.Add(item.Date ?? string.Empty);
            viewItem.Tag = item;
            return viewItem;
        }

        /// <summary>
        /// Matching ignores case, and any category other than activity or news goes to the notice
        /// list.
        /// </summary>
        private ListView GetNewsListByCategory(string category)
        {
            if (string.Equals(category, "activity", StringComparison.OrdinalIgnoreCase))
            {
                return _activityList;
            }

            if (string.Equals(category, "news", StringComparison.OrdinalIgnoreCase))
            {
                return _newsList;
            }

            return _noticeList;
        }

        /// <summary>
        /// Tries the explicit Type first, after trimming and lower-casing it: keyword matches, then
        /// the codes 1, 2 and 3. Only then does it search the title plus content for keyword lists,
        /// and it falls back to notice. Order decides ties: Type "News-Event" contains both words,
        /// but activity is tested first, so it becomes activity. A null item or an item with all
        /// fields empty yields the text " ", no keyword matches, and the result is notice.
        /// </summary>
        private static string ResolveNewsCategory(NewsItem news)
        {
            string rawType = (news != null && news.Type != null ? news.Type : string.Empty).Trim().ToLowerInvariant();
            string combined = ((news != null && news.Title != null ? news.Title : string.Empty) + " " + (news != null && news.Content != null ? news.Content : string.Empty)).ToLowerInvariant();

            if (rawType.Contains("activity") || rawType.Contains("event") || rawType == "活动")
            {
                return "activity";
            }

            if (rawType.Contains("notice") || rawType.Contains("announce") || rawType == "公告")
            {
                return "notice";
            }

            if (rawType.Contains("news") || rawType.Contains("资讯") || rawType == "新闻")
            {
                return "news";
            }

            if (rawType == "1")
            {
                return "notice";
            }

            if (rawType == "2")
            {
                return "news";
            }

            if (rawType == "3")
            {
                return "activity";
            }

            if (ContainsAny(combined, "活动", "福利", "限时", "签到", "返利", "庆典"))
            {
                return "activity";
            }

            if (ContainsAny(combined, "公告", "维护", "停机", "修复", "封禁", "异常", "补偿"))
            {
                return "notice";
            }

            if (ContainsAny(combined, "新闻", "资讯", "采访", "前瞻", "视频", "预告"))
            {
                return "news";
            }

            return "notice";
        }

        /// <summary>
        /// Case-insensitive ordinal substring search that returns on the first keyword found. Null
        /// or empty text gives false, as does an empty keyword list.
        /// </summary>
        private static bool ContainsAny(string text, params string[] keywords)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            foreach (string keyword in keywords)
            {
                if (text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The guard flag is cleared in finally, so a failure while filling the combo cannot leave
        /// server switching suppressed. The selection is restored from the manager's SelectedServer
        /// and falls back to the first entry.
        /// </summary>
        private void BindServers()
        {
            _bindingServers = true;
            try
            {
                _cmbServer.Items.Clear();
                LauncherConfig config = _launcherManager.Config;
                if (config != null && config.Servers != null)
                {
                    foreach (ServerInfo server in config.Servers)
                    {
                        _cmbServer.Items.Add(server);
                    }
                }

                ServerInfo selectedServer = _launcherManager.SelectedServer;
                if (selectedServer != null)
                {
                    for (int i = 0; i < _cmbServer.Items.Count; i++)
                    {
                        ServerInfo item = _cmbServer.Items[i] as ServerInfo;
                        // Servers are matched by Id rather than by object reference.
                        if (item != null && item.Id == selectedServer.Id)
                        {
                            _cmbServer.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // No match, or no manager selection, selects index 0. Because _bindingServers is
                // set, this does not call SelectServer on the manager.
                if (_cmbServer.SelectedIndex < 0 && _cmbServer.Items.Count > 0)
                {
                    _cmbServer.SelectedIndex = 0;
                }
            }
            finally
            {
                _bindingServers = false;
            }

            // Runs after the guard is cleared and reads the manager's SelectedServer, not the
            // combo's selected item.
            RefreshServerStatusLabel();
        }

        /// <summary>
        /// Example: local 100 and remote 102 show "本地 100 / 最新 102". The status-bar label is
        /// refreshed with the current launcher version.
        /// </summary>
        private void BindVersions()
        {
            _lblVersion.Text = "本地 " + _launcherManager.LocalVersion + " / 最新 " + _launcherManager.RemoteVersion;
            _versionStatusLabel.Text = "启动器 v" + LauncherVersion.GetCurrent();
        }

        /// <summary>
        /// Replaces both the grid rows and _roleRows with the manager's items for the selected
        /// server. Role and VIP levels of zero or less show as blank cells, and a row whose
        /// IsSelected is true becomes selected. Because MultiSelect is false, a later selected row
        /// replaces an earlier one.
        /// </summary>
        private void BindRoles()
        {
            _gridRoles.Rows.Clear();
            _roleRows = _launcherManager.GetMelleVexRoleDisplayItemsForSelectedServer();
            foreach (MelleVexServerRoleDisplayItem item in _roleRows)
            {
                // The eight values must follow the column order added in InitializeComponent:
                // Selected, OpenId, RoleName, RoleLevel, VipLevel, HasRole, LastLogin, Tip.
                int index = _gridRoles.Rows.Add(
                    item.IsSelected ? "是" : string.Empty,
                    item.OpenId ?? string.Empty,
                    item.RoleName ?? string.Empty,
                    item.RoleLevel > 0 ? item.RoleLevel.ToString() : string.Empty,
                    item.VipLevel > 0 ? item.VipLevel.ToString() : string.Empty,
                    item.HasRole ? "是" : "否",
                    item.LastLoginTime ?? string.Empty,
                    item.Tip ?? string.Empty);

                if (item.IsSelected)
                {
                    _gridRoles.Rows[index].Selected = true;
                }
            }

            RefreshCurrentRoleLabel();
        }

        /// <summary>
        /// Unlike the grid, the label prints zero levels as numbers. For example, level 0 and VIP 0
        /// give "Lv.0 / VIP 0", and an empty role name is shown as the placeholder.
        /// </summary>
        private void RefreshCurrentRoleLabel()
        {
            MelleVexServerRoleDisplayItem selected = GetSelectedRoleRow();
            if (selected == null)
            {
                _lblCurrentRole.Text = "当前角色: 暂无";
                return;
            }

            _lblCurrentRole.Text = "当前角色: " + (string.IsNullOrEmpty(selected.RoleName) ? "(无角色)" : selected.RoleName)
                + " / Lv." + selected.RoleLevel + " / VIP " + selected.VipLevel + " / OpenID " + selected.OpenId;
        }

        /// <summary>
        /// Reads the manager's selection. Status 1 shows the maintenance text in Firebrick, and
        /// every other value shows the normal text in DarkGreen.
        /// </summary>
        private void RefreshServerStatusLabel()
        {
            ServerInfo selected = _launcherManager.SelectedServer;
            if (selected == null)
            {
                _lblServerStatus.Text = "未选择";
                _lblServerStatus.ForeColor = Color.DarkOrange;
                return;
            }

            _lblServerStatus.Text = selected.Status == 1 ? "维护" : "正常";
            _lblServerStatus.ForeColor = selected.Status == 1 ? Color.Firebrick : Color.DarkGreen;
        }

        /// <summary>
        /// Every control listed follows !_isBusy. On top of that, login also needs a valid phone
        /// and code, send-code needs a valid phone and a finished countdown, and use-role needs a
        /// selected row. Controls not listed here, such as quick charge, settings and help, stay
        /// enabled while busy.
        /// </summary>
        private void RefreshBusyState()
        {
            bool enabled = !_isBusy;
            _menuStartGame.Enabled = enabled;
            _menuCheckVersion.Enabled = enabled;
            _menuUpdate.Enabled = enabled;
            _menuRepair.Enabled = enabled;
            _menuClearCache.Enabled = enabled;
            _menuOpenGameDirectory.Enabled = enabled;
            _menuCreateShortcut.Enabled = enabled;
            _cmbServer.Enabled = enabled;
            _txtPhone.Enabled = enabled;
            _txtSmsCode.Enabled = enabled;
            _btnPhoneLogin.Enabled = enabled && IsValidPhoneNumber(_txtPhone.Text) && IsValidSmsCode(_txtSmsCode.Text);
            _btnSendCode.Enabled = enabled && IsValidPhoneNumber(_txtPhone.Text) && _phoneCodeRetryRemainingSeconds <= 0;
            _btnUseRole.Enabled = enabled && _gridRoles.SelectedRows.Count > 0;
            _btnStart.Enabled = enabled;
        }

        /// <summary>
        /// The menu is enabled only on Windows 10 or later, and its check mark mirrors the saved
        /// preferred UI mode, compared without regard to case.
        /// </summary>
        private void RefreshLaunchModeMenu()
        {
            bool supportsWebView = LauncherUiModeService.IsWindows10OrGreater();
            _menuTryWebViewNext.Enabled = supportsWebView;
            _menuTryWebViewNext.Checked = string.Equals(_launcherManager.PreferredLauncherUiMode, "WebView", StringComparison.OrdinalIgnoreCase);
            if (!supportsWebView)
            {
                // The tooltip is set only on unsupported systems and is never cleared here.
                _menuTryWebViewNext.ToolTipText = "当前系统只能使用 MiniLauncher";
            }
        }

        /// <summary>
        /// Ignores changes made by BindServers and selections that are not a ServerInfo. The worker
        /// selects the server, refreshes role state when allowed, and runs a version check without
        /// updating, and then BindAll redraws.
        /// </summary>
        private void CmbServerOnSelectedIndexChanged(object sender, EventArgs e)
        {
            if (_bindingServers)
            {
                return;
            }

            ServerInfo server = _cmbServer.SelectedItem as ServerInfo;
            if (server == null)
            {
                return;
            }

            RunBusyAction("正在切换区服...", delegate
            {
                _launcherManager.SelectServer(server.Id);
                // Role state is refreshed only when signed in on the MelleVex platform. Otherwise
                // only the server switch and version check run.
                if (_launcherManager.HasValidAuth && _launcherManager.IsMelleVexPlatform)
                {
                    _launcherManager.RefreshMelleVexAccountState(_launcherManager.MelleVexPhone, null);
                }
                // Runs on every switch, signed in or not, so the version label matches the new
                // server after BindAll.
                _launcherManager.CheckAndMaybeUpdate(false, false);
            }, BindAll);
        }

        /// <summary>
        /// Validates the trimmed phone on the UI thread. A non-OK result is turned into an
        /// exception, so RunBusyAction shows result.Msg, and only success starts the countdown.
        /// </summary>
        private void SendPhoneCode()
        {
            string phone = (_txtPhone.Text ?? string.Empty).Trim();
            if (!IsValidPhoneNumber(phone))
            {
                SetPhoneHint("请输入正确的 11 位手机号码", true);
                return;
            }

            RunBusyAction("正在发送验证码...", delegate
            {
                XhResult result = _launcherManager.SendMelleVexSmsCode(phone);
                if (!result.IsOk)
                {
                    throw new InvalidOperationException(result.Msg);
                }
            }, delegate
            {
                // The countdown starts at 99 seconds. PhoneCodeTimerOnTick counts it down and
                // restores the button once it reaches zero.
                _phoneCodeRetryRemainingSeconds = 99;
                _phoneCodeTimer.Start();
                SetPhoneHint("验证码已发送到 " + phone, false);
                RefreshBusyState();
            });
        }

        /// <summary>
        /// Both inputs are checked before any work is queued. The worker logs in, throws with the
        /// out message on failure, and then runs a version check. Success shows a hint and rebinds
        /// so that the roles for the new account appear.
        /// </summary>
        private void PhoneLogin()
        {
            string phone = (_txtPhone.Text ?? string.Empty).Trim();
            string code = (_txtSmsCode.Text ?? string.Empty).Trim();
            if (!IsValidPhoneNumber(phone))
            {
                SetPhoneHint("请输入正确的 11 位手机号码", true);
                return;
            }

            if (!IsValidSmsCode(code))
            {
                SetPhoneHint("请输入 4 到 6 位数字验证码", true);
                return;
            }

            RunBusyAction("正在登录...", delegate
            {
                string message;
                if (!_launcherManager.LoginMelleVexBySms(phone, code, out message).IsOk)
                {
                    throw new InvalidOperationException(message);
                }

                _launcherManager.CheckAndMaybeUpdate(false, false);
            }, delegate
            {
                SetPhoneHint("登录成功", false);
                BindAll();
            });
        }

        /// <summary>
        /// Needs a selected row with a non-blank OpenId. The worker submits that OpenId and throws
        /// result.Msg on failure, and success rebinds so the grid's current-role marker moves.
        /// </summary>
        private void UseSelectedRole()
        {
            MelleVexServerRoleDisplayItem item = GetSelectedRoleRow();
            if (item == null || string.IsNullOrWhiteSpace(item.OpenId))
            {
                SetStatus("请选择角色");
                return;
            }

            RunBusyAction("正在切换角色...", delegate
            {
                MelleVexAccountQueryResult result = _launcherManager.SubmitAndSwitchMelleVexOpenId(item.OpenId);
                if (!result.IsOk)
                {
                    throw new InvalidOperationException(result.Msg);
                }
            }, BindAll);
        }

        /// <summary>
        /// Takes the first selected grid row. The bounds check returns null if the grid index does
        /// not fall inside _roleRows.
        /// </summary>
        private MelleVexServerRoleDisplayItem GetSelectedRoleRow()
        {
            if (_gridRoles.SelectedRows.Count == 0)
            {
                return null;
            }

            int index = _gridRoles.SelectedRows[0].Index;
            if (index < 0 || index >= _roleRows.Count)
            {
                return null;
            }

            return _roleRows[index];
        }

        /// <summary>
        /// Calls the same routine as UpdateNow, but with both flags false where UpdateNow passes
        /// true.
        /// </summary>
        private void CheckVersion()
        {
            RunBusyAction("正在检查版本...", delegate
            {
                _launcherManager.CheckAndMaybeUpdate(false, false);
            }, BindAll);
        }

        /// <summary>
        /// _isUpdating is set inside the worker and reset in finally. The close confirmation
        /// therefore covers only the actual update, even when the update throws.
        /// </summary>
        private void UpdateNow()
        {
            RunBusyAction("正在更新...", delegate
            {
                try
                {
                    _isUpdating = true;
                    _launcherManager.CheckAndMaybeUpdate(true, true);
                }
                finally
                {
                    _isUpdating = false;
                }
            }, delegate { BindAll(); });
        }

        /// <summary>
        /// Confirmation runs on the UI thread before anything is queued, and any answer but Yes
        /// aborts. The repair itself uses the same _isUpdating try/finally as UpdateNow.
        /// </summary>
        private void RepairGame()
        {
            if (MessageBox.Show(this, "修复游戏会清理当前游戏目录中的首包残留，并清理用户文档目录下 firerush 内容。\n\n确定继续吗？",
                "修复游戏", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            RunBusyAction("正在修复游戏...", delegate
            {
                try
                {
                    _isUpdating = true;
                    _launcherManager.RepairGame();
                }
                finally
                {
                    _isUpdating = false;
                }
            }, delegate { BindAll(); });
        }

        /// <summary>
        /// Any answer but Yes aborts before work is queued, and the cache is cleared on the worker.
        /// </summary>
        private void ClearCache()
        {
            if (MessageBox.Show(this, "确定清理历史缓存吗？", "清理缓存",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            RunBusyAction("正在清理缓存...", delegate
            {
                _launcherManager.ClearCache();
            }, BindAll);
        }

        /// <summary>
        /// The folder dialog runs on the UI thread and starts at BaseGameRoot when that directory
        /// exists. The chosen path is copied out before the dialog is disposed, then validated and
        /// applied on the worker, where the out error becomes the failure message.
        /// </summary>
        private void ChangeGameRoot()
        {
            string selectedPath;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "请选择游戏目录";
                dialog.ShowNewFolderButton = true;
                if (!string.IsNullOrWhiteSpace(_launcherManager.BaseGameRoot) && System.IO.Directory.Exists(_launcherManager.BaseGameRoot))
                {
                    dialog.SelectedPath = _launcherManager.BaseGameRoot;
                }

                if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    return;
                }

                selectedPath = dialog.SelectedPath;
            }

            RunBusyAction("正在更新游戏目录...", delegate
            {
                string validated;
                string error;
                if (!_launcherManager.ChangeGameRoot(selectedPath, false, out validated, out error))
                {
                    throw new InvalidOperationException(error);
                }
            }, BindAll);
        }

        /// <summary>
        /// Runs on the UI thread, outside RunBusyAction. It opens GameRoot, not BaseGameRoot, and
        /// reports both a missing directory and a failed Explorer start in message boxes.
        /// </summary>
        private void OpenGameDirectory()
        {
            try
            {
                string root = _launcherManager.GameRoot;
                if (string.IsNullOrWhiteSpace(root) || !System.IO.Directory.Exists(root))
                {
                    MessageBox.Show(this, "游戏目录不存在: " + root, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                System.Diagnostics.Process.Start("explorer.exe", root);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "打开游戏目录失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Success only updates the status bar. Failure shows the out error in a message box.
        /// </summary>
        private void CreateDesktopShortcut()
        {
            string shortcutPath;
            string error;
            if (DesktopShortcutHelper.TryEnsureShortcut(out shortcutPath, out error))
            {
                SetStatus("桌面快捷方式已创建");
                return;
            }

            MessageBox.Show(this, "创建桌面快捷方式失败: " + error, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Checks run in order: config loaded, server selected, update needed, valid auth, then a
        /// warning about interfering processes. When an update is needed, the method offers it and
        /// returns either way, so the game never launches from that click. The busy action ends
        /// right after launch, so BindAll and the busy reset run while the game is still running.
        /// </summary>
        private void StartGame()
        {
            if (_launcherManager.Config == null)
            {
                MessageBox.Show(this, "配置尚未加载完成", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_launcherManager.SelectedServer == null)
            {
                MessageBox.Show(this, "请选择区服", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_launcherManager.NeedUpdate)
            {
                DialogResult result = MessageBox.Show(this, "检测到需要更新，是否立即更新？", "更新",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    UpdateNow();
                }
                return;
            }

            if (!_launcherManager.HasValidAuth)
            {
                MessageBox.Show(this, "请先完成手机登录并选择角色", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<string> dangerous = _launcherManager.DetectDangerousProcesses();
            if (dangerous.Count > 0)
            {
                DialogResult result = MessageBox.Show(this, "检测到可能影响游戏的进程:\n" + string.Join(", ", dangerous.ToArray()) + "\n\n是否继续启动？",
                    "启动确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result != DialogResult.Yes)
                {
                    return;
                }
            }

            RunBusyAction("正在启动游戏...", delegate
            {
                string error;
                System.Diagnostics.Process process = _launcherManager.LaunchGame(out error);
                if (process == null)
                {
                    throw new InvalidOperationException(error);
                }

                // The launch body runs on a worker thread, so hiding the form goes through
                // SafeInvoke.
                SafeInvoke(delegate
                {
                    SetStatus("游戏已启动，登录器已隐藏，等待游戏退出...");
                    Hide();
                });

                // A separate work item waits for the game. That lets the busy action finish right
                // away instead of blocking a busy slot until the game exits.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        // Exceptions from waiting are swallowed, so disposal and re-showing the
                        // form still happen.
                        process.WaitForExit();
                    }
                    catch
                    {
                    }
                    process.Dispose();

                    SafeInvoke(delegate
                    {
                        Show();
                        Activate();
                        SetStatus("游戏已退出");
                    });
                });
            }, BindAll);
        }

        /// <summary>
        /// CheckOnClick has already flipped Checked before Click fires, so Checked is the new
        /// choice and is saved as "WebView" or "Mini". On systems older than Windows 10 the check
        /// is forced back off and nothing is saved.
        /// </summary>
        private void MenuTryWebViewNextOnClick(object sender, EventArgs e)
        {
            if (!LauncherUiModeService.IsWindows10OrGreater())
            {
                _menuTryWebViewNext.Checked = false;
                MessageBox.Show(this, "当前系统只能使用 MiniLauncher。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string mode = _menuTryWebViewNext.Checked ? "WebView" : "Mini";
            _launcherManager.SavePreferredLauncherUiMode(mode);
            SetStatus(_menuTryWebViewNext.Checked ? "下次将尝试启动 WebView" : "下次将启动 MiniLauncher");
        }

        /// <summary>
        /// The sender tells which of the three lists was clicked. The first selected item's Tag,
        /// set by CreateNewsListViewItem, supplies the Url, and a missing Url only updates the
        /// status bar.
        /// </summary>
        private void NewsListOnDoubleClick(object sender, EventArgs e)
        {
            ListView list = sender as ListView;
            if (list == null || list.SelectedItems.Count == 0)
            {
                return;
            }

            NewsItem item = list.SelectedItems[0].Tag as NewsItem;
            if (item == null || string.IsNullOrWhiteSpace(item.Url))
            {
                SetStatus("该资讯暂无详情链接");
                return;
            }

            OpenExternalUrl(item.Url);
        }


        /// <summary>
        /// Runs directly on the UI thread. Its menu is not in RefreshBusyState, so it can be used
        /// while a busy action is running. The shop address comes from the auth, the selected
        /// server and the role's OpenId.
        /// </summary>
        private void OpenQuickCharge()
        {
            // Quick charge requires all of the following, in order: valid auth on the MelleVex
            // platform, a selected server, and a selected row that has a role. That row's ServerId
            // must equal the selected server and its OpenId must be non-blank.
            if (_launcherManager.Auth == null || !_launcherManager.HasValidAuth || !AuthPlatform.IsMelleVex(_launcherManager.Auth.Platform))
            {
                MessageBox.Show(this, "请先完成星辉手机登录，再打开快速充值。", "快速充值", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_launcherManager.SelectedServer == null)
            {
                MessageBox.Show(this, "请先选择区服，再打开快速充值。", "快速充值", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            MelleVexServerRoleDisplayItem role = GetSelectedRoleRow();
            // The ServerId check stops a row from another server from being charged while the grid
            // still shows it.
            if (role == null || !role.HasRole || role.ServerId != _launcherManager.SelectedServer.Id || string.IsNullOrWhiteSpace(role.OpenId))
            {
                MessageBox.Show(this, "请先选择当前区服的充值角色。", "快速充值", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string url = LauncherExternalLinks.BuildMelleVexShopUrl(_launcherManager.Auth, _launcherManager.SelectedServer, role.OpenId);
            OpenExternalUrl(url);
            SetStatus("已打开快速充值");
        }

        private void ShowCustomerPhone()
        {
            MessageBox.Show(this, "客服电话: " + LauncherExternalLinks.CustomerPhone, "客服电话", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// A blank URL returns without any message. UseShellExecute makes the operating system open
        /// the URL with its default handler, and any exception is shown in a message box.
        /// </summary>
        private void OpenExternalUrl(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return;
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "打开链接失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Fires on the manager's thread and is marshalled through SafeInvoke. Progress is clamped
        /// to 0..100 because ProgressBar.Value throws outside its default range. Speed is converted
        /// to megabytes: 2621440 bytes per second shows as 2.5MB/s, and zero or negative speeds
        /// show 0.0.
        /// </summary>
        private void LauncherManagerOnUpdateProgressChanged(object sender, UpdateProgressEventArgs e)
        {
            SafeInvoke(delegate
            {
                int progress = Math.Max(0, Math.Min(100, e.OverallProgress));
                _progressBar.Value = progress;
                double speedMb = e.SpeedBytesPerSecond <= 0 ? 0 : e.SpeedBytesPerSecond / 1024.0 / 1024.0;
                _lblProgress.Text = string.Format("更新进度: {0}% {1} {2:F1}MB/s", progress, e.CurrentFile ?? string.Empty, speedMb);
            });
        }

        /// <summary>
        /// Update messages and status changes both end up in the single status label.
        /// </summary>
        private void LauncherManagerOnUpdateMessage(string message)
        {
            SafeInvoke(delegate { SetStatus(message); });
        }

        private void LauncherManagerOnStatusChanged(string message)
        {
            SafeInvoke(delegate { SetStatus(message); });
        }

        /// <summary>
        /// Example: starting at 99, the first tick shows "98秒". When 1 drops to 0, the timer stops
        /// and the button text resets. RefreshBusyState then re-enables the button if the phone is
        /// still valid.
        /// </summary>
        private void PhoneCodeTimerOnTick(object sender, EventArgs e)
        {
            if (_phoneCodeRetryRemainingSeconds > 0)
            {
                _phoneCodeRetryRemainingSeconds--;
            }

            if (_phoneCodeRetryRemainingSeconds <= 0)
            {
                _phoneCodeTimer.Stop();
                _btnSendCode.Text = "获取验证码";
            }
            else
            {
                _btnSendCode.Text = _phoneCodeRetryRemainingSeconds + "秒";
            }

            RefreshBusyState();
        }

        private void SetPhoneHint(string message, bool isError)
        {
            _lblPhoneHint.Text = message;
            _lblPhoneHint.ForeColor = isError ? Color.Firebrick : Color.DarkGreen;
        }

        /// <summary>
        /// Every status message gets the same prefix, and null becomes an empty message.
        /// </summary>
        private void SetStatus(string message)
        {
            _statusLabel.Text = "状态: " + (message ?? string.Empty);
        }

        /// <summary>
        /// Allows only one action at a time: a call made while busy only sets a status message, and
        /// its action is dropped, not queued. Exceptions from the worker are logged and shown.
        /// afterSuccess runs only when the action did not throw, and RefreshBusyState runs in both
        /// cases.
        /// </summary>
        private void RunBusyAction(string status, Action action, Action afterSuccess)
        {
            if (_isBusy)
            {
                SetStatus("当前有任务在执行，请稍后重试");
                return;
            }

            _isBusy = true;
            SetStatus(status);
            RefreshBusyState();

            // The action runs on a thread-pool thread, so it must not touch controls except
            // through SafeInvoke.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                Exception failure = null;
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    failure = ex;
                    Logger.Error("MiniLauncher 操作失败", ex);
                }

                // The busy flag is cleared on the UI thread before afterSuccess runs. A callback
                // that starts another busy action is therefore accepted.
                SafeInvoke(delegate
                {
                    _isBusy = false;
                    if (failure != null)
                    {
                        SetStatus("操作失败: " + failure.Message);
                        MessageBox.Show(this, failure.Message, "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else if (afterSuccess != null)
                    {
                        afterSuccess();
                    }

                    RefreshBusyState();
                });
            });
        }

        /// <summary>
        /// Drops the action if the form is disposed. From another thread it posts the action with
        /// BeginInvoke and does not wait; on the UI thread it runs the action at once.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Requires exactly 11 characters after trimming, all accepted by char.IsDigit, which
        /// accepts any Unicode decimal digit, not just ASCII 0-9. For example, " 13800000000 "
        /// passes and "1380000000" (10 digits) fails.
        /// </summary>
        private static bool IsValidPhoneNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length != 11)
            {
                return false;
            }

            string text = value.Trim();
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Requires 4 to 6 digits after trimming. "1234" and " 123456 " pass, while "123" and
        /// "12a4" fail.
        /// </summary>
        private static bool IsValidSmsCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            if (value.Length < 4 || value.Length > 6)
            {
                return false;
            }

            foreach (char ch in value)
            {
                if (!char.IsDigit(ch))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Disposes the designer component container and then the form's base resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout with layout suspended. The root table has four rows: a fixed 250-pixel
        /// top row with news tabs and the login box split 42 to 58, a filling middle split with
        /// version and server on the left at 310 and roles on the right, a 56-pixel start button
        /// and a 24-pixel status strip. The role grid's eight columns are added here in the order
        /// BindRoles fills them, and it is read-only with single full-row selection.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new global::System.ComponentModel.Container();
            this._menuStrip = new global::System.Windows.Forms.MenuStrip();
            this._menuGame = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuStartGame = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuSelectServer = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuExit = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuQuickCharge = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuMaintenance = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuCheckVersion = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuUpdate = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuRepair = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuClearCache = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuTools = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuOpenGameDirectory = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuCreateShortcut = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuSettings = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuGameRoot = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuTryWebViewNext = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuHelp = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuOfficialWebsite = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuBanInfo = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuQqCustomerService = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuWechatCustomerService = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuPhoneCustomerService = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuDownloadPage = new global::System.Windows.Forms.ToolStripMenuItem();
            this._menuAbout = new global::System.Windows.Forms.ToolStripMenuItem();
            this._rootLayout = new global::System.Windows.Forms.TableLayoutPanel();
            this._topLayout = new global::System.Windows.Forms.TableLayoutPanel();
            this._newsTabs = new global::System.Windows.Forms.TabControl();
            this._noticeTabPage = new global::System.Windows.Forms.TabPage();
            this._noticeList = new global::System.Windows.Forms.ListView();
            this._noticeTitleColumn = new global::System.Windows.Forms.ColumnHeader();
            this._noticeDateColumn = new global::System.Windows.Forms.ColumnHeader();
            this._newsTabPage = new global::System.Windows.Forms.TabPage();
            this._newsList = new global::System.Windows.Forms.ListView();
            this._newsTitleColumn = new global::System.Windows.Forms.ColumnHeader();
            this._newsDateColumn = new global::System.Windows.Forms.ColumnHeader();
            this._activityTabPage = new global::System.Windows.Forms.TabPage();
            this._activityList = new global::System.Windows.Forms.ListView();
            this._activityTitleColumn = new global::System.Windows.Forms.ColumnHeader();
            this._activityDateColumn = new global::System.Windows.Forms.ColumnHeader();
            this._loginGroup = new global::System.Windows.Forms.GroupBox();
            this._loginLayout = new global::System.Windows.Forms.TableLayoutPanel();
            this._lblPhoneCaption = new global::System.Windows.Forms.Label();
            this._txtPhone = new global::System.Windows.Forms.TextBox();
            this._btnSendCode = new global::System.Windows.Forms.Button();
            this._lblSmsCodeCaption = new global::System.Windows.Forms.Label();
            this._txtSmsCode = new global::System.Windows.Forms.TextBox();
            this._btnPhoneLogin = new global::System.Windows.Forms.Button();
            this._lblPhoneHint = new global::System.Windows.Forms.Label();
            this._middleSplit = new global::System.Windows.Forms.SplitContainer();
            this._versionGroup = new global::System.Windows.Forms.GroupBox();
            this._versionLayout = new global::System.Windows.Forms.TableLayoutPanel();
            this._lblServerCaption = new global::System.Windows.Forms.Label();
            this._cmbServer = new global::System.Windows.Forms.ComboBox();
            this._lblServerStatusCaption = new global::System.Windows.Forms.Label();
            this._lblServerStatus = new global::System.Windows.Forms.Label();
            this._lblVersionCaption = new global::System.Windows.Forms.Label();
            this._lblVersion = new global::System.Windows.Forms.Label();
            this._progressBar = new global::System.Windows.Forms.ProgressBar();
            this._lblProgress = new global::System.Windows.Forms.Label();
            this._rolesGroup = new global::System.Windows.Forms.GroupBox();
            this._rolesLayout = new global::System.Windows.Forms.TableLayoutPanel();
            this._lblCurrentRole = new global::System.Windows.Forms.Label();
            this._gridRoles = new global::System.Windows.Forms.DataGridView();
            this._btnUseRole = new global::System.Windows.Forms.Button();
            this._btnStart = new global::System.Windows.Forms.Button();
            this._statusStrip = new global::System.Windows.Forms.StatusStrip();
            this._statusLabel = new global::System.Windows.Forms.ToolStripStatusLabel();
            this._versionStatusLabel = new global::System.Windows.Forms.ToolStripStatusLabel();
            this._menuStrip.SuspendLayout();
            this._rootLayout.SuspendLayout();
            this._topLayout.SuspendLayout();
            this._newsTabs.SuspendLayout();
            this._noticeTabPage.SuspendLayout();
            this._newsTabPage.SuspendLayout();
            this._activityTabPage.SuspendLayout();
            this._loginGroup.SuspendLayout();
            this._loginLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._middleSplit)).BeginInit();
            this._middleSplit.Panel1.SuspendLayout();
            this._middleSplit.Panel2.SuspendLayout();
            this._middleSplit.SuspendLayout();
            this._versionGroup.SuspendLayout();
            this._versionLayout.SuspendLayout();
            this._rolesGroup.SuspendLayout();
            this._rolesLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._gridRoles)).BeginInit();
            this._statusStrip.SuspendLayout();
            this.SuspendLayout();
            this._menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._menuGame,
            this._menuQuickCharge,
            this._menuMaintenance,
            this._menuTools,
            this._menuSettings,
            this._menuHelp});
            this._menuStrip.Location = new global::System.Drawing.Point(0, 0);
            this._menuStrip.Name = "_menuStrip";
            this._menuStrip.Size = new global::System.Drawing.Size(960, 25);
            this._menuStrip.TabIndex = 0;
            this._menuGame.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._menuStartGame,
            this._menuSelectServer,
            new global::System.Windows.Forms.ToolStripSeparator(),
            this._menuExit});
            this._menuGame.Name = "_menuGame";
            this._menuGame.Size = new global::System.Drawing.Size(44, 21);
            this._menuGame.Text = "游戏";
            this._menuStartGame.Name = "_menuStartGame";
            this._menuStartGame.Size = new global::System.Drawing.Size(136, 22);
            this._menuStartGame.Text = "开始游戏";
            this._menuSelectServer.Name = "_menuSelectServer";
            this._menuSelectServer.Size = new global::System.Drawing.Size(136, 22);
            this._menuSelectServer.Text = "选择区服...";
            this._menuExit.Name = "_menuExit";
            this._menuExit.Size = new global::System.Drawing.Size(136, 22);
            this._menuExit.Text = "退出";
            this._menuQuickCharge.Name = "_menuQuickCharge";
            this._menuQuickCharge.Size = new global::System.Drawing.Size(68, 21);
            this._menuQuickCharge.Text = "快速充值";

            this._menuMaintenance.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._menuCheckVersion,
            this._menuUpdate,
            new global::System.Windows.Forms.ToolStripSeparator(),
            this._menuRepair,
            this._menuClearCache});
            this._menuMaintenance.Name = "_menuMaintenance";
            this._menuMaintenance.Size = new global::System.Drawing.Size(44, 21);
            this._menuMaintenance.Text = "维护";
            this._menuCheckVersion.Name = "_menuCheckVersion";
            this._menuCheckVersion.Size = new global::System.Drawing.Size(124, 22);
            this._menuCheckVersion.Text = "检查版本";
            this._menuUpdate.Name = "_menuUpdate";
            this._menuUpdate.Size = new global::System.Drawing.Size(124, 22);
            this._menuUpdate.Text = "立即更新";
            this._menuRepair.Name = "_menuRepair";
            this._menuRepair.Size = new global::System.Drawing.Size(124, 22);
            this._menuRepair.Text = "修复游戏";
            this._menuClearCache.Name = "_menuClearCache";
            this._menuClearCache.Size = new global::System.Drawing.Size(124, 22);
            this._menuClearCache.Text = "清理缓存";

            this._menuTools.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._menuOpenGameDirectory,
            this._menuCreateShortcut});
            this._menuTools.Name = "_menuTools";
            this._menuTools.Size = new global::System.Drawing.Size(44, 21);
            this._menuTools.Text = "工具";
            this._menuOpenGameDirectory.Name = "_menuOpenGameDirectory";
            this._menuOpenGameDirectory.Size = new global::System.Drawing.Size(148, 22);
            this._menuOpenGameDirectory.Text = "打开游戏目录";
            this._menuCreateShortcut.Name = "_menuCreateShortcut";
            this._menuCreateShortcut.Size = new global::System.Drawing.Size(148, 22);
            this._menuCreateShortcut.Text = "创建桌面图标";

            this._menuSettings.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._menuGameRoot,
            this._menuTryWebViewNext});
            this._menuSettings.Name = "_menuSettings";
            this._menuSettings.Size = new global::System.Drawing.Size(44, 21);
            this._menuSettings.Text = "设置";
            this._menuGameRoot.Name = "_menuGameRoot";
            this._menuGameRoot.Size = new global::System.Drawing.Size(197, 22);
            this._menuGameRoot.Text = "游戏目录...";
            this._menuTryWebViewNext.CheckOnClick = true;
            this._menuTryWebViewNext.Name = "_menuTryWebViewNext";
            this._menuTryWebViewNext.Size = new global::System.Drawing.Size(197, 22);
            this._menuTryWebViewNext.Text = "下次尝试启动 WebView";

            this._menuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._menuOfficialWebsite,
            this._menuBanInfo,
            new global::System.Windows.Forms.ToolStripSeparator(),
            this._menuQqCustomerService,
            this._menuWechatCustomerService,
            this._menuPhoneCustomerService,
            new global::System.Windows.Forms.ToolStripSeparator(),
            this._menuDownloadPage,
            this._menuAbout});
            this._menuHelp.Name = "_menuHelp";
            this._menuHelp.Size = new global::System.Drawing.Size(44, 21);
            this._menuHelp.Text = "帮助";
            this._menuOfficialWebsite.Name = "_menuOfficialWebsite";
            this._menuOfficialWebsite.Size = new global::System.Drawing.Size(190, 22);
            this._menuOfficialWebsite.Text = "游戏官网";
            this._menuBanInfo.Name = "_menuBanInfo";
            this._menuBanInfo.Size = new global::System.Drawing.Size(190, 22);
            this._menuBanInfo.Text = "封禁信息";
            this._menuQqCustomerService.Name = "_menuQqCustomerService";
            this._menuQqCustomerService.Size = new global::System.Drawing.Size(190, 22);
            this._menuQqCustomerService.Text = "QQ客服二维码";
            this._menuWechatCustomerService.Name = "_menuWechatCustomerService";
            this._menuWechatCustomerService.Size = new global::System.Drawing.Size(190, 22);
            this._menuWechatCustomerService.Text = "微信客服二维码";
            this._menuPhoneCustomerService.Name = "_menuPhoneCustomerService";
            this._menuPhoneCustomerService.Size = new global::System.Drawing.Size(190, 22);
            this._menuPhoneCustomerService.Text = "客服电话 0000-00000000";
            this._menuDownloadPage.Name = "_menuDownloadPage";
            this._menuDownloadPage.Size = new global::System.Drawing.Size(190, 22);
            this._menuDownloadPage.Text = "打开下载页";
            this._menuAbout.Name = "_menuAbout";
            this._menuAbout.Size = new global::System.Drawing.Size(190, 22);
            this._menuAbout.Text = "关于";

            this._rootLayout.ColumnCount = 1;
            this._rootLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this._rootLayout.Controls.Add(this._topLayout, 0, 0);
            this._rootLayout.Controls.Add(this._middleSplit, 0, 1);
            this._rootLayout.Controls.Add(this._btnStart, 0, 2);
            this._rootLayout.Controls.Add(this._statusStrip, 0, 3);
            this._rootLayout.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._rootLayout.Location = new global::System.Drawing.Point(0, 0);
            this._rootLayout.Name = "_rootLayout";
            this._rootLayout.Padding = new global::System.Windows.Forms.Padding(10, 8, 10, 6);
            this._rootLayout.RowCount = 4;
            this._rootLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 250F));
            this._rootLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this._rootLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 56F));
            this._rootLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 24F));
            this._rootLayout.Size = new global::System.Drawing.Size(960, 620);
            this._rootLayout.TabIndex = 1;

            this._topLayout.ColumnCount = 2;
            this._topLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 42F));
            this._topLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 58F));
            this._topLayout.Controls.Add(this._newsTabs, 0, 0);
            this._topLayout.Controls.Add(this._loginGroup, 1, 0);
            this._topLayout.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._topLayout.Location = new global::System.Drawing.Point(13, 35);
            this._topLayout.Name = "_topLayout";
            this._topLayout.RowCount = 1;
            this._topLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this._topLayout.Size = new global::System.Drawing.Size(934, 244);
            this._topLayout.TabIndex = 0;

            this._newsTabs.Controls.Add(this._noticeTabPage);
            this._newsTabs.Controls.Add(this._newsTabPage);
            this._newsTabs.Controls.Add(this._activityTabPage);
            this._newsTabs.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._newsTabs.Location = new global::System.Drawing.Point(3, 3);
            this._newsTabs.Name = "_newsTabs";
            this._newsTabs.SelectedIndex = 0;
            this._newsTabs.Size = new global::System.Drawing.Size(386, 238);
            this._newsTabs.TabIndex = 0;
            this._noticeTabPage.Controls.Add(this._noticeList);
            this._noticeTabPage.Location = new global::System.Drawing.Point(4, 26);
            this._noticeTabPage.Name = "_noticeTabPage";
            this._noticeTabPage.Padding = new global::System.Windows.Forms.Padding(3);
            this._noticeTabPage.Size = new global::System.Drawing.Size(378, 208);
            this._noticeTabPage.TabIndex = 0;
            this._noticeTabPage.Text = "公告";
            this._noticeTabPage.UseVisualStyleBackColor = true;
            this._noticeList.Columns.AddRange(new global::System.Windows.Forms.ColumnHeader[] {
            this._noticeTitleColumn,
            this._noticeDateColumn});
            this._noticeList.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._noticeList.FullRowSelect = true;
            this._noticeList.HideSelection = false;
            this._noticeList.Location = new global::System.Drawing.Point(3, 3);
            this._noticeList.Name = "_noticeList";
            this._noticeList.Size = new global::System.Drawing.Size(372, 202);
            this._noticeList.TabIndex = 0;
            this._noticeList.UseCompatibleStateImageBehavior = false;
            this._noticeList.View = global::System.Windows.Forms.View.Details;
            this._noticeTitleColumn.Text = "标题";
            this._noticeTitleColumn.Width = 260;
            this._noticeDateColumn.Text = "日期";
            this._noticeDateColumn.Width = 90;
            this._newsTabPage.Controls.Add(this._newsList);
            this._newsTabPage.Location = new global::System.Drawing.Point(4, 26);
            this._newsTabPage.Name = "_newsTabPage";
            this._newsTabPage.Padding = new global::System.Windows.Forms.Padding(3);
            this._newsTabPage.Size = new global::System.Drawing.Size(378, 208);
            this._newsTabPage.TabIndex = 1;
            this._newsTabPage.Text = "新闻";
            this._newsTabPage.UseVisualStyleBackColor = true;
            this._newsList.Columns.AddRange(new global::System.Windows.Forms.ColumnHeader[] {
            this._newsTitleColumn,
            this._newsDateColumn});
            this._newsList.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._newsList.FullRowSelect = true;
            this._newsList.HideSelection = false;
            this._newsList.Location = new global::System.Drawing.Point(3, 3);
            this._newsList.Name = "_newsList";
            this._newsList.Size = new global::System.Drawing.Size(372, 202);
            this._newsList.TabIndex = 0;
            this._newsList.UseCompatibleStateImageBehavior = false;
            this._newsList.View = global::System.Windows.Forms.View.Details;
            this._newsTitleColumn.Text = "标题";
            this._newsTitleColumn.Width = 260;
            this._newsDateColumn.Text = "日期";
            this._newsDateColumn.Width = 90;
            this._activityTabPage.Controls.Add(this._activityList);
            this._activityTabPage.Location = new global::System.Drawing.Point(4, 26);
            this._activityTabPage.Name = "_activityTabPage";
            this._activityTabPage.Padding = new global::System.Windows.Forms.Padding(3);
            this._activityTabPage.Size = new global::System.Drawing.Size(378, 208);
            this._activityTabPage.TabIndex = 2;
            this._activityTabPage.Text = "活动";
            this._activityTabPage.UseVisualStyleBackColor = true;
            this._activityList.Columns.AddRange(new global::System.Windows.Forms.ColumnHeader[] {
            this._activityTitleColumn,
            this._activityDateColumn});
            this._activityList.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._activityList.FullRowSelect = true;
            this._activityList.HideSelection = false;
            this._activityList.Location = new global::System.Drawing.Point(3, 3);
            this._activityList.Name = "_activityList";
            this._activityList.Size = new global::System.Drawing.Size(372, 202);
            this._activityList.TabIndex = 0;
            this._activityList.UseCompatibleStateImageBehavior = false;
            this._activityList.View = global::System.Windows.Forms.View.Details;
            this._activityTitleColumn.Text = "标题";
            this._activityTitleColumn.Width = 260;
            this._activityDateColumn.Text = "日期";
            this._activityDateColumn.Width = 90;

            this._loginGroup.Controls.Add(this._loginLayout);
            this._loginGroup.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._loginGroup.Location = new global::System.Drawing.Point(395, 3);
            this._loginGroup.Name = "_loginGroup";
            this._loginGroup.Size = new global::System.Drawing.Size(536, 238);
            this._loginGroup.TabIndex = 1;
            this._loginGroup.TabStop = false;
            this._loginGroup.Text = "手机登录";
            this._loginLayout.ColumnCount = 4;
            this._loginLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Absolute, 70F));
            this._loginLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this._loginLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Absolute, 95F));
            this._loginLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Absolute, 95F));
            this._loginLayout.Controls.Add(this._lblPhoneCaption, 0, 0);
            this._loginLayout.Controls.Add(this._txtPhone, 1, 0);
            this._loginLayout.Controls.Add(this._btnSendCode, 2, 0);
            this._loginLayout.Controls.Add(this._lblSmsCodeCaption, 0, 1);
            this._loginLayout.Controls.Add(this._txtSmsCode, 1, 1);
            this._loginLayout.Controls.Add(this._btnPhoneLogin, 2, 1);
            this._loginLayout.Controls.Add(this._lblPhoneHint, 0, 2);
            this._loginLayout.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._loginLayout.Location = new global::System.Drawing.Point(3, 19);
            this._loginLayout.Name = "_loginLayout";
            this._loginLayout.Padding = new global::System.Windows.Forms.Padding(8);
            this._loginLayout.RowCount = 4;
            this._loginLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 34F));
            this._loginLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 34F));
            this._loginLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 40F));
            this._loginLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this._loginLayout.Size = new global::System.Drawing.Size(530, 216);
            this._loginLayout.TabIndex = 0;
            this._lblPhoneCaption.Anchor = global::System.Windows.Forms.AnchorStyles.Left;
            this._lblPhoneCaption.AutoSize = true;
            this._lblPhoneCaption.Location = new global::System.Drawing.Point(11, 16);
            this._lblPhoneCaption.Name = "_lblPhoneCaption";
            this._lblPhoneCaption.Size = new global::System.Drawing.Size(56, 17);
            this._lblPhoneCaption.TabIndex = 0;
            this._lblPhoneCaption.Text = "手机号:";
            this._txtPhone.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._txtPhone.Location = new global::System.Drawing.Point(81, 11);
            this._txtPhone.MaxLength = 11;
            this._txtPhone.Name = "_txtPhone";
            this._txtPhone.Size = new global::System.Drawing.Size(248, 23);
            this._txtPhone.TabIndex = 1;
            this._btnSendCode.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._btnSendCode.Location = new global::System.Drawing.Point(335, 11);
            this._btnSendCode.Name = "_btnSendCode";
            this._btnSendCode.Size = new global::System.Drawing.Size(89, 28);
            this._btnSendCode.TabIndex = 2;
            this._btnSendCode.Text = "获取验证码";
            this._btnSendCode.UseVisualStyleBackColor = true;
            this._lblSmsCodeCaption.Anchor = global::System.Windows.Forms.AnchorStyles.Left;
            this._lblSmsCodeCaption.AutoSize = true;
            this._lblSmsCodeCaption.Location = new global::System.Drawing.Point(11, 50);
            this._lblSmsCodeCaption.Name = "_lblSmsCodeCaption";
            this._lblSmsCodeCaption.Size = new global::System.Drawing.Size(56, 17);
            this._lblSmsCodeCaption.TabIndex = 3;
            this._lblSmsCodeCaption.Text = "验证码:";
            this._txtSmsCode.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._txtSmsCode.Location = new global::System.Drawing.Point(81, 45);
            this._txtSmsCode.MaxLength = 6;
            this._txtSmsCode.Name = "_txtSmsCode";
            this._txtSmsCode.Size = new global::System.Drawing.Size(248, 23);
            this._txtSmsCode.TabIndex = 4;
            this._btnPhoneLogin.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._btnPhoneLogin.Location = new global::System.Drawing.Point(335, 45);
            this._btnPhoneLogin.Name = "_btnPhoneLogin";
            this._btnPhoneLogin.Size = new global::System.Drawing.Size(89, 28);
            this._btnPhoneLogin.TabIndex = 5;
            this._btnPhoneLogin.Text = "登录/注册";
            this._btnPhoneLogin.UseVisualStyleBackColor = true;
            this._loginLayout.SetColumnSpan(this._lblPhoneHint, 4);
            this._lblPhoneHint.AutoEllipsis = true;
            this._lblPhoneHint.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._lblPhoneHint.ForeColor = global::System.Drawing.Color.DarkGreen;
            this._lblPhoneHint.Location = new global::System.Drawing.Point(11, 76);
            this._lblPhoneHint.Name = "_lblPhoneHint";
            this._lblPhoneHint.Size = new global::System.Drawing.Size(508, 40);
            this._lblPhoneHint.TabIndex = 6;
            this._lblPhoneHint.Text = "请输入手机号并获取验证码";
            this._lblPhoneHint.TextAlign = global::System.Drawing.ContentAlignment.MiddleLeft;
            this._middleSplit.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._middleSplit.Location = new global::System.Drawing.Point(13, 285);
            this._middleSplit.Name = "_middleSplit";
            this._middleSplit.Panel1.Controls.Add(this._versionGroup);
            this._middleSplit.Panel2.Controls.Add(this._rolesGroup);
            this._middleSplit.Size = new global::System.Drawing.Size(934, 249);
            this._middleSplit.SplitterDistance = 310;
            this._middleSplit.TabIndex = 1;
            this._versionGroup.Controls.Add(this._versionLayout);
            this._versionGroup.Controls.Add(this._lblProgress);
            this._versionGroup.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._versionGroup.Location = new global::System.Drawing.Point(0, 0);
            this._versionGroup.Name = "_versionGroup";
            this._versionGroup.Size = new global::System.Drawing.Size(310, 249);
            this._versionGroup.TabIndex = 0;
            this._versionGroup.TabStop = false;
            this._versionGroup.Text = "版本与区服";
            this._versionLayout.ColumnCount = 2;
            this._versionLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Absolute, 80F));
            this._versionLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this._versionLayout.Controls.Add(this._lblServerCaption, 0, 0);
            this._versionLayout.Controls.Add(this._cmbServer, 1, 0);
            this._versionLayout.Controls.Add(this._lblServerStatusCaption, 0, 1);
            this._versionLayout.Controls.Add(this._lblServerStatus, 1, 1);
            this._versionLayout.Controls.Add(this._lblVersionCaption, 0, 2);
            this._versionLayout.Controls.Add(this._lblVersion, 1, 2);
            this._versionLayout.Controls.Add(this._progressBar, 0, 3);
            this._versionLayout.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._versionLayout.Location = new global::System.Drawing.Point(3, 19);
            this._versionLayout.Name = "_versionLayout";
            this._versionLayout.Padding = new global::System.Windows.Forms.Padding(8);
            this._versionLayout.RowCount = 4;
            this._versionLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 30F));
            this._versionLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 30F));
            this._versionLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 30F));
            this._versionLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this._versionLayout.Size = new global::System.Drawing.Size(304, 205);
            this._versionLayout.TabIndex = 0;
            this._lblServerCaption.Anchor = global::System.Windows.Forms.AnchorStyles.Left;
            this._lblServerCaption.AutoSize = true;
            this._lblServerCaption.Location = new global::System.Drawing.Point(11, 14);
            this._lblServerCaption.Name = "_lblServerCaption";
            this._lblServerCaption.Size = new global::System.Drawing.Size(44, 17);
            this._lblServerCaption.TabIndex = 0;
            this._lblServerCaption.Text = "区服:";
            this._cmbServer.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._cmbServer.DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cmbServer.FormattingEnabled = true;
            this._cmbServer.Location = new global::System.Drawing.Point(91, 11);
            this._cmbServer.Name = "_cmbServer";
            this._cmbServer.Size = new global::System.Drawing.Size(202, 25);
            this._cmbServer.TabIndex = 1;
            this._lblServerStatusCaption.Anchor = global::System.Windows.Forms.AnchorStyles.Left;
            this._lblServerStatusCaption.AutoSize = true;
            this._lblServerStatusCaption.Location = new global::System.Drawing.Point(11, 44);
            this._lblServerStatusCaption.Name = "_lblServerStatusCaption";
            this._lblServerStatusCaption.Size = new global::System.Drawing.Size(44, 17);
            this._lblServerStatusCaption.TabIndex = 2;
            this._lblServerStatusCaption.Text = "状态:";
            this._lblServerStatus.Anchor = global::System.Windows.Forms.AnchorStyles.Left;
            this._lblServerStatus.AutoSize = true;
            this._lblServerStatus.Location = new global::System.Drawing.Point(91, 44);
            this._lblServerStatus.Name = "_lblServerStatus";
            this._lblServerStatus.Size = new global::System.Drawing.Size(44, 17);
            this._lblServerStatus.TabIndex = 3;
            this._lblServerStatus.Text = "未加载";
            this._lblVersionCaption.Anchor = global::System.Windows.Forms.AnchorStyles.Left;
            this._lblVersionCaption.AutoSize = true;
            this._lblVersionCaption.Location = new global::System.Drawing.Point(11, 74);
            this._lblVersionCaption.Name = "_lblVersionCaption";
            this._lblVersionCaption.Size = new global::System.Drawing.Size(44, 17);
            this._lblVersionCaption.TabIndex = 4;
            this._lblVersionCaption.Text = "版本:";
            this._lblVersion.Anchor = global::System.Windows.Forms.AnchorStyles.Left;
            this._lblVersion.AutoSize = true;
            this._lblVersion.Location = new global::System.Drawing.Point(91, 74);
            this._lblVersion.Name = "_lblVersion";
            this._lblVersion.Size = new global::System.Drawing.Size(99, 17);
            this._lblVersion.TabIndex = 5;
            this._lblVersion.Text = "本地 0 / 最新 0";
            this._versionLayout.SetColumnSpan(this._progressBar, 2);
            this._progressBar.Dock = global::System.Windows.Forms.DockStyle.Top;
            this._progressBar.Location = new global::System.Drawing.Point(11, 101);
            this._progressBar.Name = "_progressBar";
            this._progressBar.Size = new global::System.Drawing.Size(282, 18);
            this._progressBar.TabIndex = 6;
            this._lblProgress.AutoEllipsis = true;
            this._lblProgress.Dock = global::System.Windows.Forms.DockStyle.Bottom;
            this._lblProgress.Location = new global::System.Drawing.Point(3, 224);
            this._lblProgress.Name = "_lblProgress";
            this._lblProgress.Size = new global::System.Drawing.Size(304, 22);
            this._lblProgress.TabIndex = 1;
            this._lblProgress.Text = "更新进度: 0%";
            this._lblProgress.TextAlign = global::System.Drawing.ContentAlignment.MiddleLeft;
            this._rolesGroup.Controls.Add(this._rolesLayout);
            this._rolesGroup.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._rolesGroup.Location = new global::System.Drawing.Point(0, 0);
            this._rolesGroup.Name = "_rolesGroup";
            this._rolesGroup.Size = new global::System.Drawing.Size(620, 249);
            this._rolesGroup.TabIndex = 0;
            this._rolesGroup.TabStop = false;
            this._rolesGroup.Text = "当前区服绑定角色";
            this._rolesLayout.ColumnCount = 1;
            this._rolesLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this._rolesLayout.Controls.Add(this._lblCurrentRole, 0, 0);
            this._rolesLayout.Controls.Add(this._gridRoles, 0, 1);
            this._rolesLayout.Controls.Add(this._btnUseRole, 0, 2);
            this._rolesLayout.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._rolesLayout.Location = new global::System.Drawing.Point(3, 19);
            this._rolesLayout.Name = "_rolesLayout";
            this._rolesLayout.Padding = new global::System.Windows.Forms.Padding(8);
            this._rolesLayout.RowCount = 3;
            this._rolesLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 28F));
            this._rolesLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
            this._rolesLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 38F));
            this._rolesLayout.Size = new global::System.Drawing.Size(614, 227);
            this._rolesLayout.TabIndex = 0;
            this._lblCurrentRole.AutoEllipsis = true;
            this._lblCurrentRole.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._lblCurrentRole.Location = new global::System.Drawing.Point(11, 8);
            this._lblCurrentRole.Name = "_lblCurrentRole";
            this._lblCurrentRole.Size = new global::System.Drawing.Size(592, 28);
            this._lblCurrentRole.TabIndex = 0;
            this._lblCurrentRole.Text = "当前角色: 暂无";
            this._lblCurrentRole.TextAlign = global::System.Drawing.ContentAlignment.MiddleLeft;
            this._gridRoles.AllowUserToAddRows = false;
            this._gridRoles.AllowUserToDeleteRows = false;
            this._gridRoles.AutoSizeColumnsMode = global::System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this._gridRoles.ColumnHeadersHeightSizeMode = global::System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._gridRoles.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._gridRoles.Location = new global::System.Drawing.Point(11, 39);
            this._gridRoles.MultiSelect = false;
            this._gridRoles.Name = "_gridRoles";
            this._gridRoles.ReadOnly = true;
            this._gridRoles.RowHeadersVisible = false;
            this._gridRoles.RowTemplate.Height = 23;
            this._gridRoles.SelectionMode = global::System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this._gridRoles.Size = new global::System.Drawing.Size(592, 139);
            this._gridRoles.TabIndex = 1;
            this._gridRoles.Columns.Add("Selected", "当前");
            this._gridRoles.Columns.Add("OpenId", "OpenID");
            this._gridRoles.Columns.Add("RoleName", "角色名");
            this._gridRoles.Columns.Add("RoleLevel", "等级");
            this._gridRoles.Columns.Add("VipLevel", "VIP");
            this._gridRoles.Columns.Add("HasRole", "有角色");
            this._gridRoles.Columns.Add("LastLogin", "最后登录");
            this._gridRoles.Columns.Add("Tip", "提示");
            this._btnUseRole.Anchor = global::System.Windows.Forms.AnchorStyles.Right;
            this._btnUseRole.Location = new global::System.Drawing.Point(473, 187);
            this._btnUseRole.Name = "_btnUseRole";
            this._btnUseRole.Size = new global::System.Drawing.Size(130, 28);
            this._btnUseRole.TabIndex = 2;
            this._btnUseRole.Text = "使用选中角色";
            this._btnUseRole.UseVisualStyleBackColor = true;
            this._btnStart.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._btnStart.Font = new global::System.Drawing.Font("Microsoft YaHei UI", 15F, global::System.Drawing.FontStyle.Bold);
            this._btnStart.Location = new global::System.Drawing.Point(13, 540);
            this._btnStart.Name = "_btnStart";
            this._btnStart.Size = new global::System.Drawing.Size(934, 50);
            this._btnStart.TabIndex = 2;
            this._btnStart.Text = "开始游戏";
            this._btnStart.UseVisualStyleBackColor = true;
            this._statusStrip.Dock = global::System.Windows.Forms.DockStyle.Fill;
            this._statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._statusLabel,
            this._versionStatusLabel});
            this._statusStrip.Location = new global::System.Drawing.Point(10, 590);
            this._statusStrip.Name = "_statusStrip";
            this._statusStrip.Size = new global::System.Drawing.Size(940, 24);
            this._statusStrip.TabIndex = 3;
            this._statusStrip.Text = "statusStrip1";
            this._statusLabel.Name = "_statusLabel";
            this._statusLabel.Size = new global::System.Drawing.Size(852, 19);
            this._statusLabel.Spring = true;
            this._statusLabel.Text = "状态: 待初始化";
            this._statusLabel.TextAlign = global::System.Drawing.ContentAlignment.MiddleLeft;
            this._versionStatusLabel.Name = "_versionStatusLabel";
            this._versionStatusLabel.Size = new global::System.Drawing.Size(73, 19);
            this._versionStatusLabel.Text = "启动器 v" + GameLauncher.Utils.LauncherVersion.GetCurrent();
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new global::System.Drawing.Size(960, 620);
            this.Controls.Add(this._rootLayout);
            this.Controls.Add(this._menuStrip);
            this.Font = new global::System.Drawing.Font("Microsoft YaHei UI", 9F);
            this.MainMenuStrip = this._menuStrip;
            this.MinimumSize = new global::System.Drawing.Size(900, 560);
            this.Name = "MiniLauncherForm";
            this.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "枪林弹雨启动器";
            this._menuStrip.ResumeLayout(false);
            this._menuStrip.PerformLayout();
            this._rootLayout.ResumeLayout(false);
            this._rootLayout.PerformLayout();
            this._topLayout.ResumeLayout(false);
            this._newsTabs.ResumeLayout(false);
            this._noticeTabPage.ResumeLayout(false);
            this._newsTabPage.ResumeLayout(false);
            this._activityTabPage.ResumeLayout(false);
            this._loginGroup.ResumeLayout(false);
            this._loginLayout.ResumeLayout(false);
            this._loginLayout.PerformLayout();
            this._middleSplit.Panel1.ResumeLayout(false);
            this._middleSplit.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._middleSplit)).EndInit();
            this._middleSplit.ResumeLayout(false);
            this._versionGroup.ResumeLayout(false);
            this._versionLayout.ResumeLayout(false);
            this._versionLayout.PerformLayout();
            this._rolesGroup.ResumeLayout(false);
            this._rolesLayout.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._gridRoles)).EndInit();
            this._statusStrip.ResumeLayout(false);
            this._statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
