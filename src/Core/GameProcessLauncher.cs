/*
 * Finds the game executable under the game root, builds the command line the game expects from
 * server, login and launcher data, and starts the game process with an extra Mono encoding
 * variable. LaunchGame drives everything: it resolves the executable from configuration, a pair of
 * default names or the update list. It then calls BuildLaunchArguments, which asks
 * ResolveLaunchUserInfo for a user-info string taken from login data, an HTTP request or a local
 * fallback. Path lookups try several relative-path variants to tolerate a leading folder name that
 * repeats the root. The class holds no mutable state; everything is recomputed per launch.
 */
namespace GameLauncher.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using GameLauncher.Models;
    using GameLauncher.Utils;

    /// <summary>
    /// 负责定位游戏可执行文件、构建启动参数并启动游戏进程。
    /// </summary>
    public sealed class GameProcessLauncher
    {
        /// <summary>
        /// Passed as MONO_EXTERNAL_ENCODINGS, the colon-separated list of encodings Mono tries when
        /// turning external bytes, such as command-line arguments, into strings.
        /// </summary>
        private const string MonoExternalEncodings = "utf8:gb18030:gbk:gb2312";
        /// <summary>
        /// A leading path segment equal to this name is dropped to form the third path candidate in
        /// EnumerateRelativePathCandidates.
        /// </summary>
        private const string LogicalGameFolderName = "firerush";

        /// <summary>
        /// 处理LaunchGame相关逻辑。
        /// </summary>
        public Process LaunchGame(LauncherConfig config, ServerInfo server, AuthInfo auth, string gameRoot, string rawCommandLine, out string error)
        {
            // Returns the started Process, or null with error set. Exceptions from Process.Start
            // are not caught here and reach the caller. auth and gameRoot may be null.
            error = string.Empty;

            if (config == null)
            {
                error = "配置为空";
                return null;
            }

            if (server == null)
            {
                error = "未选择服务器";
                return null;
            }

            string gameExe = null;
            // Collects every path tried, without case-insensitive duplicates, only to build the
            // not-found message below.
            List<string> checkedPaths = new List<string>();
            if (!string.IsNullOrEmpty(config.GameExecutable))
            {
                gameExe = ResolveExecutablePath(config.GameExecutable, gameRoot, checkedPaths);
            }
            else
            {
                // Without a configured name, firerush.exe is tried before game.exe.
                // ResolveExecutablePath may return a path that does not exist, hence the
                // File.Exists check and the reset to null.
                string[] candidates = new string[] { "firerush.exe", "game.exe" };
                foreach (string candidate in candidates)
                {
                    gameExe = ResolveExecutablePath(candidate, gameRoot, checkedPaths);
                    if (File.Exists(gameExe))
                    {
                        break;
                    }

                    gameExe = null;
                }
            }

            // The update list is used only when the configured or default names produced no
            // existing file.
            if (string.IsNullOrEmpty(gameExe) || !File.Exists(gameExe))
            {
                string fallbackRunFile = TryResolveRunFileFromUpdateList(config, gameRoot);
                if (!string.IsNullOrEmpty(fallbackRunFile))
                {
                    gameExe = fallbackRunFile;
                    Logger.Warn("配置中的游戏可执行文件不存在，自动切换为更新清单中的文件: " + gameExe);
                }
            }

            if (string.IsNullOrEmpty(gameExe) || !File.Exists(gameExe))
            {
                // If no candidate was recorded, the message shows the path that would have been
                // used under the root.
                string checkedPathText = checkedPaths.Count > 0
                    ? string.Join("; ", checkedPaths.ToArray())
                    : Path.Combine(gameRoot ?? string.Empty, string.IsNullOrWhiteSpace(config.GameExecutable) ? "firerush.exe" : config.GameExecutable);

                error = "找不到启动文件。配置 GameExecutable="
                    + (string.IsNullOrWhiteSpace(config.GameExecutable) ? "(未配置，已尝试 firerush.exe/game.exe)" : config.GameExecutable)
                    + "；游戏目录=" + (gameRoot ?? string.Empty)
                    + "；已检查路径=" + checkedPathText;
                Logger.Error(error);
                return null;
            }

            string arguments = BuildLaunchArguments(server, auth, rawCommandLine);

            // UseShellExecute must be false for the EnvironmentVariables set in
            // ApplyMonoEnvironment to take effect. The working directory is the executable's own
            // folder, so relative paths the game opens resolve there.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = gameExe,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(gameExe),
                UseShellExecute = false
            };
            ApplyMonoEnvironment(startInfo);

            Logger.Info("启动游戏: " + gameExe);
            // The arguments include openid and openkey; only their length goes to the log.
            Logger.Info("启动参数已生成, 长度=" + arguments.Length);

            Process process = Process.Start(startInfo);
            if (process == null)
            {
                error = "Process.Start 返回空";
                return null;
            }

            Logger.Info("游戏进程启动成功, PID=" + process.Id);
            return process;
        }

        private static void ApplyMonoEnvironment(ProcessStartInfo startInfo)
        {
            if (startInfo == null)
            {
                return;
            }

            // Reading EnvironmentVariables starts from a copy of the launcher's environment. The
            // game inherits that environment plus this variable, which replaces any existing value
            // of the same name.
            startInfo.EnvironmentVariables["MONO_EXTERNAL_ENCODINGS"] = MonoExternalEncodings;

            Logger.Info("已注入 Unity/Mono 参数编码兼容变量: MONO_EXTERNAL_ENCODINGS="
                + MonoExternalEncodings);
        }

        private string BuildLaunchArguments(ServerInfo server, AuthInfo auth, string rawCommandLine)
        {
            // GameResourceUrl is used instead of ResourceUrl whenever it is not empty.
            string resourceUrl = !string.IsNullOrEmpty(server.GameResourceUrl)
                ? server.GameResourceUrl
                : server.ResourceUrl;

            string telecom = server.Ips != null ? (server.Ips.Telecom ?? string.Empty) : string.Empty;
            string unicom = server.Ips != null ? (server.Ips.Unicom ?? string.Empty) : string.Empty;
            string mobile = server.Ips != null ? (server.Ips.Mobile ?? string.Empty) : string.Empty;
            // Each carrier's address is written twice around '!', and the three pairs are joined
            // by '$'. Telecom T, unicom U and mobile M give T!T$U!U$M!M; missing Ips leaves empty
            // slots, giving !$!$!.
            string ip = String.Format("{0}!{0}${1}!{1}${2}!{2}", telecom, unicom, mobile);

            string userInfo = ResolveLaunchUserInfo(server, auth);
            string openId = auth == null ? string.Empty : (auth.OpenId ?? string.Empty);
            string openKey = auth == null ? string.Empty : (auth.OpenKey ?? string.Empty);
            string launchPlatform = ResolveLaunchPlatform(auth);
            // pfKey can be read out of userInfo, so the user info must be resolved first.
            string pfKey = ResolvePfKey(auth, userInfo);
            string procPara = GetExtraValue(auth, "procpara");
            // For the MelleVex platform, openid and openkey are left blank inside the '#' payload,
            // but they are still passed as the ID= and Key= arguments below.
            bool compactPayloadAuthSegments = ShouldCompactPayloadAuthSegments(auth);
            string payloadOpenId = compactPayloadAuthSegments ? string.Empty : openId;
            string payloadOpenKey = compactPayloadAuthSegments ? string.Empty : openKey;

            // The first argument is a '#'-separated record ending in the literal GET_CMD. Its
            // fields are resource URL, ip list, user info, openid, openkey, platform code, server
            // Id and server KfId. It is added without quoting.
            string payload = (resourceUrl ?? string.Empty)
                + "#"
                + ip
                + "#"
                + userInfo
                + "#"
                + payloadOpenId
                + "#"
                + payloadOpenKey
                + "#"
                + launchPlatform
                + "#"
                + server.Id.ToString()
                + "#"
                + server.KfId.ToString()
                + "#GET_CMD";

            List<string> argumentParts = new List<string>();
            argumentParts.Add(payload);

            // The launcher's own path follows the record, quoted; it is left out when neither the
            // running module nor the raw command line yields one.
            string launcherPath = ResolveLauncherPath(rawCommandLine);
            if (!string.IsNullOrWhiteSpace(launcherPath))
            {
                argumentParts.Add(QuoteArgument(launcherPath));
            }

            // Named arguments with blank values are skipped entirely, so the game sees only keys
            // that have data. Values containing spaces, tabs or quotes are quoted.
            AddNamedArgument(argumentParts, "ID", openId);
            AddNamedArgument(argumentParts, "Key", openKey);
            AddNamedArgument(argumentParts, "PfKey", pfKey);
            AddNamedArgument(argumentParts, "PROCPARA", procPara);

            Logger.Info("启动参数摘要: platform=" + launchPlatform
                + ", serverId=" + server.Id
                + ", kfId=" + server.KfId
                + ", launcherPath=" + launcherPath
                + ", compactPayloadAuthSegments=" + compactPayloadAuthSegments
                + ", hasPfKey=" + !string.IsNullOrWhiteSpace(pfKey)
                + ", hasProcpara=" + !string.IsNullOrWhiteSpace(procPara));

            // Parts are joined with single spaces, e.g. the record, then "launcher path", then
            // ID=abc Key=def.
            return string.Join(" ", argumentParts.ToArray());
        }

        /// <summary>
        /// The result fills the payload's platform slot and is the default for the pf and pid
        /// request values.
        /// </summary>
        private static string ResolveLaunchPlatform(AuthInfo auth)
        {
            string rawPlatform = auth == null ? string.Empty : (auth.Platform ?? string.Empty);
            if (string.IsNullOrWhiteSpace(rawPlatform))
            {
                // When no platform is given, the MelleVex code is used before normalising.
                rawPlatform = AuthPlatform.MelleVexCode;
            }

            return AuthPlatform.NormalizePlatformCode(rawPlatform);
        }

        /// <summary>
        /// Order of choice: for MelleVex, the platform data returned at login if present; then the
        /// remote userinfo service when both openid and openkey exist; then the raw local userinfo;
        /// finally the literal "0".
        /// </summary>
        private string ResolveLaunchUserInfo(ServerInfo server, AuthInfo auth)
        {
            string openId = auth == null ? string.Empty : (auth.OpenId ?? string.Empty);
            string openKey = auth == null ? string.Empty : (auth.OpenKey ?? string.Empty);
            string launchPlatform = ResolveLaunchPlatform(auth);
            string pf = ResolveUserInfoPf(auth, launchPlatform);
            string pid = ResolveUserInfoPid(auth, launchPlatform);
            string pfKey = GetExtraValue(auth, "pfkey");
            // Local user info is normalized up front. It is returned first for platforms chosen by
            // ShouldPreferRuntimeUserInfo, and it is also the last fallback.
            string rawUserInfo = NormalizeLaunchUserInfo(auth == null ? string.Empty : auth.UserInfoRaw);
            if (ShouldPreferRuntimeUserInfo(auth) && !string.IsNullOrEmpty(rawUserInfo))
            {
                Logger.Info("星辉平台跳过 userinfo.ashx，直接使用 verifytoken 返回的 platform_data");
                return rawUserInfo;
            }

            // The remote request is made only when both credentials are present. An empty parsed
            // reply, a non-"3" status or any exception falls through to the local value.
            if (!string.IsNullOrEmpty(openId) && !string.IsNullOrEmpty(openKey))
            {
                // pfKey here comes only from Extra, unlike ResolvePfKey, which can also take it
                // from the user info itself.
                string requestUrl = BuildUserInfoUrl(ResolveUserInfoBaseUrl(launchPlatform), server, openId, openKey, pf, pfKey, pid);
                try
                {
                    Logger.Info("拉取启动 userinfo: pf=" + pf + ", pid=" + pid + ", hasPfKey=" + !string.IsNullOrWhiteSpace(pfKey) + ", endpoint=" + ResolveUserInfoBaseUrl(launchPlatform));
                    string response = HttpHelper.DownloadString(requestUrl);
                    string parsed = ParseUserInfoResponse(response);
                    if (!string.IsNullOrEmpty(parsed))
                    {
                        return parsed;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("拉取启动 userinfo 失败，将使用本地兜底", ex);
                }
            }

            if (!string.IsNullOrEmpty(rawUserInfo))
            {
                return rawUserInfo;
            }

            return "0";
        }

        /// <summary>
        /// Adds query parameters in a fixed order, leaving out blank values and escaping the rest.
        /// With pfkey blank, for example, the query is
        /// openid=a&amp;openkey=b&amp;pf=p&amp;pid=p&amp;serverid=12.
        /// </summary>
        private static string BuildUserInfoUrl(string baseUrl, ServerInfo server, string openId, string openKey, string pf, string pfKey, string pid)
        {
            List<string> parts = new List<string>();
            AppendUrlQuery(parts, "openid", openId);
            AppendUrlQuery(parts, "openkey", openKey);
            AppendUrlQuery(parts, "pf", pf);
            AppendUrlQuery(parts, "pfkey", pfKey);
            AppendUrlQuery(parts, "pid", pid);
            if (server != null)
            {
                AppendUrlQuery(parts, "serverid", server.Id.ToString());
            }

            // A base URL from the caller is used first, then the profile's UserInfoUrl, then this
            // built-in default. Failures reading the profile are swallowed and keep the default.
            string defaultBaseUrl = "http://api.game.example/userinfo.ashx";
            try
            {
                ServerProfile profile = ServerProfileManager.Instance.CurrentProfile;
                if (profile != null && profile.UserInfo != null && !string.IsNullOrWhiteSpace(profile.UserInfo.UserInfoUrl))
                {
                    defaultBaseUrl = profile.UserInfo.UserInfoUrl;
                }
            }
            catch { }
            
            return (string.IsNullOrWhiteSpace(baseUrl) ? defaultBaseUrl : baseUrl.Trim()) + "?" + string.Join("&", parts.ToArray());
        }

        /// <summary>
        /// Each profile URL replaces only its own default. The qqgame URL is chosen when
        /// AuthPlatform.IsQqGame accepts the platform, and the general one otherwise.
        /// </summary>
        private static string ResolveUserInfoBaseUrl(string launchPlatform)
        {
            string qqGameDefaultUrl = "https://qqgame.game.example/userinfo.ashx";
            string defaultUrl = "http://api.game.example/userinfo.ashx";
            
            try
            {
                ServerProfile profile = ServerProfileManager.Instance.CurrentProfile;
                if (profile != null && profile.UserInfo != null)
                {
                    if (!string.IsNullOrWhiteSpace(profile.UserInfo.UserInfoUrl))
                    {
                        defaultUrl = profile.UserInfo.UserInfoUrl;
                    }
                    if (!string.IsNullOrWhiteSpace(profile.UserInfo.QqGameUserInfoUrl))
                    {
                        qqGameDefaultUrl = profile.UserInfo.QqGameUserInfoUrl;
                    }
                }
            }
            catch { }

            if (!AuthPlatform.IsQqGame(launchPlatform))
            {
                return defaultUrl;
            }

            return qqGameDefaultUrl;
        }

        /// <summary>
        /// Skips blank keys or values, and trims both before escaping them with
        /// Uri.EscapeDataString.
        /// </summary>
        private static void AppendUrlQuery(List<string> parts, string key, string value)
        {
            if (parts == null || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            parts.Add(Uri.EscapeDataString(key.Trim()) + "=" + Uri.EscapeDataString(value.Trim()));
        }

        /// <summary>
        /// An Extra "pf" value is used first. Otherwise qqgame platforms get "qqgame-web" and all
        /// others reuse the platform code.
        /// </summary>
        private static string ResolveUserInfoPf(AuthInfo auth, string launchPlatform)
        {
            string explicitPf = GetExtraValue(auth, "pf");
            if (!string.IsNullOrWhiteSpace(explicitPf))
            {
                return explicitPf;
            }

            if (AuthPlatform.IsQqGame(launchPlatform))
            {
                return "qqgame-web";
            }

            return launchPlatform;
        }

        /// <summary>
        /// Same pattern as the pf lookup, without the qqgame case.
        /// </summary>
        private static string ResolveUserInfoPid(AuthInfo auth, string launchPlatform)
        {
            string explicitPid = GetExtraValue(auth, "pid");
            if (!string.IsNullOrWhiteSpace(explicitPid))
            {
                return explicitPid;
            }

            return launchPlatform;
        }

        /// <summary>
        /// Decides whether login data is used before the remote user-info call. Through
        /// ShouldCompactPayloadAuthSegments, it also decides whether the payload blanks its openid
        /// and openkey slots. It tests the raw auth.Platform, not the code ResolveLaunchPlatform
        /// derives when that field is blank.
        /// </summary>
        private static bool ShouldPreferRuntimeUserInfo(AuthInfo auth)
        {
            if (auth == null)
            {
                return false;
            }

            if (AuthPlatform.IsMelleVex(auth.Platform))
            {
                return true;
            }

            // A "pid" value in Extra that names MelleVex also counts, even when the Platform field
            // does not.
            string pid;
            return auth.Extra != null
                && auth.Extra.TryGetValue("pid", out pid)
                && AuthPlatform.IsMelleVex(pid);
        }

        private static bool ShouldCompactPayloadAuthSegments(AuthInfo auth)
        {
            return ShouldPreferRuntimeUserInfo(auth);
        }

        /// <summary>
        /// Returns the trimmed value, or empty for a null auth or Extra, a blank key, a missing key
        /// or a whitespace-only value, so callers only need blank checks.
        /// </summary>
        private static string GetExtraValue(AuthInfo auth, string key)
        {
            if (auth == null || auth.Extra == null || string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            string value;
            if (auth.Extra.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// An Extra "pfkey" value is used first. Otherwise the 17th '&amp;'-separated field of the
        /// user info (index 16) is used, so a string with 16 or fewer fields yields empty.
        /// </summary>
        private static string ResolvePfKey(AuthInfo auth, string userInfo)
        {
            string explicitPfKey = GetExtraValue(auth, "pfkey");
            if (!string.IsNullOrWhiteSpace(explicitPfKey))
            {
                return explicitPfKey;
            }

            string[] parts = string.IsNullOrWhiteSpace(userInfo) ? new string[0] : userInfo.Split('&');
            if (parts.Length > 16)
            {
                return parts[16].Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Emits key=value and never a bare key.
        /// </summary>
        private static void AddNamedArgument(List<string> arguments, string key, string value)
        {
            if (arguments == null || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            arguments.Add(key + "=" + QuoteValueIfNeeded(value.Trim()));
        }

        /// <summary>
        /// Only values containing a space, tab or double quote are wrapped: abc stays abc and a b
        /// becomes "a b".
        /// </summary>
        private static string QuoteValueIfNeeded(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            if (value.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0)
            {
                return value;
            }

            return QuoteArgument(value);
        }

        /// <summary>
        /// Embedded double quotes are removed before wrapping rather than escaped, so a"b becomes
        /// "ab".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string normalized = value.Replace("\"", string.Empty);
            return "\"" + normalized + "\"";
        }

        /// <summary>
        /// Prefers the path of the running process's main module; if reading it throws, the raw
        /// command line is parsed instead. The using block disposes the Process object.
        /// </summary>
        private static string ResolveLauncherPath(string rawCommandLine)
        {
            try
            {
                using (Process current = Process.GetCurrentProcess())
                {
                    if (current.MainModule != null && !string.IsNullOrWhiteSpace(current.MainModule.FileName))
                    {
                        return current.MainModule.FileName;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("读取当前启动器路径失败，将尝试从命令行回退", ex);
            }

            if (string.IsNullOrWhiteSpace(rawCommandLine))
            {
                return string.Empty;
            }

            string normalized = rawCommandLine.Trim();
            // Quoted form: "C:\x y\l.exe" -a yields C:\x y\l.exe. closeQuote > 1 rejects an empty
            // pair of quotes.
            if (normalized.StartsWith("\"", StringComparison.Ordinal))
            {
                int closeQuote = normalized.IndexOf('"', 1);
                if (closeQuote > 1)
                {
                    return normalized.Substring(1, closeQuote - 1);
                }
            }

            // Unquoted form: everything up to and including the first ".exe", so C:\l.exe -a
            // yields C:\l.exe. No ".exe", or one at position 0, gives empty.
            int exeIndex = normalized.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exeIndex > 0)
            {
                return normalized.Substring(0, exeIndex + 4).Trim().Trim('"');
            }

            return string.Empty;
        }

        /// <summary>
        /// A reply shaped status@|body is accepted only when status is exactly "3"; any other
        /// status gives empty so the caller falls back. A reply without "@|", or one that starts
        /// with it, is taken whole.
        /// </summary>
        private static string ParseUserInfoResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return string.Empty;
            }

            string normalized = response.Trim();
            int separatorIndex = normalized.IndexOf("@|", StringComparison.Ordinal);
            if (separatorIndex > 0)
            {
                string status = normalized.Substring(0, separatorIndex).Trim();
                if (!string.Equals(status, "3", StringComparison.Ordinal))
                {
                    return string.Empty;
                }

                return NormalizeLaunchUserInfo(normalized.Substring(separatorIndex + 2));
            }

            return NormalizeLaunchUserInfo(normalized);
        }

        private static string NormalizeLaunchUserInfo(string userInfo)
        {
            if (string.IsNullOrWhiteSpace(userInfo))
            {
                return string.Empty;
            }

            string normalized = userInfo.Trim();
            // The loop removes any run of spaces after each "|$": "a|$  b" becomes "a|$ b" and
            // then "a|$b".
            while (normalized.IndexOf("|$ ", StringComparison.Ordinal) >= 0)
            {
                normalized = normalized.Replace("|$ ", "|$");
            }

            // Every "|$" then becomes '&', so "a|$b" ends as "a&b", the form ResolvePfKey splits
            // on.
            while (normalized.IndexOf("|$", StringComparison.Ordinal) >= 0)
            {
                normalized = normalized.Replace("|$", "&");
            }

            return normalized;
        }

        private static string ResolveExecutablePath(string gameExe, string gameRoot)
        {
            return ResolveExecutablePath(gameExe, gameRoot, null);
        }

        /// <summary>
        /// Rooted names are returned as full paths without checking that they exist. Relative names
        /// return the first candidate that exists, else the first candidate, else a plain
        /// combination with the root; the caller checks existence. A blank name means game.exe.
        /// </summary>
        private static string ResolveExecutablePath(string gameExe, string gameRoot, ICollection<string> checkedPaths)
        {
            string normalizedExe = string.IsNullOrWhiteSpace(gameExe) ? "game.exe" : gameExe;
            if (Path.IsPathRooted(normalizedExe))
            {
                string absolutePath = Path.GetFullPath(normalizedExe);
                AddCheckedPath(checkedPaths, absolutePath);
                return absolutePath;
            }

            string firstCandidate = string.Empty;
            foreach (string candidate in EnumerateRelativePathCandidates(gameRoot, normalizedExe))
            {
                if (string.IsNullOrEmpty(firstCandidate))
                {
                    firstCandidate = candidate;
                }

                AddCheckedPath(checkedPaths, candidate);
                if (File.Exists(candidate))
                {
                    // A hit other than the first candidate means a variant with a trimmed leading
                    // folder was needed, and that is logged.
                    if (!string.Equals(candidate, firstCandidate, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Warn("检测到可执行文件路径重复目录，已自动修正: " + normalizedExe + " => " + candidate);
                    }

                    return candidate;
                }
            }

            if (!string.IsNullOrEmpty(firstCandidate))
            {
                return firstCandidate;
            }

            string fallbackPath = Path.Combine(gameRoot ?? string.Empty, NormalizeRelativePath(normalizedExe));
            fallbackPath = Path.GetFullPath(fallbackPath);
            AddCheckedPath(checkedPaths, fallbackPath);
            return fallbackPath;
        }

        /// <summary>
        /// Keeps the list free of case-insensitive duplicates with a linear scan; a null collection
        /// is ignored.
        /// </summary>
        private static void AddCheckedPath(ICollection<string> checkedPaths, string path)
        {
            if (checkedPaths == null || string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            foreach (string existing in checkedPaths)
            {
                if (string.Equals(existing, path, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            checkedPaths.Add(path);
        }

        /// <summary>
        /// Scans the update list in order for entries of Type "1" whose Path ends in .exe, and
        /// returns the first candidate that exists on disk. Unlike ResolveExecutablePath, it never
        /// returns a path that does not exist.
        /// </summary>
        private static string TryResolveRunFileFromUpdateList(LauncherConfig config, string gameRoot)
        {
            if (config == null || config.UpdateFiles == null || config.UpdateFiles.Count == 0)
            {
                return string.Empty;
            }

            foreach (UpdateFileItem item in config.UpdateFiles)
            {
                if (item == null)
                {
                    continue;
                }

                if (!string.Equals(item.Type, "1", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(item.Path))
                {
                    continue;
                }

                if (!item.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string firstCandidate = string.Empty;
                foreach (string candidate in EnumerateRelativePathCandidates(gameRoot, item.Path))
                {
                    if (string.IsNullOrEmpty(firstCandidate))
                    {
                        firstCandidate = candidate;
                    }

                    if (File.Exists(candidate))
                    {
                        if (!string.Equals(candidate, firstCandidate, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Warn("更新清单中的可执行文件路径存在重复目录，已自动修正: " + item.Path + " => " + candidate);
                        }

                        return candidate;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Lazily yields up to three distinct paths under the root, each only if
        /// PathHelper.TryCombineUnderRoot accepts it: the path as is, then without a leading folder
        /// named like the root, then without a leading firerush folder. With a root folder named
        /// firerush and firerush/bin/a.exe, the first is root\firerush\bin\a.exe and the second
        /// root\bin\a.exe. The third equals the second and is skipped. Callers stop at the first
        /// existing file, so later candidates are not computed.
        /// </summary>
        private static IEnumerable<string> EnumerateRelativePathCandidates(string gameRoot, string relativePath)
        {
            string normalizedRelative = NormalizeRelativePath(relativePath);
            if (string.IsNullOrEmpty(normalizedRelative))
            {
                yield break;
            }

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string combinedCandidate;
            if (PathHelper.TryCombineUnderRoot(gameRoot, normalizedRelative, out combinedCandidate))
            {
                if (seen.Add(combinedCandidate))
                {
                    yield return combinedCandidate;
                }
            }

            string trimmedRelative = TrimDuplicatedRootPrefix(normalizedRelative, gameRoot);
            if (!string.Equals(trimmedRelative, normalizedRelative, StringComparison.OrdinalIgnoreCase)
                && PathHelper.TryCombineUnderRoot(gameRoot, trimmedRelative, out combinedCandidate))
            {
                if (seen.Add(combinedCandidate))
                {
                    yield return combinedCandidate;
                }
            }

            string logicalFolderTrimmed = TrimLogicalGameFolderPrefix(normalizedRelative);
            if (!string.Equals(logicalFolderTrimmed, normalizedRelative, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(logicalFolderTrimmed, trimmedRelative, StringComparison.OrdinalIgnoreCase)
                && PathHelper.TryCombineUnderRoot(gameRoot, logicalFolderTrimmed, out combinedCandidate))
            {
                if (seen.Add(combinedCandidate))
                {
                    yield return combinedCandidate;
                }
            }
        }

        /// <summary>
        /// Turns '/' into '\' and strips leading backslashes, so /bin/a.exe becomes bin\a.exe and
        /// is never treated as rooted.
        /// </summary>
        private static string NormalizeRelativePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            string normalized = relativePath.Replace('/', '\\').Trim();
            return normalized.TrimStart('\\');
        }

        /// <summary>
        /// Only the root's last folder name is compared, ignoring case. A single-segment path is
        /// left alone, so trimming never leaves an empty name.
        /// </summary>
        private static string TrimDuplicatedRootPrefix(string relativePath, string gameRoot)
        {
            if (string.IsNullOrWhiteSpace(relativePath) || string.IsNullOrWhiteSpace(gameRoot))
            {
                return relativePath;
            }

            string rootName = Path.GetFileName(gameRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(rootName))
            {
                return relativePath;
            }

            string[] segments = relativePath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length < 2)
            {
                return relativePath;
            }

            if (!string.Equals(segments[0], rootName, StringComparison.OrdinalIgnoreCase))
            {
                return relativePath;
            }

            return string.Join("\\", segments, 1, segments.Length - 1);
        }

        /// <summary>
        /// Same trimming as for the root name, but against the fixed name firerush.
        /// </summary>
        private static string TrimLogicalGameFolderPrefix(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return relativePath;
            }

            string[] segments = relativePath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length < 2)
            {
                return relativePath;
            }

            if (!string.Equals(segments[0], LogicalGameFolderName, StringComparison.OrdinalIgnoreCase))
            {
                return relativePath;
            }

            return string.Join("\\", segments, 1, segments.Length - 1);
        }
    }
}
