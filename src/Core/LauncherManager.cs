/*
 * Coordinates one launcher session: it loads the profile, config, user settings and login state,
 * chooses a server, checks and applies client updates, repairs and launches the game, and manages
 * a cache folder under the game root. LoadConfig fills _config, _settings, _auth, _gameRoot and
 * the selected server, and most public methods report an error, throw or do nothing until it has
 * run. Login changes made through SetAuth, LoadConfig and the MelleVex switch methods end in
 * RefreshAccountServerState, which queries lastserver for each OpenID group to pick a server.
 * LaunchGame refuses to start while the last version check, made by CheckAndMaybeUpdate, says an
 * update is needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GameLauncher.Models;
using GameLauncher.Utils;

namespace GameLauncher.Core
{
    public sealed class LauncherManager
    {
        private readonly ConfigManager _configManager;
        private readonly VersionManager _versionManager;
        private readonly UpdateManager _updateManager;
        private readonly SimpleUpdateManager _simpleUpdateManager;
        private readonly AuthManager _authManager;
        private readonly GameProcessLauncher _gameProcessLauncher;
        private readonly GameLocationManager _gameLocationManager;
        private readonly MelleVexAuthService _melleVexAuthService;
        private readonly MelleVexAccountService _melleVexAccountService;
        /// <summary>
        /// Union of the server IDs that lastserver reported as owned, across all query groups.
        /// RefreshAccountServerState clears and rebuilds it, and ClearMelleVexRuntimeAuth empties
        /// it. Servers found only by the role service go into each group's ServerIds and are not
        /// added here.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _ownedServerIds = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Holds one entry per queried OpenID group, in the order BuildOwnedServerQueryGroups
        /// sorted them, so current accounts come first. It is cleared and rebuilt together with
        /// _ownedServerIds.
        /// </summary>
        private readonly System.Collections.Generic.List<MelleVexOwnedServerGroup> _ownedServerGroups = new System.Collections.Generic.List<MelleVexOwnedServerGroup>();
        /// <summary>
        /// Used by ParseLastServerResponse. DeserializeObject returns untyped objects, which is why
        /// rows pass through ToObjectArray and TryConvertToInt.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _json = new System.Web.Script.Serialization.JavaScriptSerializer();

        /// <summary>
        /// Maps a platform name to the pid sent to lastserver, ignoring case.
        /// EnsureAuthPlatformMetadata reads only this map, while ResolvePidForLastServer tries it
        /// last, after an explicit Extra pid and a numeric Platform. So Platform "1001" gets no
        /// Extra pid from EnsureAuthPlatformMetadata but still resolves to pid 1001 for the query.
        /// The numeric keys "3" and "50" let those platforms fill Extra as well.
        /// </summary>
        private static readonly Dictionary<string, string> PidByPlatformName =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "qq_pc", "1001" },
                { "qqgame", "3" },
                { "3", "3" },
                { "mellevex", "50" },
                { "50", "50" }
            };

        /// <summary>
        /// Parsed answer of one lastserver query. A failed or malformed query leaves it empty, with
        /// no owned IDs and LastLoginServerId 0, and callers read that as "no information".
        /// </summary>
        private sealed class LastServerQueryResult
        {
            public LastServerQueryResult()
            {
                OwnedServerIds = new System.Collections.Generic.HashSet<int>();
            }

            public System.Collections.Generic.HashSet<int> OwnedServerIds { get; private set; }

            public int LastLoginServerId { get; set; }
        }

        private LauncherConfig _config;
        private UserSettings _settings;
        private AuthInfo _auth;
        /// <summary>
        /// Set automatically by RefreshAccountServerState or explicitly by SelectServer. It stays
        /// null while no config with servers has been resolved.
        /// </summary>
        private ServerInfo _selectedServer;
        private MelleVexAccountState _melleVexAccountState = new MelleVexAccountState();

        private string _gameRoot;
        private string _localVersion = "0";
        private string _remoteVersion = "0";
        /// <summary>
        /// Version from the per-server legacy patch, loaded by EnsureLegacyPatchForCurrentServer.
        /// RefreshVersionState prefers it over _config.Version, so SelectServer clears it;
        /// otherwise one server's patch version would be compared for another server.
        /// </summary>
        private string _serverPatchVersion;
        private bool _needUpdate;
        /// <summary>
        /// Server ID whose legacy patch is currently loaded into _config. A value of -1 means none,
        /// which makes EnsureLegacyPatchForCurrentServer load the patch again.
        /// </summary>
        private int _legacyPatchServerId = -1;
        /// <summary>
        /// When true, LoadConfig keeps the current _auth instead of parsing the command line again,
        /// so a login made through SetAuth or the MelleVex cache survives a config reload.
        /// </summary>
        private bool _useRuntimeAuth;
        /// <summary>
        /// Set by SelectServer and cleared by LoadConfig. While it is set,
        /// RefreshAccountServerState keeps the user's server: neither lastserver nor settings can
        /// replace it, and the saved last server is not overwritten.
        /// </summary>
        private bool _hasExplicitServerSelection;
        /// <summary>
        /// Last-login server reported by lastserver for the current group only. It is 0 when
        /// unknown.
        /// </summary>
        private int _lastLoginServerId;

        public event EventHandler<UpdateProgressEventArgs> UpdateProgressChanged;
        public event Action<string> UpdateMessage;
        public event Action<string> StatusChanged;

        public LauncherConfig Config
        {
            get { return _config; }
        }

        public UserSettings Settings
        {
            get { return _settings; }
        }

        public AuthInfo Auth
        {
            get { return _auth; }
        }

        public ServerInfo SelectedServer
        {
            get { return _selectedServer; }
        }

        /// <summary>
        /// A null auth is stored as an empty AuthInfo, and _useRuntimeAuth follows its validity, so
        /// passing an invalid auth lets the next LoadConfig read the command line again. The log
        /// shows OpenId and Platform of the argument as given, with Extra formatted by
        /// FormatAuthExtraForLog. Server state is then rebuilt for the new OpenID.
        /// </summary>
        public void SetAuth(AuthInfo auth)
        {
            _auth = auth ?? new AuthInfo();
            // The pid must be in Extra before RefreshAccountServerState runs, because
            // ResolvePidForLastServer checks Extra first when it builds the lastserver URL.
            EnsureAuthPlatformMetadata(_auth);
            _useRuntimeAuth = _auth.IsValid;
            Logger.Info(
                "认证信息已更新: OpenId=" + (auth != null ? auth.OpenId : "") +
                ", Platform=" + (auth != null ? auth.Platform : "") +
                ", IsValid=" + _auth.IsValid +
                ", UseRuntimeAuth=" + _useRuntimeAuth +
                ", Extra=" + FormatAuthExtraForLog(_auth));
            RefreshAccountServerState();
        }

        /// <summary>
        /// Swaps in the MelleVex token cached in settings, whatever login is current, but only
        /// after VerifyToken accepts it. A failed check deletes the cache, so a second call then
        /// reports that no cache is available. It returns false with a message instead of throwing,
        /// and loads settings on demand when LoadConfig has not run.
        /// </summary>
        public bool TrySwitchToCachedMelleVexAuth(out string message)
        {
            message = string.Empty;

            if (_settings == null)
            {
                _settings = _configManager.LoadUserSettings();
            }

            AuthInfo cachedAuth;
            DateTime expiresAtUtc;
            if (!_configManager.TryLoadCachedMelleVexAuth(_settings, out cachedAuth, out expiresAtUtc))
            {
                message = "没有可用的星辉缓存登录态";
                return false;
            }

            // The cached OpenId and token are checked with the auth service before anything is
            // switched.
            XhVerifyResult verifyResult = _melleVexAuthService.VerifyToken(cachedAuth.OpenId, cachedAuth.OpenKey);
            if (!verifyResult.IsOk)
            {
                _configManager.ClearCachedMelleVexAuth(_settings);
                message = "星辉缓存登录态校验失败: " + verifyResult.Msg;
                return false;
            }

            // Fresh platform data from the check replaces the cached copy in memory. Unlike
            // TryRestoreCachedMelleVexAuth, this method does not write it back to settings.
            if (!string.IsNullOrWhiteSpace(verifyResult.PlatformData))
            {
                cachedAuth.UserInfoRaw = verifyResult.PlatformData;
            }

            EnsureAuthPlatformMetadata(cachedAuth);
            _auth = cachedAuth;
            _useRuntimeAuth = true;
            // Server state is rebuilt first for the cached OpenID. The account list is then
            // reloaded if a phone is saved, which can switch _auth again and rebuild the server
            // state once more.
            RefreshAccountServerState();
            TryRefreshCachedMelleVexAccountState();
            message = "已切换到星辉登录态";
            return true;
        }

        public string GameRoot
        {
            get
            {
                // Normalization runs on every read, so reading this property can change _gameRoot.
                EnsureNormalizedGameRoot("GameRoot.get");
                return _gameRoot;
            }
        }

        public string BaseGameRoot
        {
            // Computed on each read from the current config and settings; the result is not
            // stored.
            get { return _gameLocationManager.GetBaseGameRoot(_config, _settings); }
        }

        public string LocalCacheDirectory
        {
            get { return GetLocalCacheDirectory(); }
        }

        public string LocalVersion
        {
            get { return _localVersion; }
        }

        public string RemoteVersion
        {
            get { return _remoteVersion; }
        }

        public bool NeedUpdate
        {
            get { return _needUpdate; }
        }

        public IEnumerable<int> OwnedServerIds
        {
            get { return _ownedServerIds; }
        }

        public IEnumerable<MelleVexOwnedServerGroup> OwnedServerGroups
        {
            get { return _ownedServerGroups; }
        }

        public int LastLoginServerId
        {
            get { return _lastLoginServerId; }
        }

        public bool HasValidAuth
        {
            get { return _auth != null && _auth.IsValid; }
        }

        public bool IsMelleVexPlatform
        {
            get { return _auth != null && AuthPlatform.IsMelleVex(_auth.Platform); }
        }

        public string MelleVexAuthExpireAtUtc
        {
            get { return _settings == null ? string.Empty : (_settings.MelleVexAuthExpireAtUtc ?? string.Empty); }
        }

        public string MelleVexPhone
        {
            get { return _settings == null ? string.Empty : (_settings.MelleVexPhone ?? string.Empty); }
        }

        public MelleVexAccountState MelleVexAccountState
        {
            get { return _melleVexAccountState; }
        }

        public string PreferredLauncherUiMode
        {
            get { return LauncherUiModeService.NormalizePreferredMode(_settings != null ? _settings.PreferredLauncherUiMode : null); }
        }

        /// <summary>
        /// Events of both update managers are forwarded with their original sender. The null check
        /// runs on each raise, so handlers attached to this object after construction still receive
        /// progress.
        /// </summary>
        public LauncherManager()
        {
            _configManager = new ConfigManager();
            _versionManager = new VersionManager();
            _updateManager = new UpdateManager();
            _simpleUpdateManager = new SimpleUpdateManager();
            _authManager = new AuthManager();
            _gameProcessLauncher = new GameProcessLauncher();
            _gameLocationManager = new GameLocationManager(_configManager);
            _melleVexAuthService = new MelleVexAuthService();
            _melleVexAccountService = new MelleVexAccountService();

            _updateManager.ProgressChanged += (sender, e) => { if (UpdateProgressChanged != null) UpdateProgressChanged(sender, e); };
            _updateManager.Message += (message) => { if (UpdateMessage != null) UpdateMessage(message); };
            _simpleUpdateManager.ProgressChanged += (sender, e) => { if (UpdateProgressChanged != null) UpdateProgressChanged(sender, e); };
            _simpleUpdateManager.Message += (message) => { if (UpdateMessage != null) UpdateMessage(message); };
        }

        public void LoadConfig()
        {
            Logger.Info("[LoadConfig] 开始加载配置...");
            // A reload drops any manual server choice, so RefreshAccountServerState can pick the
            // server from lastserver or settings again.
            _hasExplicitServerSelection = false;

            ServerProfile profile = ServerProfileManager.Instance.CurrentProfile;
            if (profile == null)
            {
                throw new InvalidOperationException("服务器配置未初始化");
            }

            Logger.Info("[LoadConfig] UpdateMode=" + (profile.UpdateMode ?? "full") +
                        ", IsSimpleMode=" + profile.IsSimpleMode);

            // Simple mode builds the config from the profile itself. Full mode downloads it and
            // passes null to Load when ConfigUrl is blank.
            if (profile.IsSimpleMode)
            {
                Logger.Info("[LoadConfig] Simple模式，直接从 Profile 构建配置");
                _config = ConfigManager.BuildFromProfile(profile);
            }
            else
            {
                string configUrl = !string.IsNullOrWhiteSpace(profile.ConfigUrl) ? profile.ConfigUrl : null;
                Logger.Info("[LoadConfig] Full模式，从 URL 下载配置: " + (configUrl ?? "(null)"));
                _config = _configManager.Load(configUrl);
                Logger.Info("[LoadConfig] 配置下载解析完成, Source=" + (_config != null ? _config.ConfigSource : "null"));
            }

            Logger.Info("[LoadConfig] 加载用户设置...");
            _settings = _configManager.LoadUserSettings();

            string currentProfileKey = ServerProfileManager.Instance.ActiveProfileKey;
            // Keys are compared ignoring case, with null treated as empty. When the active profile
            // differs from the one the settings were saved under, LastServerId is reset to 0 and
            // saved, so a server ID from another profile is not preselected.
            if (!string.Equals(_settings.ActiveProfileKey ?? string.Empty, currentProfileKey ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("当前 profile 已变化，重置本地最近区服: old=" + (_settings.ActiveProfileKey ?? string.Empty) + ", new=" + (currentProfileKey ?? string.Empty));
                _settings.ActiveProfileKey = currentProfileKey ?? string.Empty;
                _settings.LastServerId = 0;
                _configManager.SaveUserSettings(_settings);
            }

            // The command line is parsed only when there is no valid runtime login; a valid login
            // just gets its pid filled in. Parsing clears _useRuntimeAuth, and only the cache
            // restore below can set it again.
            if (!_useRuntimeAuth || _auth == null || !_auth.IsValid)
            {
                Logger.Info("[LoadConfig] 解析命令行认证...");
                _auth = _authManager.ParseCommandLine(Environment.CommandLine);
                _useRuntimeAuth = false;
            }
            else
            {
                EnsureAuthPlatformMetadata(_auth);
            }

            // This must run after command-line parsing. It only acts when the parsed auth is
            // MelleVex but not valid, and then swaps in the verified cached token.
            Logger.Info("[LoadConfig] 恢复星辉缓存认证...");
            TryRestoreCachedMelleVexAuth();

            // The root is read from config and settings and then normalized. The cache folder sync
            // needs this final root, so it runs afterwards.
            _gameRoot = _gameLocationManager.GetGameRoot(_config, _settings);
            EnsureNormalizedGameRoot("LoadConfig");
            Logger.Info("[LoadConfig] 游戏根目录: " + _gameRoot);

            SyncLocalCacheDirectory();

            Logger.Info("[LoadConfig] 刷新账号区服状态...");
            // Account and server state needs both _config and the final _auth, so it comes after
            // config load and cache restore. The MelleVex account refresh then runs and may replace
            // _auth and refresh again.
            RefreshAccountServerState();
            TryRefreshCachedMelleVexAccountState();

            if (StatusChanged != null) StatusChanged("配置加载完成");
            Logger.Info("[LoadConfig] 认证信息: OpenId=" + (_auth != null ? _auth.OpenId : string.Empty) + ", Platform=" + (_auth != null ? _auth.Platform : string.Empty) + ", IsValid=" + (_auth != null ? _auth.IsValid.ToString() : "null"));
            Logger.Info("[LoadConfig] 配置加载完成, 服务器数=" + (_config != null && _config.Servers != null ? _config.Servers.Count : 0));
        }

        /// <summary>
        /// A null or invalid auth is ignored. The expiry is the current UTC time plus ttl, so the
        /// 72 hours that callers pass make a login last three days. Auth and expiry are handed to
        /// ConfigManager together with the current settings.
        /// </summary>
        public void SaveMelleVexAuthCache(AuthInfo auth, TimeSpan ttl)
        {
            if (auth == null || !auth.IsValid)
            {
                return;
            }

            if (_settings == null)
            {
                _settings = _configManager.LoadUserSettings();
            }

            DateTime expiresAtUtc = DateTime.UtcNow.Add(ttl);
            _configManager.SaveCachedMelleVexAuth(_settings, auth, expiresAtUtc);
            Logger.Info("星辉登录态已缓存，有效至(UTC)=" + expiresAtUtc.ToString("o"));
        }

        /// <summary>
        /// Asks the account service for the OpenIDs bound to a phone and stores the answer as
        /// _melleVexAccountState. A blank phone or target falls back to the saved phone and
        /// selected OpenID. Without a valid MelleVex login it returns Code -1 without a query. On
        /// success the phone and selection are saved, and a selected entry that carries a token,
        /// OpenID and platform data becomes the new _auth.
        /// </summary>
        public MelleVexAccountQueryResult RefreshMelleVexAccountState(string phone, string targetOpenId)
        {
            string normalizedPhone = (phone ?? string.Empty).Trim();
            // A phone of spaces only counts as missing. The fallback phone from settings is used
            // as stored, without Trim.
            if (string.IsNullOrWhiteSpace(normalizedPhone) && _settings != null)
            {
                normalizedPhone = _settings.MelleVexPhone ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(normalizedPhone))
            {
                return new MelleVexAccountQueryResult { Code = -1, Msg = "手机号为空" };
            }

            if (_auth == null || !_auth.IsValid || !IsMelleVexPlatform)
            {
                return new MelleVexAccountQueryResult { Code = -1, Msg = "当前没有有效星辉登录态" };
            }

            if (string.IsNullOrWhiteSpace(targetOpenId) && _settings != null)
            {
                targetOpenId = _settings.MelleVexSelectedOpenId;
            }

            // The selected server ID, or 0 when no server is selected, is sent with the query.
            MelleVexAccountQueryResult queryResult = _melleVexAccountService.QueryPhoneOpenIds(normalizedPhone, _auth, targetOpenId, GetSelectedServerId());
            if (!queryResult.IsOk || queryResult.State == null)
            {
                // Only the hardware-mismatch code drops the login, the cache and the owned-server
                // data. Other failures leave the current state as it was and just return the
                // result.
                if (queryResult.Code == MelleVexAccountService.HardwareMismatchCode)
                {
                    ClearMelleVexRuntimeAuth();
                }
                return queryResult;
            }

            _melleVexAccountState = queryResult.State;

            if (_settings == null)
            {
                _settings = _configManager.LoadUserSettings();
            }
            _settings.MelleVexPhone = normalizedPhone;
            _settings.MelleVexSelectedOpenId = _melleVexAccountState.SelectedOpenId ?? string.Empty;

            // All three fields are needed to build a usable login. If any is blank, the current
            // _auth is kept and only the settings change.
            if (_melleVexAccountState.SelectedAuth != null &&
                !string.IsNullOrWhiteSpace(_melleVexAccountState.SelectedAuth.AccessToken) &&
                !string.IsNullOrWhiteSpace(_melleVexAccountState.SelectedAuth.OpenId) &&
                !string.IsNullOrWhiteSpace(_melleVexAccountState.SelectedAuth.PlatformData))
            {
                AuthInfo nextAuth = new AuthInfo
                {
                    OpenId = _melleVexAccountState.SelectedAuth.OpenId,
                    OpenKey = _melleVexAccountState.SelectedAuth.AccessToken,
                    Platform = AuthPlatform.MelleVexCode,
                    UserInfoRaw = _melleVexAccountState.SelectedAuth.PlatformData
                };
                // Setting pid directly means ResolvePidForLastServer returns 50 from Extra without
                // looking at Platform.
                nextAuth.Extra["pid"] = "50";
                _auth = nextAuth;
                _useRuntimeAuth = true;
                // SaveMelleVexAuthCache also persists _settings, which holds the phone and
                // selection set above. That is why the else branch has to save them explicitly.
                SaveMelleVexAuthCache(_auth, TimeSpan.FromHours(72));
                // This refresh re-queries lastserver for the newly switched OpenID. Because it
                // calls MergeMelleVexRoleServers, it also makes per-group role queries.
                RefreshAccountServerState();
            }
            else
            {
                _configManager.SaveUserSettings(_settings);
            }

            return queryResult;
        }

        /// <summary>
        /// The mode is stored after LauncherUiModeService normalizes it, the same normalizer the
        /// PreferredLauncherUiMode getter applies when reading.
        /// </summary>
        public void SavePreferredLauncherUiMode(string mode)
        {
            if (_settings == null)
            {
                _settings = _configManager.LoadUserSettings();
            }

            _settings.PreferredLauncherUiMode = LauncherUiModeService.NormalizePreferredMode(mode);
            _configManager.SaveUserSettings(_settings);
            Logger.Info("已保存启动界面偏好: " + _settings.PreferredLauncherUiMode);
        }

        public XhResult SendMelleVexSmsCode(string phone)
        {
            return _melleVexAuthService.SendSmsCode(phone);
        }

        /// <summary>
        /// Runs SMS login, then token verification, then installs the login through SetAuth and
        /// caches it for 72 hours, and finally loads the phone's account list. Each failing step
        /// returns its own code and message, in both the result and error. SetAuth rebuilds server
        /// state with whatever account list is still in memory, and the later refresh may switch to
        /// the selected OpenID and rebuild it again.
        /// </summary>
        public MelleVexAccountQueryResult LoginMelleVexBySms(string phone, string code, out string error)
        {
            error = string.Empty;
            string normalizedPhone = (phone ?? string.Empty).Trim();
            string normalizedCode = (code ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedPhone) || string.IsNullOrWhiteSpace(normalizedCode))
            {
                error = "手机号或验证码为空";
                return new MelleVexAccountQueryResult { Code = -1, Msg = error };
            }

            XhLoginResult loginResult = _melleVexAuthService.SmsLogin(normalizedPhone, normalizedCode);
            if (!loginResult.IsOk)
            {
                error = loginResult.Msg;
                // The service's code and message are passed through unchanged.
                return new MelleVexAccountQueryResult { Code = loginResult.Code, Msg = loginResult.Msg };
            }

            XhVerifyResult verifyResult = _melleVexAuthService.VerifyToken(loginResult.OpenId, loginResult.AccessToken);
            if (!verifyResult.IsOk)
            {
                error = "Token校验失败: " + verifyResult.Msg;
                return new MelleVexAccountQueryResult { Code = verifyResult.Code, Msg = error };
            }

            AuthInfo nextAuth = new AuthInfo
            {
                OpenId = loginResult.OpenId,
                OpenKey = loginResult.AccessToken,
                Platform = AuthPlatform.MelleVexCode,
                UserInfoRaw = verifyResult.PlatformData
            };
            nextAuth.Extra["pid"] = "50";

            SetAuth(nextAuth);
            SaveMelleVexAuthCache(nextAuth, TimeSpan.FromHours(72));
            // Passing null as the target makes RefreshMelleVexAccountState fall back to the OpenID
            // last selected in settings.
            MelleVexAccountQueryResult refreshResult = RefreshMelleVexAccountState(normalizedPhone, null);
            if (!refreshResult.IsOk)
            {
                error = refreshResult.Msg;
            }
            return refreshResult;
        }

        /// <summary>
        /// Returns 0 when no server is selected.
        /// </summary>
        private int GetSelectedServerId()
        {
            return _selectedServer != null ? _selectedServer.Id : 0;
        }

        /// <summary>
        /// Uses the phone saved in settings, not a parameter. The account service first makes the
        /// target the canonical OpenID. The local state is reloaded with that target selected only
        /// if that call succeeds, so a failed call changes nothing locally.
        /// </summary>
        public MelleVexAccountQueryResult SubmitAndSwitchMelleVexOpenId(string targetOpenId)
        {
            string normalizedPhone = _settings == null ? string.Empty : (_settings.MelleVexPhone ?? string.Empty);
            if (string.IsNullOrWhiteSpace(normalizedPhone))
            {
                return new MelleVexAccountQueryResult { Code = -1, Msg = "手机号为空" };
            }

            MelleVexCanonicalSwitchResult switchResult = _melleVexAccountService.SetCanonicalOpenId(normalizedPhone, _auth, targetOpenId);
            if (!switchResult.IsOk)
            {
                return new MelleVexAccountQueryResult { Code = switchResult.Code, Msg = switchResult.Msg };
            }

            return RefreshMelleVexAccountState(normalizedPhone, targetOpenId);
        }

        /// <summary>
        /// Builds one row per account option for the selected server, for display. Role data comes
        /// from the option's per-server entry when there is one, and otherwise from the option's
        /// own fields. The list is empty when no server is selected or no account list is loaded.
        /// </summary>
        public List<MelleVexServerRoleDisplayItem> GetMelleVexRoleDisplayItemsForSelectedServer()
        {
            List<MelleVexServerRoleDisplayItem> items = new List<MelleVexServerRoleDisplayItem>();
            if (_selectedServer == null || _melleVexAccountState == null || _melleVexAccountState.Options == null)
            {
                return items;
            }

            int serverId = _selectedServer.Id;
            foreach (MelleVexLoginOption option in _melleVexAccountState.Options)
            {
                if (option == null)
                {
                    continue;
                }

                MelleVexServerRoleOption role = ResolveServerRole(option, serverId);
                // Without a per-server entry, the option's own role counts only for its own
                // server. Example: option.ServerId 5 with HasRole true, selected server 7 and no
                // entry for 7 gives hasRole false and the no-role tip.
                bool hasRole = role != null ? role.HasRole : option.ServerId == serverId && option.HasRole;
                string roleName = role != null ? role.RoleName : option.RoleName;
                uint roleLevel = role != null ? role.RoleLevel : option.RoleLevel;
                int vipLevel = role != null ? role.VipLevel : option.VipLevel;
                string lastLoginTime = role != null ? role.LastLoginTime : option.PlayerLastLoginTime;

                string tip = string.Empty;
                if (!hasRole)
                {
                    tip = "该区服暂无角色";
                }
                // Later checks overwrite the tip, so Error wins over LoginUnavailableReason, which
                // in turn wins over the no-role text.
                if (!string.IsNullOrWhiteSpace(option.LoginUnavailableReason))
                {
                    tip = option.LoginUnavailableReason;
                }
                if (!string.IsNullOrWhiteSpace(option.Error))
                {
                    tip = option.Error;
                }

                items.Add(new MelleVexServerRoleDisplayItem
                {
                    OpenId = option.OpenId,
                    ServerId = serverId,
                    ServerName = _selectedServer.Name,
                    HasRole = hasRole,
                    PlayerId = role != null ? role.PlayerId : option.PlayerId,
                    RoleName = roleName,
                    RoleLevel = roleLevel,
                    VipLevel = vipLevel,
                    LastLoginTime = lastLoginTime,
                    IsSelected = !string.IsNullOrEmpty(_melleVexAccountState.SelectedOpenId) &&
                                 string.Equals(option.OpenId, _melleVexAccountState.SelectedOpenId, StringComparison.Ordinal),
                    Tip = tip
                });
            }

            // Puts the selected account first, then accounts that have a role on this server, then
            // sorts by OpenId.
            return items
                .OrderByDescending(item => item.IsSelected)
                .ThenByDescending(item => item.HasRole)
                .ThenBy(item => item.OpenId)
                .ToList();
        }

        /// <summary>
        /// Returns the first entry in list order whose ServerId matches, skipping null entries, or
        /// null when no entry matches.
        /// </summary>
        private static MelleVexServerRoleOption ResolveServerRole(MelleVexLoginOption option, int serverId)
        {
            if (option == null)
            {
                return null;
            }

            if (option.ServerRoles != null)
            {
                for (int i = 0; i < option.ServerRoles.Count; i++)
                {
                    MelleVexServerRoleOption role = option.ServerRoles[i];
                    if (role != null && role.ServerId == serverId)
                    {
                        return role;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Drops the MelleVex login completely: the cache, the runtime auth, the account list and
        /// all owned-server data. _selectedServer and the saved phone are left unchanged.
        /// </summary>
        private void ClearMelleVexRuntimeAuth()
        {
            if (_settings == null)
            {
                _settings = _configManager.LoadUserSettings();
            }

            _configManager.ClearCachedMelleVexAuth(_settings);
            _auth = new AuthInfo();
            _useRuntimeAuth = false;
            _melleVexAccountState = new MelleVexAccountState();
            _ownedServerIds.Clear();
            _ownedServerGroups.Clear();
            _lastLoginServerId = 0;
        }

        /// <summary>
        /// Unlike SubmitAndSwitchMelleVexOpenId, this does not call SetCanonicalOpenId; it only
        /// reloads the account state with the new target. A null phone in settings reaches the
        /// phone checks in RefreshMelleVexAccountState.
        /// </summary>
        public MelleVexAccountQueryResult SwitchMelleVexOpenId(string targetOpenId)
        {
            return RefreshMelleVexAccountState(_settings != null ? _settings.MelleVexPhone : string.Empty, targetOpenId);
        }

        private void TryRestoreCachedMelleVexAuth()
        {
            if (_settings == null || _auth == null)
            {
                return;
            }

            if (!AuthPlatform.IsMelleVex(_auth.Platform))
            {
                return;
            }

            if (_auth.IsValid)
            {
                return;
            }

            AuthInfo cachedAuth;
            DateTime expiresAtUtc;
            if (_configManager.TryLoadCachedMelleVexAuth(_settings, out cachedAuth, out expiresAtUtc))
            {
                // A token that fails verification is deleted from the cache, and _auth stays the
                // invalid login parsed from the command line.
                XhVerifyResult verifyResult = _melleVexAuthService.VerifyToken(cachedAuth.OpenId, cachedAuth.OpenKey);
                if (!verifyResult.IsOk)
                {
                    _configManager.ClearCachedMelleVexAuth(_settings);
                    Logger.Warn("星辉缓存登录态校验失败，已清理缓存: " + verifyResult.Msg);
                    return;
                }

                // Fresh platform data replaces the cached copy and is also saved in settings.
                if (!string.IsNullOrWhiteSpace(verifyResult.PlatformData))
                {
                    cachedAuth.UserInfoRaw = verifyResult.PlatformData;
                    _settings.MelleVexUserInfoRaw = verifyResult.PlatformData;
                    _configManager.SaveUserSettings(_settings);
                }

                _auth = cachedAuth;
                EnsureAuthPlatformMetadata(_auth);
                _useRuntimeAuth = true;
                Logger.Info("已校验并恢复星辉缓存登录态，过期时间(UTC)=" + expiresAtUtc.ToString("o"));
            }
        }

        /// <summary>
        /// This needs a saved phone and a valid MelleVex auth. A failure is only logged, and the
        /// account state stays as it was.
        /// </summary>
        private void TryRefreshCachedMelleVexAccountState()
        {
            if (_settings == null || string.IsNullOrWhiteSpace(_settings.MelleVexPhone))
            {
                return;
            }

            if (_auth == null || !_auth.IsValid || !IsMelleVexPlatform)
            {
                return;
            }

            // The saved selection is passed as the target, so the restored account list keeps the
            // OpenID chosen last time.
            MelleVexAccountQueryResult result = RefreshMelleVexAccountState(_settings.MelleVexPhone, _settings.MelleVexSelectedOpenId);
            if (!result.IsOk)
            {
                Logger.Warn("恢复星辉账号列表失败: " + result.Msg);
            }
        }

        /// <summary>
        /// Rebuilds owned servers and the last-login server from lastserver, then picks
        /// _selectedServer. The preferred server is the explicit selection if there is one,
        /// otherwise settings' LastServerId, and a last-login ID from a current group replaces it
        /// unless the user chose explicitly. Example: settings hold 12 and lastserver says 30. If
        /// the config has 30, it is selected and saved. If not, ResolveServer falls back to the
        /// default or first server, because 12 was already replaced, and a warning is logged.
        /// </summary>
        private void RefreshAccountServerState()
        {
            int preferredServerId = _hasExplicitServerSelection && _selectedServer != null
                ? _selectedServer.Id
                : (_settings != null ? _settings.LastServerId : 0);

            // Clearing the patch ID makes EnsureLegacyPatchForCurrentServer load the patch again,
            // since the selected server may change below.
            _legacyPatchServerId = -1;
            _lastLoginServerId = 0;
            _ownedServerIds.Clear();
            _ownedServerGroups.Clear();

            System.Collections.Generic.List<MelleVexOwnedServerGroup> queryGroups = BuildOwnedServerQueryGroups();
            for (int i = 0; i < queryGroups.Count; i++)
            {
                MelleVexOwnedServerGroup group = queryGroups[i];
                // Each group costs one HTTP call, plus a role query in MergeMelleVexRoleServers
                // for MelleVex logins.
                LastServerQueryResult queryResult = QueryLastServerStateByHttp(group.CanonicalOpenId);
                foreach (int ownedServerId in queryResult.OwnedServerIds)
                {
                    _ownedServerIds.Add(ownedServerId);
                    group.ServerIds.Add(ownedServerId);
                }

                group.LastLoginServerId = queryResult.LastLoginServerId;
                MergeMelleVexRoleServers(group);
                _ownedServerGroups.Add(group);

                // Groups are sorted with current ones first, but several groups can be marked
                // current. Each later current group with a positive ID overwrites
                // _lastLoginServerId.
                if (group.IsCurrent && queryResult.LastLoginServerId > 0)
                {
                    _lastLoginServerId = queryResult.LastLoginServerId;
                    if (!_hasExplicitServerSelection)
                    {
                        preferredServerId = _lastLoginServerId;
                    }
                }
            }

            _selectedServer = ResolveServer(_config, preferredServerId);
            // The resolved server is saved only when it is the lastserver one; a miss leaves
            // settings unchanged.
            if (_selectedServer != null && _lastLoginServerId > 0 && !_hasExplicitServerSelection)
            {
                if (_selectedServer.Id == _lastLoginServerId)
                {
                    SaveLastServer(_selectedServer.Id);
                    Logger.Info("已根据 lastserver 选中上次登录服务器: serverId=" + _selectedServer.Id);
                }
                else
                {
                    Logger.Warn("lastserver 返回的上次登录服务器未命中当前配置: serverId=" + _lastLoginServerId);
                }
            }
        }

        /// <summary>
        /// Builds one query group per MelleVex account option, using CanonicalOpenId or, when that
        /// is blank, the option's OpenId; options where both are blank are skipped. Options that
        /// share a canonical ID still become separate groups and are each queried. A group is
        /// current when either ID matches the selected OpenId or the logged-in OpenId, ignoring
        /// case.
        /// </summary>
        private System.Collections.Generic.List<MelleVexOwnedServerGroup> BuildOwnedServerQueryGroups()
        {
            System.Collections.Generic.List<MelleVexOwnedServerGroup> groups =
                new System.Collections.Generic.List<MelleVexOwnedServerGroup>();

            if (IsMelleVexPlatform && _melleVexAccountState != null && _melleVexAccountState.Options != null && _melleVexAccountState.Options.Count > 0)
            {
                string selectedOpenId = _melleVexAccountState.SelectedOpenId ?? string.Empty;
                string currentOpenId = _auth == null ? string.Empty : (_auth.OpenId ?? string.Empty);

                for (int i = 0; i < _melleVexAccountState.Options.Count; i++)
                {
                    MelleVexLoginOption option = _melleVexAccountState.Options[i];
                    if (option == null)
                    {
                        continue;
                    }

                    string optionOpenId = (option.OpenId ?? string.Empty).Trim();
                    string canonicalOpenId = (option.CanonicalOpenId ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(canonicalOpenId))
                    {
                        canonicalOpenId = optionOpenId;
                    }
                    if (string.IsNullOrWhiteSpace(canonicalOpenId))
                    {
                        continue;
                    }

                    bool isCurrent =
                        (!string.IsNullOrWhiteSpace(selectedOpenId) &&
                         (string.Equals(optionOpenId, selectedOpenId, StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(canonicalOpenId, selectedOpenId, StringComparison.OrdinalIgnoreCase))) ||
                        (!string.IsNullOrWhiteSpace(currentOpenId) &&
                         (string.Equals(optionOpenId, currentOpenId, StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(canonicalOpenId, currentOpenId, StringComparison.OrdinalIgnoreCase)));

                    groups.Add(new MelleVexOwnedServerGroup
                    {
                        OpenId = optionOpenId,
                        CanonicalOpenId = canonicalOpenId,
                        IsCurrent = isCurrent
                    });
                }

                groups.Sort(delegate(MelleVexOwnedServerGroup left, MelleVexOwnedServerGroup right)
                {
                    // The reversed operands put current groups before the others; ties are ordered
                    // by OpenId, ignoring case.
                    int compare = right.IsCurrent.CompareTo(left.IsCurrent);
                    if (compare != 0)
                    {
                        return compare;
                    }
                    return string.Compare(left.OpenId, right.OpenId, StringComparison.OrdinalIgnoreCase);
                });
            }

            // This covers non-MelleVex logins and an empty account list. The single authenticated
            // OpenID becomes one current group, so lastserver is still queried.
            if (groups.Count == 0 && _auth != null && !string.IsNullOrWhiteSpace(_auth.OpenId))
            {
                groups.Add(new MelleVexOwnedServerGroup
                {
                    OpenId = _auth.OpenId,
                    CanonicalOpenId = _auth.OpenId,
                    IsCurrent = true
                });
            }

            return groups;
        }

        /// <summary>
        /// Queries lastserver for one canonical OpenID with serverid=-1 and an optional pid. An
        /// empty result is returned without a request when the config has no servers or the ID is
        /// blank. Network and parse failures, including malformed JSON thrown inside
        /// ParseLastServerResponse, are logged and yield the empty result, so
        /// RefreshAccountServerState keeps its settings-based preference.
        /// </summary>
        private LastServerQueryResult QueryLastServerStateByHttp(string canonicalOpenId)
        {
            LastServerQueryResult result = new LastServerQueryResult();
            if (_config == null || _config.Servers == null || _config.Servers.Count == 0)
            {
                return result;
            }

            if (string.IsNullOrWhiteSpace(canonicalOpenId))
            {
                Logger.Info("跳过 lastserver 查询：缺少 canonical openid");
                return result;
            }

            string url =
                LastServerService.ResolveUrl() +
                "?openid=" + Uri.EscapeDataString(canonicalOpenId) +
                "&serverid=-1";

            string pid = ResolvePidForLastServer(_auth);
            if (!string.IsNullOrWhiteSpace(pid))
            {
                url += "&pid=" + Uri.EscapeDataString(pid);
            }

            try
            {
                string response = HttpHelper.DownloadString(url, 2500);
                ParseLastServerResponse(response, result);
            }
            catch (Exception ex)
            {
                Logger.Warn("查询 lastserver 失败，将回退到本地最近服务器设置。" +
                            "openid=" + canonicalOpenId + ", url=" + url, ex);
            }

            Logger.Info("lastserver 查询完成，openid=" + canonicalOpenId + ", 命中角色服 " + result.OwnedServerIds.Count + " 个, 上次登录 serverId=" + result.LastLoginServerId);
            return result;
        }

        /// <summary>
        /// Chooses the pid in three steps: a non-blank Extra pid, trimmed; then a Platform that
        /// parses as an integer, formatted again; then the PidByPlatformName map. An empty result
        /// makes the caller leave pid out of the URL.
        /// </summary>
        private string ResolvePidForLastServer(AuthInfo auth)
        {
            if (auth == null)
            {
                return string.Empty;
            }

            string explicitPid;
            if (auth.Extra != null && auth.Extra.TryGetValue("pid", out explicitPid) && !string.IsNullOrWhiteSpace(explicitPid))
            {
                return explicitPid.Trim();
            }

            int parsedPlatform;
            if (!string.IsNullOrWhiteSpace(auth.Platform) && int.TryParse(auth.Platform.Trim(), out parsedPlatform))
            {
                // Formatting the parsed number drops spaces and leading zeros, so Platform " 050"
                // gives pid "50".
                return parsedPlatform.ToString();
            }

            string mappedPid;
            if (!string.IsNullOrWhiteSpace(auth.Platform) && PidByPlatformName.TryGetValue(auth.Platform.Trim(), out mappedPid))
            {
                return mappedPid;
            }

            return string.Empty;
        }

        /// <summary>
        /// Fills Extra pid from PidByPlatformName, changing the passed object. An existing pid key,
        /// even one with an empty value, is kept, and a platform not in the map leaves Extra
        /// unchanged.
        /// </summary>
        private static void EnsureAuthPlatformMetadata(AuthInfo auth)
        {
            if (auth == null || auth.Extra == null)
            {
                return;
            }

            if (auth.Extra.ContainsKey("pid"))
            {
                return;
            }

            string mappedPid;
            if (!string.IsNullOrWhiteSpace(auth.Platform) && PidByPlatformName.TryGetValue(auth.Platform.Trim(), out mappedPid))
            {
                auth.Extra["pid"] = mappedPid;
            }
        }

        /// <summary>
        /// Formats Extra as {key=value, ...} for logs, writing the values of openkey, pfkey and
        /// token, in any letter case, as &lt;hidden&gt;. For example, a pid entry prints as pid=50
        /// and a Token entry as Token=&lt;hidden&gt;. A null or empty Extra gives {}.
        /// </summary>
        private static string FormatAuthExtraForLog(AuthInfo auth)
        {
            if (auth == null || auth.Extra == null || auth.Extra.Count == 0)
            {
                return "{}";
            }

            List<string> pairs = new List<string>();
            foreach (KeyValuePair<string, string> pair in auth.Extra)
            {
                if (string.Equals(pair.Key, "openkey", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(pair.Key, "pfkey", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(pair.Key, "token", StringComparison.OrdinalIgnoreCase))
                {
                    pairs.Add(pair.Key + "=<hidden>");
                    continue;
                }
                pairs.Add(pair.Key + "=" + (pair.Value ?? string.Empty));
            }
            return "{" + string.Join(", ", pairs.ToArray()) + "}";
        }

        /// <summary>
        /// Expects "&lt;opcode&gt;@|&lt;json&gt;", where opcode 1 means success and the JSON is an
        /// array of rows. A usable row has at least three elements: a positive server ID at index 0
        /// and a state at index 2. State 2 or higher marks the server as owned, and state 3 also
        /// marks it as the last login. Example: 1@|[[101,0,2],[102,0,3],[103,0,1]] gives owned
        /// {101,102} and last login 102. Rows that fail these checks are skipped.
        /// </summary>
        private void ParseLastServerResponse(string response, LastServerQueryResult result)
        {
            if (result == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(response))
            {
                Logger.Warn("lastserver 返回空内容");
                return;
            }

            string trimmed = response.Trim();
            int separatorIndex = trimmed.IndexOf("@|", StringComparison.Ordinal);
            // An index of 0 means an empty opcode, so it is rejected along with a missing
            // separator.
            if (separatorIndex <= 0)
            {
                Logger.Warn("lastserver 返回格式异常: " + trimmed);
                return;
            }

            string opCode = trimmed.Substring(0, separatorIndex).Trim();
            if (!string.Equals(opCode, "1", StringComparison.Ordinal))
            {
                Logger.Warn("lastserver 返回操作码异常: " + opCode + ", raw=" + trimmed);
                return;
            }

            string payload = trimmed.Substring(separatorIndex + 2).Trim();
            // A literal null payload, in any letter case, is treated like an empty list.
            if (string.IsNullOrWhiteSpace(payload) || string.Equals(payload, "null", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Warn("lastserver 返回的服务器列表为空");
                return;
            }

            // Malformed JSON throws here, and the exception reaches the try block in
            // QueryLastServerStateByHttp.
            object raw = _json.DeserializeObject(payload);
            object[] rows = ToObjectArray(raw);
            if (rows == null)
            {
                Logger.Warn("lastserver 返回的数据不是数组: " + payload);
                return;
            }

            foreach (object rowObj in rows)
            {
                object[] row = ToObjectArray(rowObj);
                int serverId;
                int state;
                if (row == null || row.Length < 3 ||
                    !TryConvertToInt(row[0], out serverId) ||
                    !TryConvertToInt(row[2], out state) ||
                    serverId <= 0)
                {
                    continue;
                }

                if (state >= 2)
                {
                    result.OwnedServerIds.Add(serverId);
                }

                // If several rows have state 3, the last one in the array wins.
                if (state == 3)
                {
                    result.LastLoginServerId = serverId;
                }
            }
        }

        /// <summary>
        /// Characters reported by the MelleVex role service are added to the group's
        /// lastserver-derived set without duplicates. The group-wide _ownedServerIds is not updated
        /// here.
        /// </summary>
        private void MergeMelleVexRoleServers(MelleVexOwnedServerGroup group)
        {
            if (group == null ||
                !IsMelleVexPlatform ||
                _melleVexAccountState == null ||
                string.IsNullOrWhiteSpace(group.CanonicalOpenId) ||
                _melleVexAccountService == null)
            {
                return;
            }

            // The role lookup needs the saved phone and a valid login. Without them the group
            // keeps only its lastserver IDs.
            string normalizedPhone = _settings == null ? string.Empty : (_settings.MelleVexPhone ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedPhone) ||
                _auth == null ||
                !_auth.IsValid)
            {
                return;
            }

            MelleVexServerRolesQueryResult roleResult =
                _melleVexAccountService.QueryOpenIdServerRoles(normalizedPhone, _auth, group.CanonicalOpenId);
            // A failed role query is logged, and the group stays as lastserver filled it.
            if (roleResult == null || !roleResult.IsOk || roleResult.Roles == null)
            {
                Logger.Warn("查询 canonical OpenID 角色服务器失败: openid=" + group.CanonicalOpenId +
                            ", msg=" + (roleResult == null ? string.Empty : roleResult.Msg));
                return;
            }

            for (int i = 0; i < roleResult.Roles.Count; i++)
            {
                MelleVexServerRoleOption role = roleResult.Roles[i];
                if (role == null || !role.HasRole || role.ServerId <= 0)
                {
                    continue;
                }

                // IDs already present from lastserver or earlier roles are skipped, so each server
                // appears once per group.
                if (!group.ServerIds.Contains(role.ServerId))
                {
                    group.ServerIds.Add(role.ServerId);
                }
            }
        }

        /// <summary>
        /// JavaScriptSerializer.DeserializeObject returns JSON arrays as object[], and an ArrayList
        /// is accepted too. Anything else, including null, gives null, which callers treat as "not
        /// an array".
        /// </summary>
        private static object[] ToObjectArray(object value)
        {
            object[] array = value as object[];
            if (array != null)
            {
                return array;
            }

            System.Collections.ArrayList list = value as System.Collections.ArrayList;
            return list == null ? null : list.ToArray();
        }

        /// <summary>
        /// Accepts a boxed int, long or double, as JSON numbers arrive, and otherwise parses the
        /// value's string form. Convert.ToInt32 rounds a double, so 101.0 gives 101. A null value
        /// becomes an empty string and fails to parse.
        /// </summary>
        private static bool TryConvertToInt(object value, out int result)
        {
            if (value is int)
            {
                result = (int)value;
                return true;
            }

            if (value is long)
            {
                result = (int)(long)value;
                return true;
            }

            if (value is double)
            {
                result = Convert.ToInt32((double)value);
                return true;
            }

            return int.TryParse(Convert.ToString(value), out result);
        }

        /// <summary>
        /// Requires a loaded config. GameLocationManager moves or switches the files. Only on
        /// success does this adopt the new root, sync the cache folder again and re-read versions,
        /// so NeedUpdate reflects the new location. A missing settings object is replaced with new
        /// defaults rather than loaded.
        /// </summary>
        public bool ChangeGameRoot(string targetRoot, bool moveCurrentFiles, out string newRoot, out string error)
        {
            newRoot = string.Empty;
            error = string.Empty;

            if (_config == null)
            {
                error = "配置尚未加载完成";
                return false;
            }

            if (_settings == null)
            {
                _settings = new UserSettings();
            }

            if (!_gameLocationManager.TryChangeGameRoot(_config, _settings, targetRoot, moveCurrentFiles, out newRoot, out error))
            {
                return false;
            }

            _gameRoot = newRoot;
            EnsureNormalizedGameRoot("ChangeGameRoot");
            SyncLocalCacheDirectory();
            RefreshVersionState();

            if (StatusChanged != null)
            {
                StatusChanged("游戏目录已更新: " + _gameRoot);
            }

            return true;
        }

        /// <summary>
        /// An ID that is not in the config is ignored. A matching server becomes the explicit
        /// choice and is saved, and the loaded patch is cleared so the next update check loads the
        /// patch for this server.
        /// </summary>
        public void SelectServer(int serverId)
        {
            if (_config == null || _config.Servers == null)
            {
                return;
            }

            ServerInfo selected = _config.Servers.FirstOrDefault(s => s.Id == serverId);
            if (selected != null)
            {
                _selectedServer = selected;
                _hasExplicitServerSelection = true;
                _legacyPatchServerId = -1;
                _serverPatchVersion = null;
                SaveLastServer(serverId);
            }
        }

        /// <summary>
        /// Dispatches by profile mode; a missing profile takes the full path.
        /// </summary>
        public void CheckAndMaybeUpdate(bool autoUpdate, bool forceUpdate)
        {
            ServerProfile profile = ServerProfileManager.Instance.CurrentProfile;
            if (profile != null && profile.IsSimpleMode)
            {
                CheckAndMaybeUpdateSimple(autoUpdate, forceUpdate);
                return;
            }

            CheckAndMaybeUpdateFull(autoUpdate, forceUpdate);
        }

        /// <summary>
        /// Reads versions, downloads only when forced or when an update is needed and autoUpdate is
        /// on, then reads versions again. Example: autoUpdate false and a newer remote version mean
        /// no download and a status asking the user to update. A failed update throws with the
        /// manager's error.
        /// </summary>
        private void CheckAndMaybeUpdateSimple(bool autoUpdate, bool forceUpdate)
        {
            EnsureNormalizedGameRoot("CheckAndMaybeUpdateSimple");

            ServerProfile profile = ServerProfileManager.Instance.CurrentProfile;
            if (profile == null)
            {
                throw new InvalidOperationException("服务器配置未初始化");
            }

            RefreshSimpleVersionState();

            bool shouldUpdate = forceUpdate || (_needUpdate && autoUpdate);
            Logger.Info("Simple更新策略评估: local=" + _localVersion +
                        ", remote=" + _remoteVersion + ", shouldUpdate=" + shouldUpdate);

            if (shouldUpdate)
            {
                string error;
                if (!_simpleUpdateManager.CheckAndUpdate(profile, _gameRoot, out error))
                {
                    throw new InvalidOperationException(error);
                }

                RefreshSimpleVersionState();
            }

            if (_needUpdate)
            {
                if (StatusChanged != null) StatusChanged("发现新版本，请执行更新");
            }
            else
            {
                if (StatusChanged != null) StatusChanged("就绪");
            }
        }

        /// <summary>
        /// Loads the server's legacy patch, reads versions and checks the local version against
        /// MinVersion. When updating, a too-old client gets the type 2 bootstrap directly.
        /// Otherwise the incremental update runs and falls back to the bootstrap on failure,
        /// joining both errors if both fail. Any failure throws, and
        /// EnsureLegacyPatchForCurrentServer may already throw before that.
        /// </summary>
        private void CheckAndMaybeUpdateFull(bool autoUpdate, bool forceUpdate)
        {
            EnsureNormalizedGameRoot("CheckAndMaybeUpdateFull");
            EnsureLegacyPatchForCurrentServer();
            RefreshVersionState();

            string minVersion = _config != null ? _config.MinVersion : string.Empty;
            // An unloaded config passes an empty minimum version to IsTooOld.
            bool tooOld = _versionManager.IsTooOld(_localVersion, minVersion);
            Logger.Info("更新策略评估: local=" + _localVersion + ", remote=" + _remoteVersion + ", min=" + minVersion + ", tooOld=" + tooOld);

            if (forceUpdate || (_needUpdate && autoUpdate))
            {
                bool ok;
                string error;
                if (tooOld)
                {
                    Logger.Info("更新策略命中: 强制首包更新(type=2)");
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
                        Logger.Warn("增量更新失败，尝试回退首包(type=2)。原因: " + error);
                        string fallbackError;
                        if (TryRunLegacyBootstrap(out fallbackError))
                        {
                            RefreshVersionState();
                            ok = true;
                        }
                        else
                        {
                            error = "增量失败: " + error + "；首包回退失败: " + fallbackError;
                        }
                    }
                }

                if (!ok)
                {
                    throw new InvalidOperationException(error);
                }

                // The remote version is recorded locally after either path, then versions are read
                // again so _needUpdate reflects the version just written.
                _versionManager.WriteLocalVersion(_gameRoot, _remoteVersion);
                RefreshVersionState();
            }

            if (_needUpdate)
            {
                if (StatusChanged != null) StatusChanged("发现新版本，请执行更新");
            }
            else
            {
                if (StatusChanged != null) StatusChanged("就绪");
            }
        }

        /// <summary>
        /// Simple mode ignores the config: the local version is read with a null config, and the
        /// remote version comes from the profile's ClientUpdate URLs. The primary URL is tried
        /// first, then the backup. The first answer with a non-blank Version sets the remote
        /// version and _needUpdate. If every URL fails, remote stays 0 and no update is reported.
        /// </summary>
        private void RefreshSimpleVersionState()
        {
            _localVersion = _versionManager.GetLocalVersion(null, _gameRoot);

            _remoteVersion = "0";
            _needUpdate = false;

            ServerProfile profile = ServerProfileManager.Instance.CurrentProfile;
            if (profile != null && profile.ClientUpdate != null && !string.IsNullOrWhiteSpace(profile.ClientUpdate.Url))
            {
                try
                {
                    string[] urls = new[] { profile.ClientUpdate.Url };
                    if (!string.IsNullOrWhiteSpace(profile.ClientUpdate.BackupUrl))
                    {
                        urls = new[] { profile.ClientUpdate.Url, profile.ClientUpdate.BackupUrl };
                    }

                    System.Web.Script.Serialization.JavaScriptSerializer serializer =
                        new System.Web.Script.Serialization.JavaScriptSerializer();
                    foreach (string url in urls)
                    {
                        try
                        {
                            string json = HttpHelper.DownloadString(url);
                            LauncherUpdateInfo info = serializer.Deserialize<LauncherUpdateInfo>(json);
                            if (info != null && !string.IsNullOrWhiteSpace(info.Version))
                            {
                                _remoteVersion = info.Version;
                                _needUpdate = _versionManager.NeedUpdate(_localVersion, _remoteVersion);
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Deletes the game's launcher files and folders and the contents of Documents\firerush,
        /// then downloads and runs the bootstrap again. It needs a loaded config and a selected
        /// server. A failure to delete one item is only logged, so cleanup continues; a bootstrap
        /// failure throws.
        /// </summary>
        public void RepairGame()
        {
            EnsureNormalizedGameRoot("RepairGame");
            if (_config == null)
            {
                throw new InvalidOperationException("配置尚未加载完成");
            }
            if (_selectedServer == null)
            {
                throw new InvalidOperationException("请选择服务器");
            }

            EnsureLegacyPatchForCurrentServer();

            // Uses the same bootstrap rule as TryRunLegacyBootstrap: the first entry of type 2
            // whose path ends in .zip.
            UpdateFileItem bootstrapItem = _config.UpdateFiles.FirstOrDefault(file =>
                file != null &&
                string.Equals(file.Type, "2", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(file.Path) &&
                file.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            if (bootstrapItem == null)
            {
                throw new InvalidOperationException("未找到首包更新项(type=2)");
            }

            string resolvedBootstrapPath;
            // The package path must resolve inside the game root; otherwise nothing is deleted and
            // the repair stops.
            if (!PathHelper.TryCombineGamePath(_gameRoot, bootstrapItem.Path, out resolvedBootstrapPath))
            {
                throw new InvalidOperationException("首包路径越界: " + bootstrapItem.Path);
            }

            Logger.Info("修复游戏路径解析: GameRoot=" + _gameRoot + ", FilePath=" + bootstrapItem.Path + ", PackagePath=" + resolvedBootstrapPath);

            // GetDirectoryName returns null for a root path, so the game root is used instead.
            string bootstrapDir = Path.GetDirectoryName(resolvedBootstrapPath) ?? _gameRoot;
            // Dropping .zip gives the unpacked name, so <root>\1st.exe.zip becomes <root>\1st.exe.
            string resolvedBootstrapExe = resolvedBootstrapPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? resolvedBootstrapPath.Substring(0, resolvedBootstrapPath.Length - 4)
                : resolvedBootstrapPath;

            // Case-insensitive sets merge duplicates when the bootstrap paths equal the fixed
            // names.
            HashSet<string> filePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Path.Combine(_gameRoot, "firerush.exe"),
                Path.Combine(_gameRoot, "1st.exe"),
                Path.Combine(_gameRoot, "1st.exe.zip"),
                resolvedBootstrapExe,
                resolvedBootstrapPath
            };

            HashSet<string> directoryPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Path.Combine(_gameRoot, "firerush"),
                Path.Combine(bootstrapDir, "firerush")
            };

            string userDocumentsFirerushPath = GetUserDocumentsFirerushDirectory();

            Logger.Info("修复游戏: 开始清理目录。Root=" + _gameRoot + ", BootstrapDir=" + bootstrapDir);
            // For the Documents folder only the contents are cleared, while the listed game
            // folders are deleted whole.
            ClearDirectoryContentsIfExists(userDocumentsFirerushPath, "用户文档 firerush 目录");
            foreach (string directoryPath in directoryPaths)
            {
                DeleteDirectoryIfExists(directoryPath);
            }
            foreach (string filePath in filePaths)
            {
                DeleteFileIfExists(filePath);
            }

            Logger.Info("修复游戏: 清理完成，开始重新下载并执行首包(type=2)");

            string error;
            if (!TryRunLegacyBootstrap(out error))
            {
                throw new InvalidOperationException(error);
            }
        }

        /// <summary>
        /// Checks in order: config loaded, server selected, server not in status 1, no pending
        /// update. Each failed check returns null with a message instead of throwing. When a
        /// process starts, the server is reported through LastServerService.
        /// </summary>
        public Process LaunchGame(out string error)
        {
            EnsureNormalizedGameRoot("LaunchGame");
            error = string.Empty;

            if (_config == null)
            {
                error = "配置尚未加载完成";
                return null;
            }

            if (_selectedServer == null)
            {
                error = "请选择服务器";
                return null;
            }

            if (_selectedServer.Status == 1)
            {
                error = "当前服务器维护中，请切换服务器";
                return null;
            }

            // _needUpdate comes from the last version refresh. LoadConfig does not recompute it,
            // so before any update check it is still false and does not block the launch.
            if (_needUpdate)
            {
                error = "检测到未更新到最新版本，请先执行更新";
                return null;
            }

            Process process = _gameProcessLauncher.LaunchGame(_config, _selectedServer, _auth ?? new AuthInfo(), _gameRoot, Environment.CommandLine, out error);
            if (process != null)
            {
                Logger.Info("游戏进程启动成功, PID=" + process.Id);
                LastServerService.TryReport(_auth, _selectedServer.Id);
            }
            return process;
        }

        /// <summary>
        /// Returns the names of running processes that are listed in the config's
        /// DangerousProcesses. Entries are trimmed and lose a trailing .exe, because ProcessName
        /// has no extension, and matching ignores case. Example: the entry "Foo.EXE " matches a
        /// process named foo. Processes that cannot be read are skipped, and several instances of
        /// one name are reported once.
        /// </summary>
        public List<string> DetectDangerousProcesses()
        {
            List<string> hits = new List<string>();
            if (_config == null || _config.DangerousProcesses == null || _config.DangerousProcesses.Count == 0)
            {
                return hits;
            }

            HashSet<string> processNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in _config.DangerousProcesses)
            {
                if (!string.IsNullOrWhiteSpace(p))
                {
                    string normalized = p.Trim();
                    if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        normalized = normalized.Substring(0, normalized.Length - 4);
                    }
                    processNames.Add(normalized);
                }
            }

            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (processNames.Contains(process.ProcessName))
                    {
                        hits.Add(process.ProcessName);
                    }
                }
                catch
                {
                }
            }
            return hits.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Clears ConfigManager's cache, then the contents of the local cache folder, then calls
        /// LegacyCacheCleaner.ClearUnityWebPlayerCache; any exception from these steps reaches the
        /// caller.
        /// </summary>
        public void ClearCache()
        {
            _configManager.ClearCache();
            ClearLocalCacheDirectoryContents();
            LegacyCacheCleaner.ClearUnityWebPlayerCache();
            if (StatusChanged != null) StatusChanged("历史缓存清理完成");
        }

        /// <summary>
        /// Saves the flag for the active profile first, then creates or deletes &lt;root&gt;\cache.
        /// A file-system error after a successful save returns false with the message, and the
        /// saved flag stays changed.
        /// </summary>
        public bool ApplyLocalCacheEnabled(bool enabled, out string error)
        {
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(_gameRoot))
            {
                error = "游戏目录尚未加载";
                return false;
            }

            if (!ServerProfileManager.Instance.SaveLocalCacheEnabledForActiveProfile(enabled, out error))
            {
                return false;
            }

            try
            {
                if (enabled)
                {
                    EnsureLocalCacheDirectory();
                }
                else
                {
                    DeleteLocalCacheDirectory();
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Logger.Error("切换本地额外缓存目录失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Makes the folder match the profile flag during loading. Errors are only logged, so
        /// loading continues.
        /// </summary>
        private void SyncLocalCacheDirectory()
        {
            if (string.IsNullOrWhiteSpace(_gameRoot))
            {
                return;
            }

            try
            {
                if (ServerProfileManager.Instance.LocalCacheEnabled)
                {
                    EnsureLocalCacheDirectory();
                }
                else
                {
                    DeleteLocalCacheDirectory();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("同步本地额外缓存目录失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns an empty string when no root is known, which makes the create, delete and clear
        /// helpers do nothing.
        /// </summary>
        private string GetLocalCacheDirectory()
        {
            if (string.IsNullOrWhiteSpace(_gameRoot))
            {
                return string.Empty;
            }

            return Path.Combine(_gameRoot, "cache");
        }

        private void EnsureLocalCacheDirectory()
        {
            string cacheDir = GetLocalCacheDirectory();
            if (string.IsNullOrWhiteSpace(cacheDir))
            {
                return;
            }

            if (!Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
                Logger.Info("已创建本地额外缓存目录: " + cacheDir);
            }
        }

        private void DeleteLocalCacheDirectory()
        {
            string cacheDir = GetLocalCacheDirectory();
            if (string.IsNullOrWhiteSpace(cacheDir) || !Directory.Exists(cacheDir))
            {
                return;
            }

            Directory.Delete(cacheDir, true);
            Logger.Info("已删除本地额外缓存目录: " + cacheDir);
        }

        /// <summary>
        /// Empties the folder but keeps it, so an enabled cache stays enabled.
        /// </summary>
        private void ClearLocalCacheDirectoryContents()
        {
            string cacheDir = GetLocalCacheDirectory();
            if (string.IsNullOrWhiteSpace(cacheDir) || !Directory.Exists(cacheDir))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(cacheDir))
            {
                File.Delete(file);
            }

            foreach (string dir in Directory.GetDirectories(cacheDir))
            {
                Directory.Delete(dir, true);
            }

            Logger.Info("已清空本地额外缓存目录: " + cacheDir);
        }

        /// <summary>
        /// Applies only to legacy configs with a selected server. Loading is skipped when the patch
        /// is already loaded for this server and UpdateFiles is not empty. Otherwise the patch is
        /// loaded into _config, and a failure throws.
        /// </summary>
        private void EnsureLegacyPatchForCurrentServer()
        {
            if (_config == null || !_config.IsLegacyConfig || _selectedServer == null)
            {
                return;
            }

            if (_legacyPatchServerId == _selectedServer.Id && _config.UpdateFiles.Count > 0)
            {
                return;
            }

            string error;
            string patchVersion;
            if (!_configManager.TryLoadLegacyPatch(_config, _selectedServer, out error, out patchVersion))
            {
                throw new InvalidOperationException("加载服务器更新配置失败: " + error);
            }

            _serverPatchVersion = patchVersion;
            _legacyPatchServerId = _selectedServer.Id;
            Logger.Info("服务器补丁配置已加载, serverId=" + _legacyPatchServerId);
        }

        /// <summary>
        /// The remote version prefers the server patch version, then _config.Version, then 0.
        /// </summary>
        private void RefreshVersionState()
        {
            EnsureNormalizedGameRoot("RefreshVersionState");
            _remoteVersion = !string.IsNullOrEmpty(_serverPatchVersion)
                ? _serverPatchVersion
                : (!string.IsNullOrEmpty(_config?.Version) ? _config.Version : "0");
            _localVersion = _versionManager.GetLocalVersion(_config, _gameRoot);
            _needUpdate = _versionManager.NeedUpdate(_localVersion, _remoteVersion);
        }

        /// <summary>
        /// GameRootRuntime receives a fallback that recomputes the root from config and settings,
        /// or returns the current value when no config is loaded. The reason string is passed
        /// along.
        /// </summary>
        private void EnsureNormalizedGameRoot(string reason)
        {
            _gameRoot = GameRootRuntime.NormalizeAndEnsure(_gameRoot, delegate
            {
                return _config == null ? _gameRoot : _gameLocationManager.GetGameRoot(_config, _settings);
            }, reason);
        }

        /// <summary>
        /// Order: the preferred ID when it is positive and present, then the first IsDefault
        /// server, then the first server. Example: preferred 0 with no default server picks
        /// Servers[0].
        /// </summary>
        private ServerInfo ResolveServer(LauncherConfig config, int preferredServerId)
        {
            if (config == null || config.Servers == null || config.Servers.Count == 0)
            {
                return null;
            }

            ServerInfo selected = null;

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

        /// <summary>
        /// Records the time in local time and stamps the active profile key, so LoadConfig's
        /// profile check keeps this LastServerId.
        /// </summary>
        private void SaveLastServer(int serverId)
        {
            if (_settings == null)
            {
                _settings = new UserSettings();
            }

            _settings.LastServerId = serverId;
            _settings.LastLoginTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            _settings.ActiveProfileKey = ServerProfileManager.Instance.ActiveProfileKey;
            _configManager.SaveUserSettings(_settings);
        }

        /// <summary>
        /// Downloads only the first type 2 .zip entry, by wrapping it in a one-item config for
        /// UpdateAll, then unpacks it. With Tools\7za.exe present, the archive is extracted into
        /// the game root. Without it, the package is copied to its name without .zip when that file
        /// is missing or its MD5 differs. If only the unpacked file exists, the step succeeds
        /// without extracting.
        /// </summary>
        private bool TryRunLegacyBootstrap(out string error)
        {
            EnsureNormalizedGameRoot("TryRunLegacyBootstrap");
            error = string.Empty;

            if (_config == null || !_config.IsLegacyConfig || _config.UpdateFiles == null || _config.UpdateFiles.Count == 0)
            {
                error = "缺少 legacy 首包更新配置";
                return false;
            }

            UpdateFileItem bootstrapItem = _config.UpdateFiles.FirstOrDefault(file =>
                file != null &&
                string.Equals(file.Type, "2", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(file.Path) &&
                file.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            if (bootstrapItem == null)
            {
                error = "未找到首包更新项(type=2)";
                return false;
            }

            LauncherConfig bootstrapConfig = new LauncherConfig();
            bootstrapConfig.UpdateFiles.Add(bootstrapItem);

            Logger.Info("首包下载准备: GameRoot=" + _gameRoot + ", FilePath=" + bootstrapItem.Path);
            if (!_updateManager.UpdateAll(bootstrapConfig, _selectedServer, _gameRoot, out error))
            {
                return false;
            }

            string resolvedBootstrapPath;
            // Checked after the download: a path that leaves the game root fails here.
            if (!PathHelper.TryCombineGamePath(_gameRoot, bootstrapItem.Path, out resolvedBootstrapPath))
            {
                error = "首包路径越界: " + bootstrapItem.Path;
                Logger.Error(error);
                return false;
            }

            Logger.Info("首包路径解析: GameRoot=" + _gameRoot + ", FilePath=" + bootstrapItem.Path + ", PackagePath=" + resolvedBootstrapPath);
            string resolvedBootstrapExe = resolvedBootstrapPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? resolvedBootstrapPath.Substring(0, resolvedBootstrapPath.Length - 4)
                : resolvedBootstrapPath;

            bool bootstrapPackageExists = File.Exists(resolvedBootstrapPath);
            bool bootstrapExeExists = File.Exists(resolvedBootstrapExe);
            if (!bootstrapPackageExists && !bootstrapExeExists)
            {
                error = "首包文件不存在: " + resolvedBootstrapPath;
                Logger.Error(error);
                return false;
            }

            try
            {
                if (bootstrapPackageExists)
                {
                    // 7za.exe is looked up in Tools under the application's base folder, and that
                    // folder is also 7za's working directory.
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    string toolsDir = Path.Combine(baseDir, "Tools");
                    string sevenZipPath = Path.Combine(toolsDir, "7za.exe");

                    if (File.Exists(sevenZipPath))
                    {
                        if (!TryExtractFirstPackage(sevenZipPath, resolvedBootstrapPath, _gameRoot, toolsDir, out error))
                        {
                            Logger.Error(error);
                            return false;
                        }
                        Logger.Info("已使用 7za.exe 解压首包到: " + _gameRoot);
                    }
                    else
                    {
                        // HashHelper.IsMatch compares the unpacked file with the entry's Md5; a
                        // match skips the copy.
                        if (!File.Exists(resolvedBootstrapExe) || !HashHelper.IsMatch(resolvedBootstrapExe, bootstrapItem.Md5))
                        {
                            File.Copy(resolvedBootstrapPath, resolvedBootstrapExe, true);
                        }
                    }
                }

                Logger.Info("首包更新完成");
                if (StatusChanged != null) StatusChanged("游戏更新完成");
                return true;
            }
            catch (Exception ex)
            {
                error = "首包更新失败: " + ex.Message;
                Logger.Error(error, ex);
                return false;
            }
        }

        /// <summary>
        /// Resolves Documents\firerush for the current user. It returns an empty string when the
        /// special folder is unknown.
        /// </summary>
        private static string GetUserDocumentsFirerushDirectory()
        {
            string personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (string.IsNullOrWhiteSpace(personal))
            {
                return string.Empty;
            }

            return Path.Combine(personal, "firerush");
        }

        /// <summary>
        /// Deletes each top-level file and folder inside path and keeps path itself. Errors are
        /// logged and not thrown.
        /// </summary>
        private static void ClearDirectoryContentsIfExists(string path, string description)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (!Directory.Exists(path))
                {
                    Logger.Info("修复游戏: " + description + "不存在，跳过 " + path);
                    return;
                }

                foreach (string file in Directory.GetFiles(path))
                {
                    DeleteFileIfExists(file);
                }

                foreach (string dir in Directory.GetDirectories(path))
                {
                    DeleteDirectoryIfExists(dir);
                }

                Logger.Info("修复游戏: 已清理" + description + "内容 " + path);
            }
            catch (Exception ex)
            {
                Logger.Warn("修复游戏: 清理" + description + "内容失败 " + path + ", " + ex.Message);
            }
        }

        private static void DeleteFileIfExists(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    // Clearing the attributes first lets File.Delete remove read-only files.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    Logger.Info("修复游戏: 已删除文件 " + path);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("修复游戏: 删除文件失败 " + path + ", " + ex.Message);
            }
        }

        private static void DeleteDirectoryIfExists(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (!Directory.Exists(path))
                {
                    return;
                }

                // Read-only files anywhere below would block the recursive delete, so their
                // attributes are reset first.
                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }

                Directory.Delete(path, true);
                Logger.Info("修复游戏: 已删除目录 " + path);
            }
            catch (Exception ex)
            {
                Logger.Warn("修复游戏: 删除目录失败 " + path + ", " + ex.Message);
            }
        }

        /// <summary>
        /// Runs 7za on the package. If that fails, it replaces the .zip suffix with .exe, tries
        /// again, and renames the file back in finally. Example: 1st.exe.zip becomes 1st.exe.exe
        /// for the second try. Any exception becomes the error text.
        /// </summary>
        private static bool TryExtractFirstPackage(string sevenZipPath, string packagePath, string outputDir, string workingDir, out string error)
        {
            error = string.Empty;
            string archivePath = packagePath;
            bool renamed = false;

            try
            {
                if (TryRun7za(sevenZipPath, archivePath, outputDir, workingDir))
                {
                    return true;
                }

                string exePath = archivePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    ? archivePath.Substring(0, archivePath.Length - 4) + ".exe"
                    : archivePath + ".exe";

                // File.Move fails when the target already exists, so a leftover file with the new
                // name is removed first.
                if (File.Exists(exePath))
                {
                    File.Delete(exePath);
                }

                File.Move(archivePath, exePath);
                archivePath = exePath;
                renamed = true;

                if (TryRun7za(sevenZipPath, archivePath, outputDir, workingDir))
                {
                    return true;
                }

                error = "7za 解压失败";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                // The original name is restored only when the rename happened and the renamed file
                // is still there. Errors here are swallowed, so the extraction result stands.
                if (renamed && File.Exists(archivePath))
                {
                    try
                    {
                        if (File.Exists(packagePath))
                        {
                            File.Delete(packagePath);
                        }
                        File.Move(archivePath, packagePath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Starts 7za without a window, with x to extract with paths, -o for the output folder and
        /// -y to answer yes to prompts. Success means exit code 0, and a null process counts as
        /// failure.
        /// </summary>
        private static bool TryRun7za(string sevenZipPath, string archivePath, string outputDir, string workingDir)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = sevenZipPath;
            psi.Arguments = "x \"" + archivePath + "\" -o\"" + outputDir + "\" -y";
            psi.WorkingDirectory = workingDir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardError = true;

            using (Process process = Process.Start(psi))
            {
                if (process == null)
                {
                    return false;
                }

                // Standard error is read to the end before waiting, so a full pipe cannot stall
                // the child process while this method waits for it to exit.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }
    }
}
