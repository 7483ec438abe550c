/*
 * Loads launcher configuration from one URL, parsing the text as a JSON object or, failing that,
 * as a '#Key$Value' line protocol, then fills in empty collections and defaults. For
 * legacy-protocol configs, TryLoadLegacyPatch downloads a second file from the selected server's
 * ResourceUrl and merges its update list, version history, minimum version and process list into
 * the loaded config. VersionHistory is one of the members Load's normalization makes non-null, and
 * the merge writes into it. User settings are a JSON dictionary encrypted into user_settings.bin;
 * the first read migrates a plaintext user_settings.json if found. A cached MelleVex login in
 * those settings is reused only while unexpired and while three stored device fingerprints still
 * match the machine. The game root is resolved from user setting, App.config, remote config or
 * default, in that order, with a sanitized profile-key subdirectory appended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using GameLauncher.Models;
using GameLauncher.Utils;

namespace GameLauncher.Core
{
    public sealed class ConfigManager
    {
        /// <summary>
        /// One serializer serves both settings and config text; both come back as
        /// Dictionary&lt;string, object&gt; trees read through GetValue and the To* converters.
        /// </summary>
        private readonly JavaScriptSerializer _json;
        private readonly string _baseDirectory;
        private readonly string _dataDirectory;
        /// <summary>
        /// Holds the encrypted settings; LoadUserSettings falls back to a plaintext
        /// user_settings.json in the same directory and rewrites it into this file.
        /// </summary>
        private readonly string _settingsFilePath;
        /// <summary>
        /// Only ClearCache uses this path; Load reads configuration from the URL alone.
        /// </summary>
        private readonly string _legacyCacheFilePath;

        public ConfigManager()
        {
            _json = new JavaScriptSerializer();
            _baseDirectory = AppPaths.InstallDirectory;
            _dataDirectory = AppPaths.DataDirectory;
            _settingsFilePath = Path.Combine(_dataDirectory, "user_settings.bin");
            _legacyCacheFilePath = Path.Combine(_dataDirectory, "config_cache.txt");

            // Created at construction so SaveUserSettings and the settings migration can write
            // into the data directory without checking for it first.
            if (!Directory.Exists(_dataDirectory))
            {
                Directory.CreateDirectory(_dataDirectory);
            }
        }

        /// <summary>把一份本地 ServerProfile 包装成 LauncherConfig 返回给上层。</summary>
        public static LauncherConfig BuildFromProfile(ServerProfile profile)
        {
            // The result is marked non-legacy, so TryLoadLegacyPatch returns true for it at once
            // without a download. Both versions are fixed at "0", and NormalizeConfig is not run
            // on it.
            LauncherConfig config = new LauncherConfig
            {
                ConfigSource = "profile",
                IsLegacyConfig = false,
                Version = "0",
                MinVersion = "0"
            };

            // Blank executables and null or empty lists are skipped, so the new config keeps its
            // own value for that member instead of taking the profile's.
            if (!string.IsNullOrWhiteSpace(profile.GameExecutable))
            {
                config.GameExecutable = profile.GameExecutable;
            }

            if (profile.GameServers != null && profile.GameServers.Count > 0)
            {
                config.Servers = profile.GameServers;
            }

            if (profile.GameNews != null && profile.GameNews.Count > 0)
            {
                config.News = profile.GameNews;
            }

            return config;
        }

        /// <summary>
        /// Tries each candidate in order and returns the first one whose content is non-blank and
        /// parses. An exception from one candidate (download or parse) is logged and the loop moves
        /// on. With a null or empty configUrl the list is empty and the method throws
        /// InvalidOperationException, just as when every candidate fails, so callers must handle
        /// that exception.
        /// </summary>
        public LauncherConfig Load(string configUrl)
        {
            Logger.Info("[ConfigMgr.Load] configUrl=" + (configUrl ?? "(null)"));

            // 复刻起始器：只有一个用户配置地址，没有本地 JSON 配置文件、没有旧缓存候选源
            List<string> candidates = new List<string>();
            if (!string.IsNullOrEmpty(configUrl))
            {
                candidates.Add("url:" + configUrl);
            }
            Logger.Info("[ConfigMgr.Load] 候选源数量: " + candidates.Count);

            foreach (string candidate in candidates)
            {
                string sourceType;
                string sourceValue;
                // "url:" plus the address splits at the first colon, so the type is "url" and the
                // value is the whole address, colons in it included.
                SplitCandidate(candidate, out sourceType, out sourceValue);

                try
                {
                    string content = LoadCandidateContent(sourceType, sourceValue);
                    // Blank content is skipped without a log line.
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        continue;
                    }

                    string error;
                    LauncherConfig config = Parse(content, sourceType + ":" + sourceValue, out error);
                    if (config == null)
                    {
                        Logger.Warn("配置解析失败: " + error);
                        continue;
                    }

                    // Runs only after a successful parse, so a returned config always has non-null
                    // Servers, News, UpdateFiles, VersionHistory and DangerousProcesses, plus a
                    // patch path.
                    NormalizeConfig(config);
                    Logger.Info("配置加载成功: " + config.ConfigSource);
                    LogUpdateFiles("主配置", config.UpdateFiles);
                    return config;
                }
                catch (Exception ex)
                {
                    Logger.Warn("加载配置失败(" + candidate + ")", ex);
                }
            }

            throw new InvalidOperationException("未找到可用配置。请确认 ConfigUrl 可访问。");
        }

        /// <summary>
        /// Changes config in place. A non-legacy config succeeds with no download, and patchVersion
        /// stays null. A legacy config needs a selected server: the patch is fetched from its
        /// ResourceUrl joined with the relative path, parsed, and merged. Every failure, thrown
        /// exceptions included, returns false with error set instead of throwing.
        /// </summary>
        public bool TryLoadLegacyPatch(LauncherConfig config, ServerInfo selectedServer, out string error, out string patchVersion)
        {
            error = string.Empty;
            patchVersion = null;

            if (config == null)
            {
                error = "config is null";
                return false;
            }

            if (!config.IsLegacyConfig)
            {
                return true;
            }

            if (selectedServer == null)
            {
                error = "selected server is null";
                return false;
            }

            // Falls back to the same default NormalizeConfig writes, so a config that never went
            // through Load still gets a path.
            string relativePath = string.IsNullOrEmpty(config.LegacyPatchRelativePath)
                ? "hight/global/microwebinfo.txt"
                : config.LegacyPatchRelativePath;

            string patchUrl = PathHelper.CombineUrl(selectedServer.ResourceUrl, relativePath);
            if (string.IsNullOrEmpty(patchUrl))
            {
                error = "无法拼接 legacy patch 地址";
                return false;
            }

            try
            {
                Logger.Info("加载服务器补丁配置: " + patchUrl);
                // The patch goes straight to the legacy parser and is never tried as JSON, unlike
                // the main config in Parse.
                string content = HttpHelper.DownloadString(patchUrl);

                string parseError;
                LauncherConfig patch = TryParseLegacy(content, "legacy-patch:" + patchUrl, out parseError);
                if (patch == null)
                {
                    error = "补丁配置解析失败: " + parseError;
                    return false;
                }

                // The patch version goes back only through the out parameter; config.Version keeps
                // the value from the main config.
                patchVersion = patch.Version;
                if (!string.IsNullOrEmpty(patch.MinVersion))
                {
                    config.MinVersion = patch.MinVersion;
                }

                // Replaced as a whole, not merged: a patch holding servers but no MicroUrl entries
                // still swaps in its own update list, even when that list has no items.
                config.UpdateFiles = patch.UpdateFiles;

                // Merged key by key: patch values overwrite main values for the same md5, and keys
                // found only in the main config remain.
                foreach (KeyValuePair<string, string> pair in patch.VersionHistory)
                {
                    config.VersionHistory[pair.Key] = pair.Value;
                }

                // Replaced only when the patch names at least one process; otherwise the main
                // config's list is kept.
                if (patch.DangerousProcesses.Count > 0)
                {
                    config.DangerousProcesses = patch.DangerousProcesses;
                }

                // Runs after the update list swap, so a blank GameExecutable can be inferred from
                // the patch's files; an executable already set is left alone.
                ApplyLegacyGameExecutableFallback(config);

                LogUpdateFiles("服务器补丁配置", config.UpdateFiles);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("加载服务器补丁配置失败", ex);
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Never throws: a missing file, failed decrypt, bad JSON or any exception gives a default
        /// UserSettings. Keys absent from the file become empty strings, LastServerId 0 and zoom
        /// 100 before clamping.
        /// </summary>
        public UserSettings LoadUserSettings()
        {
            try
            {
                string json = null;

                if (File.Exists(_settingsFilePath))
                {
                    // A missing .bin leaves json null, as does a null result from Decrypt, and
                    // both cases lead into the plaintext migration below.
                    json = DataProtectionHelper.Decrypt(File.ReadAllBytes(_settingsFilePath));
                }

                if (json == null)
                {
                    // 复刻起始器：兼容升级前旧版明文 user_settings.json，读取后迁移为加密 .bin
                    string legacyJson = Path.Combine(_dataDirectory, "user_settings.json");
                    if (File.Exists(legacyJson))
                    {
                        json = File.ReadAllText(legacyJson);
                        if (!string.IsNullOrEmpty(json))
                        {
                            // An empty legacy file writes no .bin, so the next read finds neither
                            // file and returns defaults.
                            File.WriteAllBytes(_settingsFilePath, DataProtectionHelper.Encrypt(json));
                        }
                        // Deleted after reading, even when empty, so each plaintext file is
                        // migrated at most once.
                        File.Delete(legacyJson);
                    }
                }

                if (string.IsNullOrEmpty(json))
                {
                    return new UserSettings();
                }

                // A top-level value that is not an object, such as an array, yields defaults
                // through the null check below.
                Dictionary<string, object> root = _json.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null)
                {
                    return new UserSettings();
                }

                UserSettings settings = new UserSettings();
                settings.LastServerId = ToInt(GetValue(root, "lastServerId"), 0);
                settings.LastLoginTime = ToStringValue(GetValue(root, "lastLoginTime"));
                settings.MelleVexOpenId = ToStringValue(GetValue(root, "melleVexOpenId"));
                settings.MelleVexOpenKey = ToStringValue(GetValue(root, "melleVexOpenKey"));
                settings.MelleVexUserInfoRaw = ToStringValue(GetValue(root, "melleVexUserInfoRaw"));
                settings.MelleVexAuthExpireAtUtc = ToStringValue(GetValue(root, "melleVexAuthExpireAtUtc"));
                settings.MelleVexDeviceId = ToStringValue(GetValue(root, "melleVexDeviceId"));
                settings.MelleVexDeviceIdSource = ToStringValue(GetValue(root, "melleVexDeviceIdSource"));
                settings.MelleVexDiskIdHash = ToStringValue(GetValue(root, "melleVexDiskIdHash"));
                settings.MelleVexMacHash = ToStringValue(GetValue(root, "melleVexMacHash"));
                settings.MelleVexPhone = ToStringValue(GetValue(root, "melleVexPhone"));
                settings.MelleVexSelectedOpenId = ToStringValue(GetValue(root, "melleVexSelectedOpenId"));
                // Rooted paths are re-mapped on every read; relative ones stay relative for
                // GetBaseGameRoot to anchor later.
                settings.GameRoot = NormalizeSavedGameRoot(ToStringValue(GetValue(root, "gameRoot")));
                settings.ActiveProfileKey = ToStringValue(GetValue(root, "activeProfileKey"));
                settings.PreferredLauncherUiMode = LauncherUiModeService.NormalizePreferredMode(
                    ToStringValue(GetValue(root, "preferredLauncherUiMode")));
                // A missing value reads as 100; stored values outside the range clamp, so 20
                // becomes 50.
                settings.WebViewZoomPercent = NormalizeWebViewZoomPercent(
                    ToInt(GetValue(root, "webViewZoomPercent"), 100));
                return settings;
            }
            catch (Exception ex)
            {
                Logger.Warn("读取用户设置失败", ex); // 不打断启动流程
                return new UserSettings();
            }
        }

        /// <summary>
        /// Rewrites the whole file with every key, so fields not set on settings are saved as their
        /// current values. UI mode and zoom are normalized in the file but not on the passed
        /// object. Null settings are ignored, and write or encrypt failures are only logged, so
        /// callers get no failure signal.
        /// </summary>
        public void SaveUserSettings(UserSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            try
            {
                Dictionary<string, object> root = new Dictionary<string, object>();
                root["lastServerId"] = settings.LastServerId;
                root["lastLoginTime"] = settings.LastLoginTime;
                root["melleVexOpenId"] = settings.MelleVexOpenId;
                root["melleVexOpenKey"] = settings.MelleVexOpenKey;
                root["melleVexUserInfoRaw"] = settings.MelleVexUserInfoRaw;
                root["melleVexAuthExpireAtUtc"] = settings.MelleVexAuthExpireAtUtc;
                root["melleVexDeviceId"] = settings.MelleVexDeviceId;
                root["melleVexDeviceIdSource"] = settings.MelleVexDeviceIdSource;
                root["melleVexDiskIdHash"] = settings.MelleVexDiskIdHash;
                root["melleVexMacHash"] = settings.MelleVexMacHash;
                root["melleVexPhone"] = settings.MelleVexPhone;
                root["melleVexSelectedOpenId"] = settings.MelleVexSelectedOpenId;
                root["gameRoot"] = settings.GameRoot;
                root["activeProfileKey"] = settings.ActiveProfileKey;
                root["preferredLauncherUiMode"] = LauncherUiModeService.NormalizePreferredMode(settings.PreferredLauncherUiMode);
                root["webViewZoomPercent"] = NormalizeWebViewZoomPercent(settings.WebViewZoomPercent);

                byte[] encryptedData = DataProtectionHelper.Encrypt(_json.Serialize(root));
                File.WriteAllBytes(_settingsFilePath, encryptedData);
            }
            catch (Exception ex)
            {
                Logger.Warn("保存用户设置失败", ex);
            }
        }

        /// <summary>
        /// Returns true only when all seven required fields are non-blank, the expiry parses and
        /// lies in the future, and the device fingerprints match. An unparsable, expired or
        /// mismatched cache is cleared and saved to disk before returning false; a cache with a
        /// blank required field returns false without being cleared.
        /// </summary>
        public bool TryLoadCachedMelleVexAuth(UserSettings settings, out AuthInfo auth, out DateTime expireAtUtc)
        {
            auth = null;
            expireAtUtc = DateTime.MinValue;

            if (settings == null)
            {
                return false;
            }

            // MelleVexDeviceIdSource, MelleVexPhone and MelleVexSelectedOpenId are not required
            // for a cache hit.
            if (string.IsNullOrWhiteSpace(settings.MelleVexOpenId) ||
                string.IsNullOrWhiteSpace(settings.MelleVexOpenKey) ||
                string.IsNullOrWhiteSpace(settings.MelleVexUserInfoRaw) ||
                string.IsNullOrWhiteSpace(settings.MelleVexAuthExpireAtUtc) ||
                string.IsNullOrWhiteSpace(settings.MelleVexDeviceId) ||
                string.IsNullOrWhiteSpace(settings.MelleVexDiskIdHash) ||
                string.IsNullOrWhiteSpace(settings.MelleVexMacHash))
            {
                return false;
            }

            // RoundtripKind keeps the "Z" or offset written by the "o" format in
            // SaveCachedMelleVexAuth, so the value compares as UTC against UtcNow.
            if (!DateTime.TryParse(
                settings.MelleVexAuthExpireAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out expireAtUtc))
            {
                ClearCachedMelleVexAuth(settings);
                return false;
            }

            // A value equal to the current UTC time already counts as expired.
            if (expireAtUtc <= DateTime.UtcNow)
            {
                ClearCachedMelleVexAuth(settings);
                return false;
            }

            // All three stored fingerprints must equal the current ones. A blank current value
            // counts as a mismatch, so a machine whose snapshot has no disk hash clears the cache
            // here every time.
            MachineSecuritySnapshot currentSecurity = MachineIdentityService.GetSecuritySnapshot();
            if (!MatchesCachedDevice(settings.MelleVexDeviceId, currentSecurity.DeviceId) ||
                !MatchesCachedDevice(settings.MelleVexDiskIdHash, currentSecurity.DiskIdHash) ||
                !MatchesCachedDevice(settings.MelleVexMacHash, currentSecurity.MacHash))
            {
                ClearCachedMelleVexAuth(settings);
                return false;
            }

            auth = new AuthInfo();
            auth.OpenId = settings.MelleVexOpenId;
            auth.OpenKey = settings.MelleVexOpenKey;
            auth.UserInfoRaw = settings.MelleVexUserInfoRaw;
            auth.Platform = AuthPlatform.MelleVexCode;
            // This Extra entry is set in code on each cache hit because no settings key holds it.
            auth.Extra["pid"] = "50";
            return true;
        }

        /// <summary>
        /// Stores the login with the current device fingerprints and saves at once. MelleVexPhone
        /// is left as it was. If the snapshot is null, the fingerprint fields become empty, and
        /// TryLoadCachedMelleVexAuth then rejects that cache at its blank-field check.
        /// </summary>
        public void SaveCachedMelleVexAuth(UserSettings settings, AuthInfo auth, DateTime expireAtUtc)
        {
            if (settings == null || auth == null)
            {
                return;
            }

            settings.MelleVexOpenId = auth.OpenId ?? string.Empty;
            settings.MelleVexOpenKey = auth.OpenKey ?? string.Empty;
            settings.MelleVexUserInfoRaw = auth.UserInfoRaw ?? string.Empty;
            // ToUniversalTime treats a DateTimeKind.Unspecified value as local time. The "o"
            // output ends in "Z", which RoundtripKind parses back as UTC.
            settings.MelleVexAuthExpireAtUtc = expireAtUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            MachineSecuritySnapshot security = MachineIdentityService.GetSecuritySnapshot();
            settings.MelleVexDeviceId = security != null ? security.DeviceId ?? string.Empty : string.Empty;
            settings.MelleVexDeviceIdSource = security != null ? security.DeviceIdSource ?? string.Empty : string.Empty;
            settings.MelleVexDiskIdHash = security != null ? security.DiskIdHash ?? string.Empty : string.Empty;
            settings.MelleVexMacHash = security != null ? security.MacHash ?? string.Empty : string.Empty;
            // The selected id is reset to the login's OpenId on every save.
            settings.MelleVexSelectedOpenId = auth.OpenId ?? string.Empty;
            SaveUserSettings(settings);
        }

        /// <summary>
        /// Blanks all ten MelleVex fields, including Phone and SelectedOpenId, which the cache
        /// check does not need, and writes the file immediately.
        /// </summary>
        public void ClearCachedMelleVexAuth(UserSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            settings.MelleVexOpenId = string.Empty;
            settings.MelleVexOpenKey = string.Empty;
            settings.MelleVexUserInfoRaw = string.Empty;
            settings.MelleVexAuthExpireAtUtc = string.Empty;
            settings.MelleVexDeviceId = string.Empty;
            settings.MelleVexDeviceIdSource = string.Empty;
            settings.MelleVexDiskIdHash = string.Empty;
            settings.MelleVexMacHash = string.Empty;
            settings.MelleVexPhone = string.Empty;
            settings.MelleVexSelectedOpenId = string.Empty;
            SaveUserSettings(settings);
        }

        /// <summary>
        /// Trimmed and case-insensitive: " AbC" matches "abc". Two blank values never match, so an
        /// empty fingerprint can never validate a cache.
        /// </summary>
        private static bool MatchesCachedDevice(string cached, string current)
        {
            if (string.IsNullOrWhiteSpace(cached) || string.IsNullOrWhiteSpace(current))
            {
                return false;
            }

            return string.Equals(cached.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public void ClearCache()
        {
            if (File.Exists(_legacyCacheFilePath))
            {
                File.Delete(_legacyCacheFilePath);
            }
        }

        /// <summary>
        /// Appends the active profile key from settings as a subdirectory and creates it. Example:
        /// base "D:\Games" and key " main " become "D:\Games\main". This key comes from settings,
        /// while ResolveBaseGameRootForSave reads ServerProfileManager.Instance.
        /// </summary>
        public string GetGameRoot(LauncherConfig config, UserSettings settings)
        {
            string baseRoot = GetBaseGameRoot(config, settings);

            string profileKey = settings == null ? string.Empty : settings.ActiveProfileKey ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(profileKey))
            {
                // Characters invalid in file names become '_', so on Windows a key "a:b" becomes
                // the folder "a_b".
                string safeKey = MakeSafeDirectoryName(profileKey.Trim());
                if (!string.IsNullOrWhiteSpace(safeKey))
                {
                    baseRoot = Path.Combine(baseRoot, safeKey);
                }
            }

            baseRoot = Path.GetFullPath(baseRoot);
            if (!Directory.Exists(baseRoot))
            {
                Directory.CreateDirectory(baseRoot);
            }

            return baseRoot;
        }

        public string GetBaseGameRoot(LauncherConfig config)
        {
            return GetBaseGameRoot(config, null);
        }

        /// <summary>
        /// Creates the resolved directory as a side effect, even when called only to read the path.
        /// Whitespace-only values at each level fall through to the next source.
        /// </summary>
        public string GetBaseGameRoot(LauncherConfig config, UserSettings settings)
        {
            // 优先级：加载器设置框 > App.config > ConfigUrl 配置 > 默认目录。
            string configuredRoot = settings != null ? settings.GameRoot : null;
            if (string.IsNullOrWhiteSpace(configuredRoot))
            {
                configuredRoot = GetAppSetting("GameRoot");
            }

            if (string.IsNullOrWhiteSpace(configuredRoot))
            {
                configuredRoot = config != null ? config.GameRoot : null;
            }

            if (string.IsNullOrWhiteSpace(configuredRoot))
            {
                configuredRoot = GetDefaultGameRoot();
            }

            // Rooted paths pass through MapRedirectedLocalAppDataPath. Relative ones are anchored
            // to LocalAppDataRoot, not the working directory, so "Games" resolves to
            // LocalAppDataRoot\Games.
            string fullRoot = Path.IsPathRooted(configuredRoot)
                ? AppPaths.MapRedirectedLocalAppDataPath(configuredRoot)
                : Path.Combine(AppPaths.LocalAppDataRoot, configuredRoot);
            fullRoot = Path.GetFullPath(fullRoot);

            if (!Directory.Exists(fullRoot))
            {
                Directory.CreateDirectory(fullRoot);
            }

            return fullRoot;
        }

        /// <summary>
        /// Returns the raw App.config value or the default, without mapping, making it a full path
        /// or creating the directory, unlike GetBaseGameRoot.
        /// </summary>
        public string GetGameRootFromAppConfig()
        {
            string configuredRoot = GetAppSetting("GameRoot");
            if (!string.IsNullOrWhiteSpace(configuredRoot))
            {
                return configuredRoot;
            }

            return GetDefaultGameRoot();
        }

        public bool TrySaveGameRootSetting(string gameRoot, out string error)
        {
            return TrySaveGameRootSetting(null, gameRoot, out error);
        }

        /// <summary>
        /// SaveUserSettings catches and logs its own exceptions, so this catch only sees failures
        /// from resolving the path or loading settings; true means GameRoot was assigned and a save
        /// was attempted.
        /// </summary>
        public bool TrySaveGameRootSetting(UserSettings settings, string gameRoot, out string error)
        {
            error = string.Empty;

            try
            {
                // Stores the base root with any trailing active-profile folder removed, so
                // GetGameRoot does not append the profile key twice.
                string trimmed = ResolveBaseGameRootForSave(gameRoot);
                // With no settings passed, the file is re-read and written back with only GameRoot
                // changed.
                UserSettings userSettings = settings ?? LoadUserSettings();
                userSettings.GameRoot = trimmed;
                SaveUserSettings(userSettings);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public string GetDefaultGameRoot()
        {
            return AppPaths.DefaultGameRoot;
        }

        /// <summary>
        /// Fills every null collection and the patch path default, so callers and
        /// TryLoadLegacyPatch can use them without null checks. The executable fallback only acts
        /// for legacy configs.
        /// </summary>
        private void NormalizeConfig(LauncherConfig config)
        {
            if (config.Servers == null)
            {
                config.Servers = new List<ServerInfo>();
            }

            if (config.News == null)
            {
                config.News = new List<NewsItem>();
            }

            if (config.UpdateFiles == null)
            {
                config.UpdateFiles = new List<UpdateFileItem>();
            }

            if (config.VersionHistory == null)
            {
                config.VersionHistory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            if (config.DangerousProcesses == null)
            {
                config.DangerousProcesses = new List<string>();
            }

            if (string.IsNullOrEmpty(config.LegacyPatchRelativePath))
            {
                config.LegacyPatchRelativePath = "hight/global/microwebinfo.txt";
            }

            if (string.IsNullOrEmpty(config.GameExecutable))
            {
                ApplyLegacyGameExecutableFallback(config);
            }
        }

        /// <summary>
        /// Text starting with '{' is tried as JSON first and falls through to the legacy parser if
        /// that fails. The JSON error is then overwritten by the legacy parser's error, so Load's
        /// warning reports the legacy reason.
        /// </summary>
        private LauncherConfig Parse(string text, string source, out string error)
        {
            LauncherConfig config = null;
            if (LooksLikeJsonObject(text))
            {
                config = TryParseJson(text, source, out error);
                if (config != null)
                {
                    return config;
                }
            }
            else
            {
                error = "配置内容不是 JSON 对象，跳过 JSON 解析并尝试 legacy 协议";
            }

            // HTTP 配置可能是 JSON，也可能是 legacy '#...$' 协议。
            return TryParseLegacy(text, source, out error);
        }

        private static bool LooksLikeJsonObject(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (char.IsWhiteSpace(ch) || ch == '\uFEFF')
                {
                    continue;
                }

                return ch == '{';
            }

            return false;
        }

        /// <summary>
        /// Builds a config from known keys and ignores unknown ones. Missing values become empty
        /// strings, 0 or false. Array elements that are not objects are skipped, and a config with
        /// no servers is rejected so Parse tries the legacy format. Any exception becomes a null
        /// result with error set.
        /// </summary>
        private LauncherConfig TryParseJson(string text, string source, out string error)
        {
            error = string.Empty;

            try
            {
                Dictionary<string, object> root = _json.DeserializeObject(text) as Dictionary<string, object>;
                if (root == null)
                {
                    error = "JSON 顶层不是对象";
                    return null;
                }

                LauncherConfig config = new LauncherConfig();
                config.ConfigSource = source;
                config.IsLegacyConfig = false;
                config.Version = ToStringValue(GetValue(root, "version"));
                config.MinVersion = ToStringValue(GetValue(root, "minVersion"));
                config.GameRoot = ToStringValue(GetValue(root, "gameRoot"));
                config.GameExecutable = ToStringValue(GetValue(root, "gameExecutable"));
                config.LegacyPatchRelativePath = ToStringValue(GetValue(root, "legacyPatchRelativePath"));

                // A missing or non-array "servers" value makes AsEnumerable yield nothing, so this
                // loop simply does not run.
                foreach (object serverObj in AsEnumerable(GetValue(root, "servers")))
                {
                    Dictionary<string, object> serverMap = serverObj as Dictionary<string, object>;
                    if (serverMap == null)
                    {
                        continue;
                    }

                    ServerInfo server = new ServerInfo();
                    server.Id = ToInt(GetValue(serverMap, "id"), 0);
                    server.Name = ToStringValue(GetValue(serverMap, "name"));
                    server.Status = ToInt(GetValue(serverMap, "status"), 0);
                    server.IsDefault = ToBool(GetValue(serverMap, "isDefault"), false);
                    server.ResourceUrl = ToStringValue(GetValue(serverMap, "resourceUrl"));
                    server.GameResourceUrl = ToStringValue(GetValue(serverMap, "gameResourceUrl"));
                    server.KfId = ToInt(GetValue(serverMap, "kfId"), 0);

                    Dictionary<string, object> ipsMap = GetValue(serverMap, "ips") as Dictionary<string, object>;
                    if (ipsMap != null)
                    {
                        server.Ips.Telecom = ToStringValue(GetValue(ipsMap, "telecom"));
                        server.Ips.Unicom = ToStringValue(GetValue(ipsMap, "unicom"));
                        server.Ips.Mobile = ToStringValue(GetValue(ipsMap, "mobile"));
                    }

                    config.Servers.Add(server);
                }

                foreach (object newsObj in AsEnumerable(GetValue(root, "news")))
                {
                    Dictionary<string, object> newsMap = newsObj as Dictionary<string, object>;
                    if (newsMap == null)
                    {
                        continue;
                    }

                    NewsItem news = new NewsItem();
                    news.Id = ToInt(GetValue(newsMap, "id"), 0);
                    news.Type = ToStringValue(GetValue(newsMap, "type"));
                    news.Title = ToStringValue(GetValue(newsMap, "title"));
                    news.Content = ToStringValue(GetValue(newsMap, "content"));
                    news.Url = ToStringValue(GetValue(newsMap, "url"));
                    news.Date = ToStringValue(GetValue(newsMap, "date"));

                    // News without a title shows its content as the title.
                    if (string.IsNullOrEmpty(news.Title))
                    {
                        news.Title = news.Content;
                    }

                    config.News.Add(news);
                }

                foreach (object updateObj in AsEnumerable(GetValue(root, "updateFiles")))
                {
                    Dictionary<string, object> fileMap = updateObj as Dictionary<string, object>;
                    if (fileMap == null)
                    {
                        continue;
                    }

                    UpdateFileItem item = new UpdateFileItem();
                    item.Path = ToStringValue(GetValue(fileMap, "path"));
                    item.Url = ToStringValue(GetValue(fileMap, "url"));
                    item.DirectUrl = ToStringValue(GetValue(fileMap, "directUrl"));
                    item.Md5 = ToStringValue(GetValue(fileMap, "md5"));
                    item.Size = ToLong(GetValue(fileMap, "size"), 0);
                    item.Type = ToStringValue(GetValue(fileMap, "type"));
                    item.IsVersion = ToBool(GetValue(fileMap, "isVersion"), false);
                    item.IsCompressedPackage = ToBool(GetValue(fileMap, "isCompressedPackage"), false);

                    // A URL ending in ".qlz" with no directUrl gets one made by dropping the
                    // suffix: "a.dat.qlz" gives "a.dat", and the item is marked compressed. Url is
                    // never null here because ToStringValue returns empty strings.
                    if (string.IsNullOrEmpty(item.DirectUrl) && item.Url.EndsWith(".qlz", StringComparison.OrdinalIgnoreCase))
                    {
                        item.DirectUrl = item.Url.Substring(0, item.Url.Length - ".qlz".Length);
                        item.IsCompressedPackage = true;
                    }

                    config.UpdateFiles.Add(item);
                }

                // Two shapes are accepted: an object mapping md5 to version, or an array of {md5,
                // version} objects where entries missing either field are skipped.
                object historyObj = GetValue(root, "versionHistory");
                Dictionary<string, object> historyDict = historyObj as Dictionary<string, object>;
                if (historyDict != null)
                {
                    foreach (KeyValuePair<string, object> pair in historyDict)
                    {
                        config.VersionHistory[pair.Key] = ToStringValue(pair.Value);
                    }
                }
                else
                {
                    foreach (object historyItem in AsEnumerable(historyObj))
                    {
                        Dictionary<string, object> historyMap = historyItem as Dictionary<string, object>;
                        if (historyMap == null)
                        {
                            continue;
                        }

                        string md5 = ToStringValue(GetValue(historyMap, "md5"));
                        string version = ToStringValue(GetValue(historyMap, "version"));
                        if (!string.IsNullOrEmpty(md5) && !string.IsNullOrEmpty(version))
                        {
                            config.VersionHistory[md5] = version;
                        }
                    }
                }

                foreach (object processItem in AsEnumerable(GetValue(root, "dangerousProcesses")))
                {
                    string processName = ToStringValue(processItem);
                    if (!string.IsNullOrEmpty(processName))
                    {
                        config.DangerousProcesses.Add(processName);
                    }
                }

                // Zero servers makes the JSON attempt fail, which sends the text on to the legacy
                // parser.
                if (config.Servers.Count == 0)
                {
                    error = "JSON 中没有 servers";
                    return null;
                }

                return config;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Reads '#'-separated entries of the form Key$Value, with keys matched case-insensitively
        /// and unknown keys ignored. Repeated scalar keys keep the last value; list keys add one
        /// item per entry. Any exception becomes a null result with error set.
        /// </summary>
        private LauncherConfig TryParseLegacy(string text, string source, out string error)
        {
            error = string.Empty;

            try
            {
                // Text lacking either '#' or '$' is rejected before any splitting.
                if (string.IsNullOrWhiteSpace(text) || text.IndexOf('$') < 0 || text.IndexOf('#') < 0)
                {
                    error = "legacy 协议特征不足";
                    return null;
                }

                LauncherConfig config = new LauncherConfig();
                config.ConfigSource = source;
                config.IsLegacyConfig = true;

                string[] entries = text.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string rawEntry in entries)
                {
                    string entry = rawEntry.Trim();
                    if (entry.Length == 0)
                    {
                        continue;
                    }

                    // Splits at the first '$', so the value may itself contain '$'. An entry with
                    // an empty key ("$x") or an empty value ("k$") is skipped.
                    int split = entry.IndexOf('$');
                    if (split <= 0 || split >= entry.Length - 1)
                    {
                        continue;
                    }

                    string key = entry.Substring(0, split).Trim();
                    string value = entry.Substring(split + 1).Trim();

                    if (string.Equals(key, "SmallArea", StringComparison.OrdinalIgnoreCase))
                    {
                        ServerInfo server = ParseLegacyServer(value);
                        if (server != null)
                        {
                            config.Servers.Add(server);
                        }
                        continue;
                    }

                    if (string.Equals(key, "NewInfo", StringComparison.OrdinalIgnoreCase))
                    {
                        NewsItem news = ParseLegacyNews(value);
                        if (news != null)
                        {
                            config.News.Add(news);
                        }
                        continue;
                    }

                    if (string.Equals(key, "MicroUrl", StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateFileItem item = ParseLegacyUpdateFile(value);
                        if (item != null)
                        {
                            config.UpdateFiles.Add(item);
                        }
                        continue;
                    }

                    if (string.Equals(key, "DProcess", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            config.DangerousProcesses.Add(value);
                        }
                        continue;
                    }

                    if (string.Equals(key, "VersionHistory", StringComparison.OrdinalIgnoreCase))
                    {
                        // Uses only the first two '|' fields, so "md5|ver|extra" stores md5 mapped
                        // to ver; fewer than two fields adds nothing.
                        string[] items = value.Split(new char[] { '|' });
                        if (items.Length >= 2)
                        {
                            config.VersionHistory[items[0]] = items[1];
                        }
                        continue;
                    }

                    if (string.Equals(key, "VersionNow", StringComparison.OrdinalIgnoreCase))
                    {
                        config.Version = value;
                        continue;
                    }

                    if (string.Equals(key, "VersionMin", StringComparison.OrdinalIgnoreCase))
                    {
                        config.MinVersion = value;
                    }
                }

                // At least one server or update file is required; a file with only versions, news
                // or processes is rejected.
                if (config.Servers.Count == 0 && config.UpdateFiles.Count == 0)
                {
                    error = "legacy 配置中未找到有效数据";
                    return null;
                }

                return config;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Needs at least nine '|' fields. Indexes 5 and 6 are not read, and Status keeps its
        /// default because the format provides no value for it.
        /// </summary>
        private ServerInfo ParseLegacyServer(string value)
        {
            string[] items = value.Split(new char[] { '|' });
            if (items.Length < 9)
            {
                return null;
            }

            ServerInfo info = new ServerInfo();
            info.Id = ToInt(items[0], 0);
            info.Name = items[1];
            info.ResourceUrl = items[3];
            info.IsDefault = ToBool(items[4], false);
            info.GameResourceUrl = items[7];
            info.KfId = ToInt(items[8], 0);

            string[] ips = items[2].Split(new char[] { ',' });
            if (ips.Length > 0)
            {
                info.Ips.Telecom = ips[0];
            }
            if (ips.Length > 1)
            {
                info.Ips.Unicom = ips[1];
            }
            if (ips.Length > 2)
            {
                info.Ips.Mobile = ips[2];
            }

            return info;
        }

        /// <summary>
        /// Needs at least three '|' fields: id, type and content, with content doubling as title. A
        /// fourth field gives the URL, and Date is never set.
        /// </summary>
        private NewsItem ParseLegacyNews(string value)
        {
            string[] items = value.Split(new char[] { '|' });
            if (items.Length < 3)
            {
                return null;
            }

            NewsItem news = new NewsItem();
            news.Id = ToInt(items[0], 0);
            news.Type = items.Length > 1 ? items[1] : string.Empty;
            news.Content = items.Length > 2 ? items[2] : string.Empty;
            news.Title = news.Content;
            news.Url = items.Length > 3 ? items[3] : string.Empty;
            return news;
        }

        /// <summary>
        /// Needs at least seven '|' fields. Indexes 0 and 1 are ignored, md5 is index 2, path 3,
        /// URL 4 and type 5. Size is not set, so it keeps its default.
        /// </summary>
        private UpdateFileItem ParseLegacyUpdateFile(string value)
        {
            string[] items = value.Split(new char[] { '|' });
            if (items.Length < 7)
            {
                return null;
            }

            UpdateFileItem file = new UpdateFileItem();
            file.Path = items[3];
            file.Url = items[4];
            file.Md5 = items[2];
            file.Type = items[5];
            // Any version field other than exactly "0" counts as true, so "", "00" and "false" all
            // mark the file as a version file.
            file.IsVersion = !string.Equals(items[6], "0", StringComparison.Ordinal);
            file.IsCompressedPackage = file.Url.EndsWith(".qlz", StringComparison.OrdinalIgnoreCase);
            if (file.IsCompressedPackage)
            {
                file.DirectUrl = file.Url.Substring(0, file.Url.Length - ".qlz".Length);
            }

            return file;
        }

        /// <summary>
        /// Only the "url" type is downloaded. Any other type returns an empty string, which Load
        /// skips as blank content.
        /// </summary>
        private string LoadCandidateContent(string sourceType, string sourceValue)
        {
            // 复刻起始器：配置只从 HTTP(S) 地址取，没有本地 JSON 配置文件 / 旧缓存
            if (string.Equals(sourceType, "url", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("[ConfigMgr] 开始 HTTP 下载配置: " + sourceValue);
                string downloaded = HttpHelper.DownloadString(sourceValue);
                Logger.Info("[ConfigMgr] HTTP 下载完成, 长度=" + (downloaded != null ? downloaded.Length : 0));
                return downloaded;
            }

            return string.Empty;
        }

        /// <summary>
        /// Yields nothing for null, strings and non-enumerable values, so callers can loop over any
        /// JSON value without type checks. Iteration is deferred until enumerated.
        /// </summary>
        private static IEnumerable<object> AsEnumerable(object value)
        {
            if (value == null)
            {
                yield break;
            }

            // A string is IEnumerable of its characters, so without this check a scalar would be
            // walked one char at a time.
            if (value is string)
            {
                yield break;
            }

            IEnumerable enumerable = value as IEnumerable;
            if (enumerable == null)
            {
                yield break;
            }

            foreach (var item in enumerable)
            {
                yield return item;
            }
        }

        /// <summary>
        /// A missing key, null dictionary or empty key all give null, which the converters turn
        /// into their defaults.
        /// </summary>
        private static object GetValue(Dictionary<string, object> dict, string key)
        {
            if (dict == null || string.IsNullOrEmpty(key))
            {
                return null;
            }

            object value;
            if (dict.TryGetValue(key, out value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Goes through the invariant string form, so 42 and "42" both give 42, while a decimal 4.5
        /// turns into "4.5", fails to parse and returns the default.
        /// </summary>
        private static int ToInt(object value, int defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }

            int parsed;
            if (int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        /// <summary>
        /// Same as ToInt but for 64-bit values such as file sizes above int range.
        /// </summary>
        private static long ToLong(object value, long defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }

            long parsed;
            if (long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        /// <summary>
        /// Checks "1" and "0" first and then bool.TryParse, which ignores case, so a JSON true
        /// (string form "True"), "1" and "true" all give true; "yes" gives the default.
        /// </summary>
        private static bool ToBool(object value, bool defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }

            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(text))
            {
                return defaultValue;
            }

            if (string.Equals(text, "1", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(text, "0", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bool parsed;
            if (bool.TryParse(text, out parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        /// <summary>
        /// Null becomes an empty string, so parsed string fields are never null.
        /// </summary>
        private static string ToStringValue(object value)
        {
            return value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars lists with '_' and then trims;
        /// blank input gives an empty string.
        /// </summary>
        private static string MakeSafeDirectoryName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                for (int j = 0; j < invalid.Length; j++)
                {
                    if (chars[i] == invalid[j])
                    {
                        chars[i] = '_';
                        break;
                    }
                }
            }

            return new string(chars).Trim();
        }

        /// <summary>
        /// Turns the chosen folder into a full mapped path and drops a trailing folder named after
        /// the active profile key. Example: "D:\Games\main\" with key "main" gives "D:\Games".
        /// Blank input is returned as given, so saving a blank value clears the setting and
        /// GetBaseGameRoot falls back to its other sources.
        /// </summary>
        private static string ResolveBaseGameRootForSave(string gameRoot)
        {
            if (string.IsNullOrWhiteSpace(gameRoot))
            {
                return gameRoot;
            }

            try
            {
                string fullRoot = Path.GetFullPath(AppPaths.MapRedirectedLocalAppDataPath(gameRoot));
                string profileKey = MakeSafeDirectoryName(ServerProfileManager.Instance.ActiveProfileKey);
                if (string.IsNullOrWhiteSpace(profileKey))
                {
                    return fullRoot;
                }

                if (string.Equals(Path.GetFileName(fullRoot.TrimEnd('\\', '/')), profileKey, StringComparison.OrdinalIgnoreCase))
                {
                    string parent = Path.GetDirectoryName(fullRoot.TrimEnd('\\', '/'));
                    if (!string.IsNullOrWhiteSpace(parent))
                    {
                        return parent;
                    }
                }

                return fullRoot;
            }
            catch
            {
                // Any failure in mapping or in getting the full path keeps the caller's text
                // unchanged.
                return gameRoot;
            }
        }

        /// <summary>
        /// Only rooted paths are mapped; blank and relative values pass through as stored.
        /// </summary>
        private static string NormalizeSavedGameRoot(string gameRoot)
        {
            if (string.IsNullOrWhiteSpace(gameRoot))
            {
                return gameRoot;
            }

            if (!Path.IsPathRooted(gameRoot))
            {
                return gameRoot;
            }

            return AppPaths.MapRedirectedLocalAppDataPath(gameRoot);
        }

        /// <summary>
        /// Clamps to 50–200 percent: 30 gives 50, 250 gives 200, and 120 stays 120.
        /// </summary>
        public static int NormalizeWebViewZoomPercent(int value)
        {
            if (value < 50)
            {
                return 50;
            }

            if (value > 200)
            {
                return 200;
            }

            return value;
        }

        /// <summary>
        /// Only legacy configs with update files and a blank GameExecutable are changed. The first
        /// item with Type "1" whose path ends in ".exe" becomes the executable; if none qualifies,
        /// the field stays blank.
        /// </summary>
        private void ApplyLegacyGameExecutableFallback(LauncherConfig config)
        {
            if (config == null || !config.IsLegacyConfig || config.UpdateFiles == null || config.UpdateFiles.Count == 0)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(config.GameExecutable))
            {
                return;
            }

            // legacy 配置中没有独立的 gameExecutable 字段，改为从补丁链首个可执行文件项推断启动目标。
            UpdateFileItem executableItem = config.UpdateFiles.FirstOrDefault(
                item => item != null &&
                        string.Equals(item.Type, "1", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(item.Path) &&
                        item.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));

            if (executableItem != null)
            {
                config.GameExecutable = executableItem.Path;
            }
        }

        /// <summary>
        /// Splits at the first colon only when it is not the first character; a candidate with no
        /// colon, or one starting with a colon, gets type "file" and the whole text as its value.
        /// </summary>
        private static void SplitCandidate(string candidate, out string sourceType, out string sourceValue)
        {
            int index = candidate.IndexOf(':');
            if (index > 0)
            {
                sourceType = candidate.Substring(0, index);
                sourceValue = candidate.Substring(index + 1);
                return;
            }

            sourceType = "file";
            sourceValue = candidate;
        }

        /// <summary>
        /// Reads appSettings and trims the result; a missing or empty entry gives defaultValue,
        /// which is "" unless the caller passes another.
        /// </summary>
        private static string GetAppSetting(string key, string defaultValue = "")
        {
            string value = System.Configuration.ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(value))
            {
                return value.Trim();
            }

            return defaultValue;
        }

        /// <summary>
        /// Logs the count and then one line per item with a 1-based position, so item three of five
        /// shows as [3/5]. Null entries get a warning, and an empty Md5 is shown as a placeholder.
        /// </summary>
        private static void LogUpdateFiles(string sourceName, List<UpdateFileItem> files)
        {
            if (files == null)
            {
                Logger.Warn(sourceName + " 更新列表为空");
                return;
            }

            Logger.Info(sourceName + " 更新列表数量: " + files.Count);
            for (int i = 0; i < files.Count; i++)
            {
                UpdateFileItem item = files[i];
                if (item == null)
                {
                    Logger.Warn(sourceName + " 更新项[" + i + "] 为空");
                    continue;
                }

                Logger.Info(string.Format(
                    "{0} 更新项[{1}/{2}]: Path={3}, Md5={4}, Type={5}, Url={6}, DirectUrl={7}",
                    sourceName,
                    (i + 1).ToString(),
                    files.Count.ToString(),
                    item.Path ?? string.Empty,
                    string.IsNullOrEmpty(item.Md5) ? "(空)" : item.Md5,
                    item.Type ?? string.Empty,
                    item.Url ?? string.Empty,
                    item.DirectUrl ?? string.Empty));
            }
        }
    }
}
