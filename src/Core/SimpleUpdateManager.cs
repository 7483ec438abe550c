/*
 * Updates the game client as a single archive. CheckAndUpdate reads the profile's update info
 * URLs, takes the first one that downloads and deserializes, and compares its version and minimum
 * version with the local version from VersionManager. When an update is due, the package is
 * downloaded to a temporary zip in the game root, first from the main URL and then from the backup
 * URL. It is checked against an optional SHA-256, extracted over the game root, and the new
 * version is written locally. Status text goes to the Message event and the log, and download
 * progress goes to ProgressChanged as a one-file update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using GameLauncher.Models;
using GameLauncher.Utils;

namespace GameLauncher.Core
{
    /// <summary>
    /// Simple client-only update driven by remote update info.
    /// </summary>
    public sealed class SimpleUpdateManager
    {
        /// <summary>
        /// One serializer instance is reused for every remote update info document this manager
        /// reads.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Supplies the local version and the version comparisons, and writes version.txt after a
        /// successful install.
        /// </summary>
        private readonly VersionManager _versionManager = new VersionManager();

        /// <summary>
        /// Each status line raised here is also written to the log, so subscribing is optional.
        /// </summary>
        public event Action<string> Message;
        public event EventHandler<UpdateProgressEventArgs> ProgressChanged;

        /// <summary>
        /// Returns false with a message in error only for a missing profile or update URL, a failed
        /// download, a hash mismatch, a failed extraction or an exception. Both "nothing to do" and
        /// "updated" return true.
        /// </summary>
        public bool CheckAndUpdate(ServerProfile profile, string gameRoot, out string error)
        {
            error = string.Empty;
            if (profile == null)
            {
                error = "服务器配置为空";
                return false;
            }

            if (profile.ClientUpdate == null || string.IsNullOrWhiteSpace(profile.ClientUpdate.Url))
            {
                error = "未配置客户端更新地址";
                return false;
            }

            // The main info URL comes before the backup, so the backup info is read only when the
            // main one cannot be fetched or parsed.
            var urls = ResolveUpdateUrls(profile);
            var remote = LoadRemoteInfo(urls);
            // Unreachable or incomplete update info is reported as a message and treated as
            // success, so the caller can go on without an update.
            if (remote == null || string.IsNullOrWhiteSpace(remote.Version) || string.IsNullOrWhiteSpace(remote.Url))
            {
                RaiseMessage("未检测到客户端更新信息");
                return true;
            }

            // No config is passed, so only version.txt counts; without it the local version is
            // "0", which is older than any numeric remote version.
            var local = _versionManager.GetLocalVersion(null, gameRoot);
            var belowMinVersion = _versionManager.IsTooOld(local, remote.MinVersion);
            var hasNewVersion = _versionManager.NeedUpdate(local, remote.Version);
            Logger.Info("SimpleUpdate: local=" + local + ", remote=" + remote.Version + ", min=" + remote.MinVersion + ", belowMin=" + belowMinVersion + ", hasNewVersion=" + hasNewVersion);

            // An update runs when the local version is below the minimum or below the remote
            // version. For example, local "1.2" with remote "1.3" and no minimum gives
            // hasNewVersion true.
            if (!belowMinVersion && !hasNewVersion)
            {
                RaiseMessage("客户端已是最新版本: " + local);
                return true;
            }

            RaiseMessage("发现新版本 " + remote.Version + "，开始下载...");

            // The temporary archive lives inside the game root under a fixed name, so a leftover
            // from an earlier run is deleted before downloading.
            var tempZip = Path.Combine(gameRoot, "client_update.zip.tmp");
            try
            {
                SafeDelete(tempZip);
                string downloadError;
                if (!DownloadWithProgress(remote.Url, tempZip, out downloadError))
                {
                    // The backup package URL is tried only when the main download throws; the same
                    // temp path is reused, and the error reported is the backup's.
                    if (!string.IsNullOrEmpty(remote.BackupUrl))
                    {
                        RaiseMessage("主地址下载失败，尝试备用地址...");
                        if (!DownloadWithProgress(remote.BackupUrl, tempZip, out downloadError))
                        {
                            error = "客户端下载失败: " + downloadError;
                            return false;
                        }
                    }
                    else
                    {
                        error = "客户端下载失败: " + downloadError;
                        return false;
                    }
                }

                // The SHA-256 check runs only when the info supplies a hash, and the comparison
                // ignores case, so upper- or lower-case hex both match.
                if (!string.IsNullOrEmpty(remote.Sha256))
                {
                    var actual = HashHelper.CalculateFileSha256(tempZip);
                    if (!string.Equals(actual, remote.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        SafeDelete(tempZip);
                        error = "SHA256 校验失败。期望: " + remote.Sha256 + ", 实际: " + actual;
                        return false;
                    }
                }

                RaiseMessage("正在解压客户端...");
                string extractError;
                // The archive is extracted directly over the game root, so files in the package
                // replace installed files at the same relative paths.
                if (!ZipHelper.ExtractZip(tempZip, gameRoot, out extractError))
                {
                    SafeDelete(tempZip);
                    error = "客户端解压失败: " + extractError;
                    return false;
                }

                SafeDelete(tempZip);
                // The version is recorded only after extraction succeeds, so a failed run is
                // detected as outdated again next time.
                _versionManager.WriteLocalVersion(gameRoot, remote.Version);
                RaiseMessage("客户端更新完成: " + remote.Version);
                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected exception removes the partial archive and is turned into a false
                // result instead of propagating.
                SafeDelete(tempZip);
                error = "客户端更新异常: " + ex.Message;
                Logger.Error("SimpleUpdate 异常", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the ordered list of info URLs from the profile: the trimmed main URL, then the
        /// trimmed backup URL, skipping blank ones.
        /// </summary>
        private static string[] ResolveUpdateUrls(ServerProfile profile)
        {
            var urls = new List<string>();

            if (!string.IsNullOrWhiteSpace(profile.ClientUpdate.Url))
            {
                urls.Add(profile.ClientUpdate.Url.Trim());
            }

            if (!string.IsNullOrWhiteSpace(profile.ClientUpdate.BackupUrl))
            {
                urls.Add(profile.ClientUpdate.BackupUrl.Trim());
            }

            return urls.ToArray();
        }

        /// <summary>
        /// Tries each info URL in order and returns the first non-null result, with its package
        /// URLs made absolute relative to the URL it came from. It returns null when every URL
        /// fails.
        /// </summary>
        private LauncherUpdateInfo LoadRemoteInfo(string[] urls)
        {
            foreach (var url in urls)
            {
                var info = LoadRemoteInfo(url);
                if (info != null)
                {
                    ResolvePackageUrls(info, url);
                    return info;
                }
            }

            return null;
        }

        /// <summary>
        /// Download or parse failures are logged as warnings and yield null, so the caller moves on
        /// to the next URL.
        /// </summary>
        private LauncherUpdateInfo LoadRemoteInfo(string url)
        {
            try
            {
                var json = HttpHelper.DownloadString(url);
                var info = _json.Deserialize<LauncherUpdateInfo>(json);
                Logger.Info("SimpleUpdate 远程信息: version=" + (info != null ? info.Version : "") + ", url=" + (info != null ? info.Url : ""));
                return info;
            }
            catch (Exception ex)
            {
                Logger.Warn("SimpleUpdate 读取远程信息失败: " + url, ex);
                return null;
            }
        }

        /// <summary>
        /// Rewrites the package and backup URLs in place, so later code always sees absolute URLs
        /// or empty strings.
        /// </summary>
        private static void ResolvePackageUrls(LauncherUpdateInfo info, string infoUrl)
        {
            info.Url = ResolveUrl(infoUrl, info.Url);
            info.BackupUrl = ResolveUrl(infoUrl, info.BackupUrl);
        }

        /// <summary>
        /// Returns an empty string for a blank value, the value itself when it is already absolute,
        /// and otherwise the value resolved against the info URL.
        /// </summary>
        private static string ResolveUrl(string baseUrl, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            Uri absolute;
            if (Uri.TryCreate(value.Trim(), UriKind.Absolute, out absolute))
            {
                return absolute.ToString();
            }

            Uri baseUri;
            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out baseUri) &&
                Uri.TryCreate(baseUri, value.Trim(), out absolute))
            {
                return absolute.ToString();
            }

            // When neither form can be built, the trimmed value is passed on unchanged and the
            // download of it will fail or succeed on its own.
            return value.Trim();
        }

        /// <summary>
        /// Wraps HttpHelper.DownloadFile, turning any exception into a false result plus its
        /// message, and forwarding each progress callback as a ProgressChanged event.
        /// </summary>
        private bool DownloadWithProgress(string url, string targetPath, out string error)
        {
            error = string.Empty;
            try
            {
                HttpHelper.DownloadFile(url, targetPath, progress =>
                {
                    var percent = 0;
                    // When the server gives no size, TotalBytes is zero or less and the percentage
                    // stays 0 instead of dividing by zero.
                    if (progress.TotalBytes > 0)
                    {
                        // The multiplication uses long arithmetic before dividing. For example,
                        // 512 of 2048 bytes gives 51200 / 2048 = 25 percent.
                        percent = (int)((progress.DownloadedBytes * 100L) / progress.TotalBytes);
                    }

                    if (ProgressChanged != null)
                    {
                        // The client package is reported as file 1 of 1, so file progress and
                        // overall progress are always the same number.
                        ProgressChanged(this, new UpdateProgressEventArgs
                        {
                            CurrentFile = "客户端更新包",
                            CurrentIndex = 1,
                            TotalFiles = 1,
                            FileProgress = percent,
                            OverallProgress = percent,
                            DownloadedBytes = progress.DownloadedBytes,
                            TotalBytes = progress.TotalBytes,
                            SpeedBytesPerSecond = progress.SpeedBytesPerSecond
                        });
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Deletes a file if present and swallows any error, so cleanup never replaces the failure
        /// that caused it.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Status messages reach subscribers first and are then always logged.
        /// </summary>
        private void RaiseMessage(string message)
        {
            if (Message != null)
            {
                Message(message);
            }
            Logger.Info(message);
        }
    }

    /// <summary>
    /// Progress snapshot shared by both update managers: index and total count files, the two
    /// progress fields are percentages from 0 to 100, and the byte and speed fields are zero when
    /// not downloading.
    /// </summary>
    public sealed class UpdateProgressEventArgs : EventArgs
    {
        public string CurrentFile { get; set; }
        public int CurrentIndex { get; set; }
        public int TotalFiles { get; set; }
        public int FileProgress { get; set; }
        public int OverallProgress { get; set; }
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        public double SpeedBytesPerSecond { get; set; }
    }
}
