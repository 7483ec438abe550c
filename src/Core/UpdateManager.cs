/*
 * Updates the game files listed in the launcher config one at a time. UpdateAll walks the list in
 * order and stops at the first file that fails, leaving files already updated in place. For each
 * entry, the target path is resolved under the game root and a local copy whose MD5 already
 * matches is kept. Otherwise a list of candidate URLs is built from the server resource URL and
 * the entry's URLs and path. Each candidate is downloaded to a .tmp file next to the target, then
 * either extracted into the target's folder or moved over it, and the result is checked by MD5,
 * with up to three passes over the candidates. Progress and status go out through ProgressChanged
 * and Message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameLauncher.Models;
using GameLauncher.Utils;

namespace GameLauncher.Core
{
    /// <summary>
    /// Non-WinForms update manager.
    /// </summary>
    public sealed class UpdateManager
    {
        /// <summary>
        /// Number of full passes over the candidate URL list for one file, not the number of
        /// downloads; three candidates can mean up to nine downloads.
        /// </summary>
        private const int MaxRetryCount = 3;

        public event EventHandler<UpdateProgressEventArgs> ProgressChanged;
        public event Action<string> Message;

        /// <summary>
        /// Returns false with the failing file's path in error. An empty or missing file list
        /// counts as success.
        /// </summary>
        public bool UpdateAll(LauncherConfig config, ServerInfo server, string gameRoot, out string error)
        {
            error = string.Empty;
            if (config == null)
            {
                error = "配置为空";
                return false;
            }

            if (server == null)
            {
                error = "未选择服务器";
                return false;
            }

            if (config.UpdateFiles == null || config.UpdateFiles.Count == 0)
            {
                RaiseMessage("没有可更新文件");
                return true;
            }

            var total = config.UpdateFiles.Count;
            // Indexes passed on are 1-based so progress shows "file 1 of N".
            for (var i = 0; i < total; i++)
            {
                var file = config.UpdateFiles[i];
                string fileError;
                if (!UpdateSingleFile(config, server, file, i + 1, total, gameRoot, out fileError))
                {
                    error = "更新失败 [" + file.Path + "]: " + fileError;
                    return false;
                }
            }

            RaiseMessage("所有文件更新完成");
            return true;
        }

        /// <summary>
        /// Returns true when the file is already current or has been installed and verified.
        /// Returns false for an invalid entry, a path outside the game root, no usable URL, or
        /// failure after all passes.
        /// </summary>
        private bool UpdateSingleFile(LauncherConfig config, ServerInfo server, UpdateFileItem file, int index, int total, string gameRoot, out string error)
        {
            error = string.Empty;
            if (file == null || string.IsNullOrEmpty(file.Path))
            {
                error = "无效的更新条目";
                return false;
            }

            string targetPath;
            // TryCombineGamePath rejects entry paths that would resolve outside the game root;
            // such entries fail the update instead of writing elsewhere.
            if (!PathHelper.TryCombineGamePath(gameRoot, file.Path, out targetPath))
            {
                error = "目标路径越界: " + file.Path;
                return false;
            }
            Logger.Info("更新路径解析: GameRoot=" + (gameRoot ?? string.Empty) + ", FilePath=" + file.Path + ", TargetPath=" + targetPath);
            // The target folder is created up front because both the .tmp download and the
            // extraction write into it.
            var dir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // A type "2" entry whose path ends in .zip is installed as a plain file rather than
            // extracted, and may also be satisfied by the same path without .zip.
            var allowZipWithoutExtensionFallback = IsLegacyFirstPackage(file);
            string matchedPath;
            if (TryResolveExistingUpToDatePath(targetPath, file.Md5, allowZipWithoutExtensionFallback, out matchedPath))
            {
                RaiseMessage("文件已是最新: " + file.Path);
                if (!string.Equals(matchedPath, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("命中本地等价文件，跳过下载: " + matchedPath);
                }
                // A skipped file still reports 100 percent for itself and its share of the whole.
                // For example, file 2 of 4 gives 2 * 100 / 4 = 50 overall.
                RaiseProgress(index, total, file.Path, 100, (int)((index * 100D) / total), 0L, 0L, 0D);
                return true;
            }

            // This value is used only in the error log below; downloads use the candidate list.
            var downloadUrl = !string.IsNullOrEmpty(file.DirectUrl) ? file.DirectUrl : file.Url;
            var downloadCandidates = BuildDownloadUrlCandidates(server.ResourceUrl, file.DirectUrl, file.Url, file.Path, gameRoot);
            if (downloadCandidates.Length == 0)
            {
                error = "下载地址为空";
                return false;
            }

            // The download lands next to the target under a .tmp suffix, so a broken download
            // never overwrites the installed file before it is checked.
            var tempFile = targetPath + ".tmp";
            Logger.Info("更新目标: Path=" + file.Path + ", Md5=" + (string.IsNullOrEmpty(file.Md5) ? "(空)" : file.Md5) + ", Type=" + (file.Type ?? string.Empty) + ", Url=" + (file.Url ?? string.Empty) + ", DirectUrl=" + (file.DirectUrl ?? string.Empty));
            for (var i = 0; i < downloadCandidates.Length; i++)
            {
                Logger.Info("下载候选地址[" + (i + 1) + "/" + downloadCandidates.Length + "]: " + downloadCandidates[i]);
            }

            for (var attempt = 1; attempt <= MaxRetryCount; attempt++)
            {
                // Reset each pass, so the error reported after the last pass is the one from that
                // pass's last attempted candidate.
                Exception last = null;
                for (var candidateIndex = 0; candidateIndex < downloadCandidates.Length; candidateIndex++)
                {
                    var downloadCandidate = downloadCandidates[candidateIndex];
                    try
                    {
                        RaiseMessage(string.Format("下载中: {0} ({1}/{2}, 重试 {3}/{4}, 地址 {5}/{6})", file.Path, index, total, attempt, MaxRetryCount, candidateIndex + 1, downloadCandidates.Length));

                        HttpHelper.DownloadFile(downloadCandidate, tempFile, progress =>
                        {
                            var filePercent = 0;
                            if (progress.TotalBytes > 0)
                            {
                                filePercent = (int)((progress.DownloadedBytes * 100L) / progress.TotalBytes);
                            }

                            // Overall progress counts finished files plus the current file's
                            // fraction. For example, file 2 of 4 at 50 percent gives ((2 - 1 +
                            // 0.5) / 4) * 100 = 37.5, reported as 37.
                            var overall = (int)Math.Min(100, ((index - 1 + (filePercent / 100D)) / total) * 100);
                            RaiseProgress(index, total, file.Path, filePercent, overall, progress.DownloadedBytes, progress.TotalBytes, progress.SpeedBytesPerSecond);
                        });

                        // Package detection looks at the candidate URL's extension, so the same
                        // entry can be extracted from one URL and not from another unless
                        // IsCompressedPackage is set.
                        var isPackageByExt = downloadCandidate.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
                                             downloadCandidate.EndsWith(".qlz", StringComparison.OrdinalIgnoreCase);
                        var isPackage = isPackageByExt || file.IsCompressedPackage;
                        // 兼容而 fr.old 模式：type==2 视为“已是目标内容文件”，跳过压缩判定依赖
                        // 但仍严格按目标文件 MD5 做校验，避免错误覆盖。
                        var shouldExtract = isPackage && !allowZipWithoutExtensionFallback;
                        // The archive's own hash matters only on the non-extract path; after
                        // extraction the installed file is checked instead.
                        var tempHashMatched = HashHelper.IsMatch(tempFile, file.Md5);
                        var installedOk = false;

                        if (shouldExtract)
                        {
                            string extractError;
                            // The archive is extracted into the target's folder, not the game
                            // root, so paths inside it are relative to that folder.
                            if (!ZipHelper.ExtractZip(tempFile, dir, out extractError))
                            {
                                throw new InvalidOperationException("解压失败: " + extractError);
                            }

                            SafeDelete(tempFile);

                            // After extraction the expected MD5 is compared with the installed
                            // target, or with the target minus ".zip", since the archive itself is
                            // gone.
                            installedOk = VerifyInstalledFileHash(targetPath, file.Md5);
                        }
                        else
                        {
                            if (!tempHashMatched)
                            {
                                throw new InvalidOperationException("MD5 校验失败");
                            }

                            // Plain files are moved over the target only after their hash matched,
                            // so a bad download leaves the old file untouched.
                            ReplaceFile(tempFile, targetPath);
                            installedOk = true;
                        }

                        // Only the extract path can reach this with installedOk false; the
                        // re-check throws the same message that ShouldTryNextCandidate looks for.
                        if (!installedOk && !VerifyInstalledFileHash(targetPath, file.Md5))
                        {
                            throw new InvalidOperationException("MD5 校验失败");
                        }

                        RaiseProgress(index, total, file.Path, 100, (int)((index * 100D) / total), 0L, 0L, 0D);
                        RaiseMessage("更新成功: " + file.Path);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        // Every failure removes the .tmp file, so the next candidate or pass
                        // starts from an empty download.
                        SafeDelete(tempFile);
                        RaiseMessage("更新失败: " + file.Path + " - " + ex.Message);
                        Logger.Error("更新异常: file=" + file.Path + ", url=" + downloadCandidate + ", source=" + downloadUrl, ex);
                        // Only errors that ShouldTryNextCandidate accepts move on to the next
                        // candidate in this pass. Any other error, or a failure on the last
                        // candidate, ends the pass, and the next pass starts again from the first
                        // candidate.
                        if (candidateIndex < downloadCandidates.Length - 1 && ShouldTryNextCandidate(ex))
                        {
                            Logger.Warn("当前候选地址失败，尝试下一个候选地址。原因: " + ex.Message);
                            continue;
                        }

                        break;
                    }
                }

                // After the final pass, the last error message becomes the result; earlier passes
                // fall through to another full pass.
                if (attempt >= MaxRetryCount)
                {
                    error = last != null ? last.Message : "未知错误";
                    return false;
                }
            }

            error = "未知错误";
            return false;
        }

        /// <summary>
        /// Candidate order is fixed: direct URL, original URL, then the same two with a leading
        /// game-root folder name removed, then the file path and its trimmed form. Duplicates are
        /// dropped case-insensitively, and blank inputs add nothing.
        /// </summary>
        private static string[] BuildDownloadUrlCandidates(string resourceUrl, string directUrl, string originalUrl, string filePath, string gameRoot)
        {
            var candidates = new List<string>();
            var dedupe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddDownloadUrlCandidate(candidates, dedupe, resourceUrl, directUrl);
            AddDownloadUrlCandidate(candidates, dedupe, resourceUrl, originalUrl);

            // A trimmed variant is added only when trimming changed the value, so entries without
            // a duplicated root prefix yield no extra candidates.
            var directLegacy = TrimDuplicatedRootPrefixForUrlPath(directUrl, gameRoot);
            if (!string.Equals(directLegacy, directUrl, StringComparison.OrdinalIgnoreCase))
            {
                AddDownloadUrlCandidate(candidates, dedupe, resourceUrl, directLegacy);
            }

            var originalLegacy = TrimDuplicatedRootPrefixForUrlPath(originalUrl, gameRoot);
            if (!string.Equals(originalLegacy, originalUrl, StringComparison.OrdinalIgnoreCase))
            {
                AddDownloadUrlCandidate(candidates, dedupe, resourceUrl, originalLegacy);
            }

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                AddDownloadUrlCandidate(candidates, dedupe, resourceUrl, filePath);
                var filePathLegacy = TrimDuplicatedRootPrefixForUrlPath(filePath, gameRoot);
                if (!string.Equals(filePathLegacy, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    AddDownloadUrlCandidate(candidates, dedupe, resourceUrl, filePathLegacy);
                }
            }

            return candidates.ToArray();
        }

        /// <summary>
        /// Absolute URIs are normalized through AbsoluteUri. Anything else is treated as a path,
        /// with backslashes turned into slashes and the leading slash dropped, then joined to the
        /// server resource URL.
        /// </summary>
        private static void AddDownloadUrlCandidate(List<string> candidates, HashSet<string> dedupe, string resourceUrl, string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            var value = raw.Trim();
            string url;
            Uri absolute;
            if (Uri.TryCreate(value, UriKind.Absolute, out absolute))
            {
                url = absolute.AbsoluteUri;
            }
            else
            {
                var relative = value.Replace('\\', '/').TrimStart('/');
                url = PathHelper.CombineUrl(resourceUrl, relative);
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            // HashSet.Add returns false for an already-seen URL, which keeps the first position of
            // each URL in the list.
            if (dedupe.Add(url))
            {
                candidates.Add(url);
            }
        }

        /// <summary>
        /// Removes a first path segment equal to the game root's folder name from a relative path.
        /// For example, root "D:\Games\Client" and "Client/data/a.pak?v=3" give "data/a.pak?v=3".
        /// Absolute URLs, single-segment paths and other prefixes come back unchanged.
        /// </summary>
        private static string TrimDuplicatedRootPrefixForUrlPath(string relativeOrAbsolute, string gameRoot)
        {
            if (string.IsNullOrWhiteSpace(relativeOrAbsolute) || string.IsNullOrWhiteSpace(gameRoot))
            {
                return relativeOrAbsolute;
            }

            Uri absoluteUri;
            if (Uri.TryCreate(relativeOrAbsolute, UriKind.Absolute, out absoluteUri))
            {
                return relativeOrAbsolute;
            }

            // Trailing separators are stripped first, because otherwise GetFileName of
            // "D:\Games\Client\" would be empty.
            var rootName = Path.GetFileName(gameRoot.TrimEnd('\\', '/'));
            if (string.IsNullOrWhiteSpace(rootName))
            {
                return relativeOrAbsolute;
            }

            var value = relativeOrAbsolute.Trim();
            // The query or fragment is split off before segmenting, so it is kept intact and
            // appended after the rewritten path.
            var queryStart = value.IndexOfAny(new[] { '?', '#' });
            var pathPart = queryStart >= 0 ? value.Substring(0, queryStart) : value;
            var queryPart = queryStart >= 0 ? value.Substring(queryStart) : string.Empty;

            var segments = pathPart.Replace('\\', '/').TrimStart('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length < 2 || !string.Equals(segments[0], rootName, StringComparison.OrdinalIgnoreCase))
            {
                return relativeOrAbsolute;
            }

            var rewrittenPath = string.Join("/", segments, 1, segments.Length - 1);
            if (string.IsNullOrWhiteSpace(rewrittenPath))
            {
                return relativeOrAbsolute;
            }

            return rewrittenPath + queryPart;
        }

        /// <summary>
        /// True only for a WebException carrying an HTTP response with status 404; timeouts and
        /// other statuses return false.
        /// </summary>
        private static bool IsHttpNotFound(Exception ex)
        {
            var webEx = ex as System.Net.WebException;
            if (webEx == null)
            {
                return false;
            }

            var response = webEx.Response as System.Net.HttpWebResponse;
            if (response == null)
            {
                return false;
            }

            return response.StatusCode == System.Net.HttpStatusCode.NotFound;
        }

        /// <summary>
        /// Moves on to the next candidate for a 404, or for an InvalidOperationException whose
        /// message contains the MD5 or extraction failure text thrown in UpdateSingleFile, so those
        /// texts must stay in step.
        /// </summary>
        private static bool ShouldTryNextCandidate(Exception ex)
        {
            if (IsHttpNotFound(ex))
            {
                return true;
            }

            var invalid = ex as System.InvalidOperationException;
            if (invalid == null || string.IsNullOrEmpty(invalid.Message))
            {
                return false;
            }

            return invalid.Message.IndexOf("MD5 校验失败", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   invalid.Message.IndexOf("解压失败", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Checks the target first. For legacy type "2" zip entries only, it also accepts the same
        /// path without ".zip", so "data/pack.zip" can be satisfied by an existing "data/pack" with
        /// the expected MD5.
        /// </summary>
        private static bool TryResolveExistingUpToDatePath(string targetPath, string expectedMd5, bool allowZipWithoutExtensionFallback, out string matchedPath)
        {
            matchedPath = string.Empty;

            if (File.Exists(targetPath) && HashHelper.IsMatch(targetPath, expectedMd5))
            {
                matchedPath = targetPath;
                return true;
            }

            if (!allowZipWithoutExtensionFallback ||
                string.IsNullOrEmpty(targetPath) ||
                !targetPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Removes the four characters of ".zip" from the end.
            var companionPath = targetPath.Substring(0, targetPath.Length - 4);
            if (File.Exists(companionPath) && HashHelper.IsMatch(companionPath, expectedMd5))
            {
                matchedPath = companionPath;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The existing target is deleted before the move because File.Move throws when the
        /// destination already exists.
        /// </summary>
        private static void ReplaceFile(string source, string target)
        {
            var dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (File.Exists(target))
            {
                File.Delete(target);
            }

            File.Move(source, target);
        }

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
        /// Accepts the target or, for any .zip target, the same path without ".zip"; unlike the
        /// pre-download check, this companion fallback is not limited to legacy entries.
        /// </summary>
        private static bool VerifyInstalledFileHash(string targetPath, string expectedMd5)
        {
            if (HashHelper.IsMatch(targetPath, expectedMd5))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(targetPath) &&
                targetPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
                HashHelper.IsMatch(targetPath.Substring(0, targetPath.Length - 4), expectedMd5))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A type of exactly "2" (case-insensitive compare) with a path ending in .zip marks the
        /// legacy case that disables extraction and allows the companion-file match.
        /// </summary>
        private static bool IsLegacyFirstPackage(UpdateFileItem file)
        {
            return file != null
                && string.Equals(file.Type, "2", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(file.Path)
                && file.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        }

        private void RaiseProgress(int index, int total, string file, int fileProgress, int overallProgress, long downloaded, long totalBytes, double speed)
        {
            // Copies the handler to a local first, so an unsubscribe between the null check and
            // the call cannot cause a null invocation.
            var handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, new UpdateProgressEventArgs
                {
                    CurrentIndex = index,
                    TotalFiles = total,
                    CurrentFile = file,
                    FileProgress = fileProgress,
                    OverallProgress = overallProgress,
                    DownloadedBytes = downloaded,
                    TotalBytes = totalBytes,
                    SpeedBytesPerSecond = speed
                });
            }
        }

        private void RaiseMessage(string message)
        {
            var handler = Message;
            if (handler != null)
            {
                handler(message);
            }
            Logger.Info(message);
        }
    }
}
