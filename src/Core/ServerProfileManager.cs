/*
 * Loads launcher server profiles and keeps one active profile for the rest of the program. It does
 * this through a process-wide lazy singleton, and Initialize must run before the other members
 * return data. Defaults come from the first source that yields at least one profile: a local
 * servers file, then a remote download, then App.config settings. The per-user override file is
 * then deep-merged over those defaults. Every JSON text passes through JavaScriptSerializer into
 * nested string-keyed dictionaries, is merged with MergeDict, and is rebuilt into typed objects by
 * DeserializeProfileConfig, which reads fields leniently and ignores key case. Writes only ever
 * touch the user override file, never the defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using GameLauncher.Models;
using GameLauncher.Utils;

namespace GameLauncher.Core
{
    /// <summary>
    /// 服务器配置管理器
    /// - servers.json：默认配置（可覆盖）
    /// - servers.user.json：用户/后台保存的覆盖（优先级更高）
    /// - 增补远程默认配置 fallback / 用户覆盖文件兼容读取 / 合并补默认字段
    /// </summary>
    public sealed class ServerProfileManager
    {
        /// <summary>
        /// Used as the remote default source unless the RemoteServersConfigUrl app setting holds a
        /// non-blank value.
        /// </summary>
        private const string RemoteDefaultConfigUrl = "https://dl.launcher-config.example/launcher/servers.json";
        /// <summary>
        /// Lazy builds one instance on first access to Instance; the constructor only computes
        /// paths, so no file is read until Initialize.
        /// </summary>
        private static readonly Lazy<ServerProfileManager> _instance =
            new Lazy<ServerProfileManager>(() => new ServerProfileManager());

        /// <summary>
        /// Path of the defaults file, which this class only ever reads.
        /// </summary>
        private readonly string _configFilePath;
        /// <summary>
        /// Every write goes to this path; reads fall back to the legacy name below when this file
        /// is absent.
        /// </summary>
        private readonly string _userConfigFilePath;
        /// <summary>
        /// Read only when the primary user file is missing; it is never written.
        /// </summary>
        private readonly string _legacyUserConfigFilePath;
        /// <summary>
        /// Shared by all parse and serialize steps; its deserialization turns JSON objects into
        /// Dictionary&lt;string, object&gt;, which the merge and parse code rely on.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>
        /// Merged config; it stays null until Initialize runs, which is why the public members
        /// check it.
        /// </summary>
        private ServerProfileConfig _config;
        /// <summary>
        /// After Initialize or a switch this is the same object held in _config.Profiles, so edits
        /// to it are visible through both.
        /// </summary>
        private ServerProfile _currentProfile;

        public static ServerProfileManager Instance
        {
            get { return _instance.Value; }
        }

        public ServerProfile CurrentProfile
        {
            get { return _currentProfile; }
        }

        public string ActiveProfileKey
        {
            get { return _config == null ? string.Empty : (_config.ActiveProfile ?? string.Empty); }
        }

        public bool AutoUpdateEnabled
        {
            // With no profile loaded, auto-update counts as on, whereas the local cache below
            // counts as off.
            get { return _currentProfile == null || _currentProfile.AutoUpdate; }
        }

        public bool LocalCacheEnabled
        {
            get { return _currentProfile != null && _currentProfile.LocalCacheEnabled; }
        }

        public IEnumerable<KeyValuePair<string, ServerProfile>> AllProfiles
        {
            get
            {
                // Yields the live entries; before Initialize the sequence is empty rather than
                // null.
                if (_config != null && _config.Profiles != null)
                {
                    foreach (var kvp in _config.Profiles)
                        yield return kvp;
                }
            }
        }

        private ServerProfileManager()
        {
            string installDir = AppPaths.InstallDirectory;

            // A relative setting such as configs\servers.json resolves under the install
            // directory.
            string customPath = ConfigurationManager.AppSettings["ServersConfigPath"];
            if (!string.IsNullOrWhiteSpace(customPath))
            {
                _configFilePath = Path.IsPathRooted(customPath)
                    ? customPath
                    : Path.Combine(installDir, customPath);
            }
            else
            {
                _configFilePath = Path.Combine(installDir, "servers.json");
            }

            _userConfigFilePath = Path.Combine(
                AppPaths.ConfigDirectory,
                "servers.user.json");

            _legacyUserConfigFilePath = Path.Combine(
                AppPaths.ConfigDirectory,
                "servers.users.json");
        }

        /// <summary>
        /// Replaces any earlier state, so calling it again reloads every source, including the
        /// remote download. It throws rather than leave CurrentProfile null.
        /// </summary>
        public void Initialize()
        {
            _config = LoadOrMigrate();
            _currentProfile = ResolveActiveProfile(_config);

            if (_currentProfile == null)
                throw new InvalidOperationException("无法加载有效的服务器配置。请检查 servers.json。");

            Logger.Info("服务器配置已加载, ActiveProfile=" + (_config.ActiveProfile ?? string.Empty) +
                ", Name=" + (_currentProfile.Name ?? string.Empty) +
                ", UpdateMode=" + (_currentProfile.UpdateMode ?? "full"));
        }

        /// <summary>
        /// Only keys already in the merged config are accepted. On success it updates memory first
        /// and then persists only ActiveProfile via Save. Save logs write failures instead of
        /// throwing, so true is returned even if the file was not written.
        /// </summary>
        public bool SwitchProfile(string profileKey, out string error)
        {
            error = string.Empty;
            if (_config == null || _config.Profiles == null)
            {
                error = "服务器配置未加载";
                return false;
            }

            ServerProfile p;
            if (!_config.Profiles.TryGetValue(profileKey, out p) || p == null)
            {
                error = "未找到指定的服务器配置: " + profileKey;
                return false;
            }

            _config.ActiveProfile = profileKey;
            _currentProfile = p;
            Save();

            Logger.Info("已切换到服务器配置: " + profileKey + " (" + (p.Name ?? string.Empty) + ")");
            return true;
        }

        /// <summary>
        /// 返回当前用户覆盖配置
        /// </summary>
        public string GetUserProfilesJson()
        {
            // Returns the raw override text, not the merged result, so an editor sees only what
            // the user changed.
            return LoadUserConfigJson();
        }

        /// <summary>
        /// 保存用户覆盖配置并重新合并
        /// </summary>
        public bool SaveUserProfilesFromJson(string json, out string error)
        {
            // Validates, merges against the defaults and only then writes, so a rejected input
            // leaves both memory and the file as they were.
            error = string.Empty;

            // Blank input is treated as an empty override, which resets the config to the defaults
            // alone.
            if (string.IsNullOrWhiteSpace(json))
                json = "{}";

            Dictionary<string, object> raw;
            try
            {
                raw = _json.Deserialize<Dictionary<string, object>>(json);
            }
            catch (Exception ex)
            {
                error = "servers.user.json 解析失败: " + ex.Message;
                return false;
            }

            if (raw == null)
                raw = new Dictionary<string, object>();

            object profilesObj;
            // Only the shape is checked here: Profiles, matched by exact key, must be an object
            // whose keys are non-blank and whose values are objects. Field values inside are not
            // validated.
            if (raw.TryGetValue("Profiles", out profilesObj) && profilesObj != null)
            {
                var profilesDict = profilesObj as Dictionary<string, object>;
                if (profilesDict == null)
                {
                    error = "Profiles 必须是对象";
                    return false;
                }

                foreach (KeyValuePair<string, object> kv in profilesDict)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key))
                    {
                        error = "profile key 不能为空";
                        return false;
                    }

                    if (!(kv.Value is Dictionary<string, object>))
                    {
                        error = "profile 覆盖内容必须是对象: " + kv.Key;
                        return false;
                    }
                }
            }

            string mergedJson;
            try
            {
                // The base is the defaults alone, not the previous user file, so the submitted
                // JSON replaces the old overrides wholesale rather than adding to them. Exceptions
                // from reading the local defaults file surface here and are reported as a merge
                // failure.
                ServerProfileConfig defaultCfg = LoadDefaultConfigForMerge();
                string defaultJson = _json.Serialize(defaultCfg);
                // Round-tripping the typed defaults through the serializer yields the nested
                // dictionary form that MergeDict needs.
                var baseDict = _json.Deserialize<Dictionary<string, object>>(defaultJson);

                MergeDict(baseDict, raw);

                mergedJson = _json.Serialize(baseDict);
            }
            catch (Exception ex)
            {
                error = "合并用户配置失败: " + ex.Message;
                return false;
            }

            ServerProfileConfig merged;
            try
            {
                merged = DeserializeProfileConfig(mergedJson);
            }
            catch (Exception ex)
            {
                error = "合并后的 profile 配置解析失败: " + ex.Message;
                return false;
            }

            // Overrides cannot delete single profiles, because MergeDict only adds or replaces
            // keys. However, an override of Profiles set to null replaces the whole section and is
            // rejected here.
            if (merged == null || merged.Profiles == null || merged.Profiles.Count == 0)
            {
                error = "合并后至少需要保留一个 profile";
                return false;
            }

            // DeserializeProfileConfig already normalizes each profile; this repeat keeps the rule
            // that no sub-section or list is null.
            foreach (var kv in merged.Profiles)
                NormalizeProfile(kv.Value);

            // An absent or unknown ActiveProfile falls to the first key the profiles dictionary
            // enumerates.
            if (string.IsNullOrWhiteSpace(merged.ActiveProfile) ||
                !merged.Profiles.ContainsKey(merged.ActiveProfile))
            {
                foreach (var kv in merged.Profiles)
                {
                    merged.ActiveProfile = kv.Key;
                    break;
                }
            }

            // Memory is switched before the write. If SaveUserConfigJson throws, the exception
            // escapes while memory already holds the merged config and the file keeps its old
            // content.
            _config = merged;
            _currentProfile = ResolveActiveProfile(_config);

            // The caller's raw object is saved, not the merged one, so the file keeps holding only
            // overrides.
            SaveUserConfigJson(_json.Serialize(raw));
            Logger.Info("已保存用户 profile 覆盖配置: ActiveProfile=" + (_config.ActiveProfile ?? string.Empty) +
                ", ProfileCount=" + _config.Profiles.Count);

            return true;
        }

        /// <summary>
        /// 只写入当前 profile 的 LocalCacheEnabled。
        /// </summary>
        public bool SaveLocalCacheEnabledForActiveProfile(bool enabled, out string error)
        {
            // Edits the raw user file in place so other overrides survive, and patches the
            // in-memory profile instead of re-running the merge.
            error = string.Empty;

            string profileKey = ActiveProfileKey;
            if (string.IsNullOrWhiteSpace(profileKey))
            {
                error = "当前 profile 为空";
                return false;
            }

            // If the file is missing or unreadable this starts from an empty dictionary, and the
            // write below then replaces whatever was there.
            Dictionary<string, object> raw = LoadUserConfigDict();
            // ActiveProfile is pinned as well, so the saved flag stays tied to the profile in use
            // at the next start.
            raw["ActiveProfile"] = profileKey;

            // Example: starting from an empty object and key k, this builds
            // {"ActiveProfile":"k","Profiles":{"k":{"LocalCacheEnabled":true}}}. A non-object
            // value at either level is replaced by a fresh object.
            Dictionary<string, object> profiles = EnsureChildDictionary(raw, "Profiles");
            Dictionary<string, object> profileRaw = EnsureChildDictionary(profiles, profileKey);
            profileRaw["LocalCacheEnabled"] = enabled;

            if (_currentProfile != null)
                _currentProfile.LocalCacheEnabled = enabled;

            // Unlike the empty-key case above, a write failure throws instead of returning false.
            SaveUserConfigJson(_json.Serialize(raw));
            Logger.Info("已保存当前 profile 本地额外缓存: " + profileKey + ", LocalCacheEnabled=" + enabled);
            return true;
        }

        /// <summary>
        /// Returns null both before Initialize and for a key that is not present.
        /// </summary>
        public ServerProfile GetProfile(string profileKey)
        {
            if (_config == null || _config.Profiles == null)
                return null;

            ServerProfile p;
            if (_config.Profiles.TryGetValue(profileKey, out p))
                return p;

            return null;
        }

        /// <summary>
        /// Chooses the first default source with at least one profile, then overlays the user file.
        /// A read or parse failure at any step is logged and the next fallback is used, so the
        /// App.config step ends the chain.
        /// </summary>
        private ServerProfileConfig LoadOrMigrate()
        {
            ServerProfileConfig cfg = null;

            if (File.Exists(_configFilePath))
            {
                try
                {
                    string json = File.ReadAllText(_configFilePath, Encoding.UTF8);
                    cfg = DeserializeProfileConfig(json);
                    // An empty Profiles object counts as unusable, the same as a parse failure.
                    if (cfg != null && cfg.Profiles != null && cfg.Profiles.Count > 0)
                        Logger.Info("已加载服务器默认配置: " + _configFilePath);
                    else
                        cfg = null;
                }
                catch (Exception ex)
                {
                    Logger.Warn("读取 servers.json 失败: " + ex.Message);
                }
            }

            if (cfg == null)
            {
                cfg = LoadRemoteDefaultConfig();
            }

            if (cfg == null)
            {
                cfg = MigrateFromAppConfig();
            }

            // Prefers servers.user.json and falls back to the legacy file. The File.Exists check
            // is still needed because the resolver returns the write path when neither file
            // exists.
            var userPath = ResolveUserConfigPath();
            if (!string.IsNullOrEmpty(userPath) && File.Exists(userPath))
            {
                try
                {
                    // The typed defaults are turned back into dictionaries so the overrides can be
                    // merged key by key.
                    string cfgJson = _json.Serialize(cfg);
                    var merged = _json.Deserialize<Dictionary<string, object>>(cfgJson);

                    string overrideText = File.ReadAllText(userPath, Encoding.UTF8);
                    var overrides = _json.Deserialize<Dictionary<string, object>>(overrideText);

                    if (overrides == null)
                        overrides = new Dictionary<string, object>();

                    MergeDict(merged, overrides);

                    string mergedJson = _json.Serialize(merged);
                    ServerProfileConfig mergedCfg = DeserializeProfileConfig(mergedJson);

                    // A merge that leaves no profiles, for example overrides holding Profiles as
                    // null, is dropped and the defaults are used alone.
                    if (mergedCfg != null && mergedCfg.Profiles != null && mergedCfg.Profiles.Count > 0)
                    {
                        Logger.Info("已合并用户配置: " + userPath);
                        return mergedCfg;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("读取 servers.user.json 失败，使用默认配置: " + ex.Message);
                }
            }

            return cfg;
        }

        /// <summary>
        /// Builds a single profile keyed production from App.config settings, each falling back to
        /// a built-in value when blank. It reads no files and no network, so it serves as the last
        /// fallback.
        /// </summary>
        private ServerProfileConfig MigrateFromAppConfig()
        {
            Logger.Info("正在从 App.config 迁移服务器配置...");

            var profile = new ServerProfile
            {
                Name = "正式服",
                Description = "从 App.config 自动迁移",
                UpdateMode = "full",
                ConfigUrl = GetAppSetting("ConfigUrl",
                    "http://resources.game-host.example/micro/microinfo.txt"),
                LegacyPatchRelativePath = GetAppSetting("LegacyPatchRelativePath",
                    "hight/global/microwebinfo.txt"),
                GameResourcePrefix = "http://resources.game-host.example/game1/",
                WebResourceBase = "web"
            };

            // MelleVex, UserInfo and QqWebLogin are assigned into directly, so this relies on a
            // new ServerProfile already holding those objects.
            profile.MelleVex.ApiBaseUrl = GetAppSetting("XH_API_BASE_URL",
                "http://global.game-host.example/MelleVex");
            profile.MelleVex.AccountApiBaseUrl = GetAppSetting("XH_ACCOUNT_API_BASE_URL",
                "http://global.game-host.example");

            profile.UserInfo.LastServerUrl = "http://api.game-host.example/lastserver.ashx";
            profile.UserInfo.UserInfoUrl = "http://api.game-host.example/userinfo.ashx";
            profile.UserInfo.QqGameUserInfoUrl = "https://qqgame.game-host.example/userinfo.ashx";

            profile.QqWebLogin.Url = GetAppSetting("QQ_WEB_LOGIN_URL",
                "https://qqgameplatcdn.qq.com/social_hall/app_frame/index_v4.html?appid=YOUR_APP_ID&param=login");

            var cfg = new ServerProfileConfig
            {
                ActiveProfile = "production"
            };

            // Profiles is indexed without being assigned, so this likewise relies on
            // ServerProfileConfig creating the dictionary.
            cfg.Profiles["production"] = profile;

            return cfg;
        }

        /// <summary>
        /// Returns the profile named by ActiveProfile when it exists, otherwise the first
        /// enumerated profile; it returns null only for a null or empty config.
        /// </summary>
        private ServerProfile ResolveActiveProfile(ServerProfileConfig config)
        {
            if (config == null || config.Profiles == null || config.Profiles.Count == 0)
                return null;

            if (!string.IsNullOrEmpty(config.ActiveProfile) &&
                config.Profiles.ContainsKey(config.ActiveProfile))
            {
                return config.Profiles[config.ActiveProfile];
            }

            // A saved key that names no loaded profile gives way to the first one, so later saves
            // are written under the key of the profile in use.
            foreach (var kvp in config.Profiles)
            {
                if (!string.IsNullOrEmpty(config.ActiveProfile))
                {
                    config.ActiveProfile = kvp.Key;
                }
                return kvp.Value;
            }

            return null;
        }

        /// <summary>
        /// Re-reads the user file or its legacy copy and changes only ActiveProfile, so other
        /// overrides are kept. The result always goes to the primary path, which carries legacy
        /// content over to it.
        /// </summary>
        private void Save()
        {
            try
            {
                Dictionary<string, object> raw;
                string userReadPath = ResolveUserConfigPathForRead();
                if (!string.IsNullOrEmpty(userReadPath) && File.Exists(userReadPath))
                {
                    string text = File.ReadAllText(userReadPath, Encoding.UTF8);
                    raw = _json.Deserialize<Dictionary<string, object>>(text);
                    if (raw == null)
                        raw = new Dictionary<string, object>();
                }
                else
                {
                    raw = new Dictionary<string, object>();
                }

                // Example: a file holding {"Profiles":{...}} becomes
                // {"Profiles":{...},"ActiveProfile":"test"} after switching to test.
                raw["ActiveProfile"] = _config.ActiveProfile;

                string json = _json.Serialize(raw);
                File.WriteAllText(_userConfigFilePath, json, Encoding.UTF8);
                Logger.Info("已保存用户配置: " + _userConfigFilePath);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers cannot tell whether the switch was
                // persisted.
                Logger.Error("保存 servers.user.json 失败", ex);
            }
        }

        /// <summary>
        /// Returns the file text verbatim when it has non-blank content; otherwise it returns a
        /// minimal override that names the current key and has an empty Profiles object.
        /// </summary>
        private string LoadUserConfigJson()
        {
            try
            {
                string path = ResolveUserConfigPathForRead();
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    if (!string.IsNullOrWhiteSpace(text))
                        return text;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("读取 servers.user.json 失败: " + ex.Message);
            }

            // EscapeJson handles only backslash and quote, so a key such as a"b is written as a\"b
            // inside the literal.
            return "{\n" +
                   "  \"ActiveProfile\": \"" + EscapeJson(ActiveProfileKey) + "\",\n" +
                   "  \"Profiles\": {}\n" +
                   "}";
        }

        /// <summary>
        /// Parses the user file into dictionaries for in-place edits. A missing file, unreadable
        /// text or non-object content each yield an empty dictionary.
        /// </summary>
        private Dictionary<string, object> LoadUserConfigDict()
        {
            try
            {
                string path = ResolveUserConfigPathForRead();
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    string text = File.ReadAllText(path, Encoding.UTF8);
                    var raw = _json.Deserialize<Dictionary<string, object>>(text);
                    if (raw != null)
                        return raw;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("读取 servers.user.json 失败，将创建新的用户覆盖配置: " + ex.Message);
            }

            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Creates the config directory when needed; IO errors propagate to the caller.
        /// </summary>
        private void SaveUserConfigJson(string json)
        {
            string dir = Path.GetDirectoryName(_userConfigFilePath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(_userConfigFilePath, json, Encoding.UTF8);
            Logger.Info("已保存 servers.user.json: " + _userConfigFilePath);
        }

        /// <summary>
        /// Uses the same source order as LoadOrMigrate, but without the user overlay and without
        /// catching errors from the local file. A defaults file that cannot be parsed therefore
        /// makes the caller fail instead of falling through to the remote copy.
        /// </summary>
        private ServerProfileConfig LoadDefaultConfigForMerge()
        {
            if (File.Exists(_configFilePath))
            {
                string defaultText = File.ReadAllText(_configFilePath, Encoding.UTF8);
                ServerProfileConfig defaultCfg = DeserializeProfileConfig(defaultText);
                if (defaultCfg != null && defaultCfg.Profiles != null && defaultCfg.Profiles.Count > 0)
                    return defaultCfg;
            }

            return LoadRemoteDefaultConfig() ?? MigrateFromAppConfig();
        }

        /// <summary>
        /// Returns null for a blank URL, a download or parse failure, or a config with no profiles,
        /// so callers move on to App.config. Each call downloads again; nothing is cached.
        /// </summary>
        private ServerProfileConfig LoadRemoteDefaultConfig()
        {
            string remoteUrl = GetAppSetting("RemoteServersConfigUrl", RemoteDefaultConfigUrl);
            if (string.IsNullOrWhiteSpace(remoteUrl))
                return null;

            try
            {
                string json = HttpHelper.DownloadString(remoteUrl, 15000);
                ServerProfileConfig cfg = DeserializeProfileConfig(json);
                if (cfg != null && cfg.Profiles != null && cfg.Profiles.Count > 0)
                {
                    Logger.Info("已加载远程服务器默认配置: " + remoteUrl);
                    return cfg;
                }

                Logger.Warn("远程 servers.json 无有效 profile: " + remoteUrl);
            }
            catch (Exception ex)
            {
                Logger.Warn("读取远程 servers.json 失败: " + remoteUrl + ", " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Used where a path is needed even when no file exists; the read path wins when one is
        /// present.
        /// </summary>
        private string ResolveUserConfigPath()
        {
            string readPath = ResolveUserConfigPathForRead();
            return string.IsNullOrEmpty(readPath) ? _userConfigFilePath : readPath;
        }

        /// <summary>
        /// An empty string means neither file exists. The primary name is checked first, so the
        /// legacy file is ignored once servers.user.json has been written.
        /// </summary>
        private string ResolveUserConfigPathForRead()
        {
            if (File.Exists(_userConfigFilePath))
                return _userConfigFilePath;

            if (File.Exists(_legacyUserConfigFilePath))
                return _legacyUserConfigFilePath;

            return string.Empty;
        }

        /// <summary>
        /// Builds the typed config by hand from DeserializeObject output so that key case, numbers
        /// and booleans given as strings, and missing fields are tolerated. Top-level JSON that is
        /// not an object yields null, a missing Profiles object yields a config with no profiles,
        /// and profile entries that are not objects are skipped.
        /// </summary>
        private ServerProfileConfig DeserializeProfileConfig(string json)
        {
            var raw = _json.DeserializeObject(json) as Dictionary<string, object>;
            if (raw == null)
                return null;

            var cfg = new ServerProfileConfig();
            // ActiveProfile becomes an empty string, not null, when it is absent.
            cfg.ActiveProfile = ToStringValue(GetValue(raw, "ActiveProfile"));

            var profilesObj = GetValue(raw, "Profiles") as Dictionary<string, object>;
            if (profilesObj == null)
                return cfg;

            foreach (var kv in profilesObj)
            {
                var profileObj = kv.Value as Dictionary<string, object>;
                if (profileObj == null)
                    continue;

                var profile = ParseProfile(profileObj);
                NormalizeProfile(profile);
                cfg.Profiles[kv.Key] = profile;
            }

            return cfg;
        }

        /// <summary>
        /// Missing string fields become empty strings. AutoUpdate defaults to true and
        /// LocalCacheEnabled to false when absent or unparseable.
        /// </summary>
        private static ServerProfile ParseProfile(Dictionary<string, object> raw)
        {
            var profile = new ServerProfile
            {
                Name = ToStringValue(GetValue(raw, "Name")),
                Description = ToStringValue(GetValue(raw, "Description")),
                AutoUpdate = ToBool(GetValue(raw, "AutoUpdate"), true),
                LocalCacheEnabled = ToBool(GetValue(raw, "LocalCacheEnabled"), false),
                UpdateMode = ToStringValue(GetValue(raw, "UpdateMode")),
                ConfigUrl = ToStringValue(GetValue(raw, "ConfigUrl")),
                LegacyPatchRelativePath = ToStringValue(GetValue(raw, "LegacyPatchRelativePath")),
                GameResourcePrefix = ToStringValue(GetValue(raw, "GameResourcePrefix")),
                GameExecutable = ToStringValue(GetValue(raw, "GameExecutable")),
                WebResourceBase = ToStringValue(GetValue(raw, "WebResourceBase")),
            };

            // Each Fill call leaves its section untouched when the JSON lacks it. When the section
            // is present every field is overwritten, so a missing key inside it becomes an empty
            // string.
            FillMelleVex(profile.MelleVex, GetValue(raw, "MelleVex") as Dictionary<string, object>);
            FillUserInfo(profile.UserInfo, GetValue(raw, "UserInfo") as Dictionary<string, object>);
            FillQqWebLogin(profile.QqWebLogin, GetValue(raw, "QqWebLogin") as Dictionary<string, object>);
            FillClientUpdate(profile.ClientUpdate, GetValue(raw, "ClientUpdate") as Dictionary<string, object>);

            profile.GameServers = ParseServers(GetValue(raw, "GameServers"));
            profile.GameNews = ParseNews(GetValue(raw, "GameNews"));

            return profile;
        }

        private static void FillMelleVex(MelleVexEndpoints target, Dictionary<string, object> raw)
        {
            if (target == null || raw == null) return;

            target.ApiBaseUrl = ToStringValue(GetValue(raw, "ApiBaseUrl"));
            target.AccountApiBaseUrl = ToStringValue(GetValue(raw, "AccountApiBaseUrl"));
        }

        private static void FillUserInfo(UserInfoEndpoints target, Dictionary<string, object> raw)
        {
            if (target == null || raw == null) return;

            target.LastServerUrl = ToStringValue(GetValue(raw, "LastServerUrl"));
            target.UserInfoUrl = ToStringValue(GetValue(raw, "UserInfoUrl"));
            target.QqGameUserInfoUrl = ToStringValue(GetValue(raw, "QqGameUserInfoUrl"));
        }

        private static void FillQqWebLogin(QqWebLoginConfig target, Dictionary<string, object> raw)
        {
            if (target == null || raw == null) return;
            target.Url = ToStringValue(GetValue(raw, "Url"));
        }

        private static void FillClientUpdate(ClientUpdateEndpoints target, Dictionary<string, object> raw)
        {
            if (target == null || raw == null) return;
            target.Url = ToStringValue(GetValue(raw, "Url"));
            target.BackupUrl = ToStringValue(GetValue(raw, "BackupUrl"));
        }

        /// <summary>
        /// Non-object entries are skipped. Id, Status and KfId fall back to 0 when missing or not
        /// whole numbers: a string "7" parses to 7, but 7.5 gives 0.
        /// </summary>
        private static List<ServerInfo> ParseServers(object value)
        {
            var result = new List<ServerInfo>();
            foreach (object item in AsEnumerable(value))
            {
                var entry = item as Dictionary<string, object>;
                if (entry == null) continue;

                var server = new ServerInfo
                {
                    Id = ToInt(GetValue(entry, "Id"), 0),
                    Name = ToStringValue(GetValue(entry, "Name")),
                    Status = ToInt(GetValue(entry, "Status"), 0),
                    IsDefault = ToBool(GetValue(entry, "IsDefault"), false),
                    ResourceUrl = ToStringValue(GetValue(entry, "ResourceUrl")),
                    GameResourceUrl = ToStringValue(GetValue(entry, "GameResourceUrl")),
                    KfId = ToInt(GetValue(entry, "KfId"), 0),
                };

                // Ips is optional; without it, server.Ips keeps whatever a new ServerInfo holds.
                var ips = GetValue(entry, "Ips") as Dictionary<string, object>;
                if (ips != null)
                {
                    server.Ips.Telecom = ToStringValue(GetValue(ips, "Telecom"));
                    server.Ips.Unicom = ToStringValue(GetValue(ips, "Unicom"));
                    server.Ips.Mobile = ToStringValue(GetValue(ips, "Mobile"));
                }

                result.Add(server);
            }

            return result;
        }

        /// <summary>
        /// Follows the same rules as ParseServers; Date stays a string and is not parsed.
        /// </summary>
        private static List<NewsItem> ParseNews(object value)
        {
            var result = new List<NewsItem>();
            foreach (object item in AsEnumerable(value))
            {
                var entry = item as Dictionary<string, object>;
                if (entry == null) continue;

                var news = new NewsItem
                {
                    Id = ToInt(GetValue(entry, "Id"), 0),
                    Type = ToStringValue(GetValue(entry, "Type")),
                    Title = ToStringValue(GetValue(entry, "Title")),
                    Content = ToStringValue(GetValue(entry, "Content")),
                    Url = ToStringValue(GetValue(entry, "Url")),
                    Date = ToStringValue(GetValue(entry, "Date")),
                };

                result.Add(news);
            }

            return result;
        }

        /// <summary>
        /// Escapes backslashes first and quotes second, so the backslashes added before quotes are
        /// not doubled again.
        /// </summary>
        private static string EscapeJson(string value)
        {
            if (value == null)
                return string.Empty;

            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns the existing child object so that edits land in the parent; a missing or
        /// non-object value is replaced by a new empty dictionary.
        /// </summary>
        private static Dictionary<string, object> EnsureChildDictionary(
            Dictionary<string, object> parent,
            string key)
        {
            object existing;
            if (parent.TryGetValue(key, out existing))
            {
                var dict = existing as Dictionary<string, object>;
                if (dict != null)
                    return dict;
            }

            var created = new Dictionary<string, object>();
            parent[key] = created;
            return created;
        }

        /// <summary>
        /// Guarantees non-null sub-sections and lists, so consumers can skip null checks on them.
        /// </summary>
        private static void NormalizeProfile(ServerProfile profile)
        {
            if (profile.MelleVex == null)
                profile.MelleVex = new MelleVexEndpoints();
            if (profile.UserInfo == null)
                profile.UserInfo = new UserInfoEndpoints();
            if (profile.QqWebLogin == null)
                profile.QqWebLogin = new QqWebLoginConfig();
            if (profile.ClientUpdate == null)
                profile.ClientUpdate = new ClientUpdateEndpoints();
            if (profile.GameServers == null)
                profile.GameServers = new List<ServerInfo>();
            if (profile.GameNews == null)
                profile.GameNews = new List<NewsItem>();
        }

        /// <summary>
        /// Deep merge in place. When both sides hold an object under a key, they merge recursively;
        /// anything else, including arrays and nulls, replaces the target value, so an override
        /// GameServers list replaces the whole list. Example: target {"a":{"x":1,"y":2}} with
        /// source {"a":{"y":3},"b":[1]} gives {"a":{"x":1,"y":3},"b":[1]}. Keys match
        /// case-sensitively here, even though GetValue reads them case-insensitively.
        /// </summary>
        private static void MergeDict(Dictionary<string, object> target, Dictionary<string, object> source)
        {
            foreach (var kv in source)
            {
                object existing;
                if (target.TryGetValue(kv.Key, out existing))
                {
                    var existingDict = existing as Dictionary<string, object>;
                    var incomingDict = kv.Value as Dictionary<string, object>;

                    if (existingDict != null && incomingDict != null)
                    {
                        MergeDict(existingDict, incomingDict);
                        continue;
                    }
                }

                target[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Strings are excluded because they are enumerable as characters and would otherwise be
        /// walked as a list. Any other non-enumerable value yields nothing.
        /// </summary>
        private static IEnumerable<object> AsEnumerable(object value)
        {
            if (value == null)
                yield break;

            if (value is string)
                yield break;

            IEnumerable enumerable = value as IEnumerable;
            if (enumerable == null)
                yield break;

            foreach (object item in enumerable)
                yield return item;
        }

        /// <summary>
        /// Tries the exact key first and then a case-insensitive scan, so activeprofile still
        /// matches. When several case variants exist, the exact one wins, otherwise the first
        /// enumerated.
        /// </summary>
        private static object GetValue(Dictionary<string, object> dict, string key)
        {
            if (dict == null || string.IsNullOrEmpty(key))
                return null;

            object value;
            if (dict.TryGetValue(key, out value))
                return value;

            foreach (var kv in dict)
            {
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            }

            return null;
        }

        /// <summary>
        /// Goes through the invariant string form, so both JSON numbers and numeric strings parse.
        /// </summary>
        private static int ToInt(object value, int defaultValue)
        {
            if (value == null)
                return defaultValue;

            int result;
            if (int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out result))
                return result;

            return defaultValue;
        }

        /// <summary>
        /// Accepts 1 or 0 and true or false in any case. A bool value formats as True or False and
        /// so also matches; anything else, such as yes, gives the default.
        /// </summary>
        private static bool ToBool(object value, bool defaultValue)
        {
            if (value == null)
                return defaultValue;

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(text))
                return defaultValue;

            if (string.Equals(text, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(text, "0", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
                return false;

            return defaultValue;
        }

        private static string ToStringValue(object value)
        {
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Blank settings count as missing, and non-blank values are trimmed.
        /// </summary>
        private static string GetAppSetting(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }
    }
}
