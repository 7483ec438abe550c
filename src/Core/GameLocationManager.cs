/*
 * Resolves, checks and relocates the game's install folder on top of ConfigManager, which holds
 * the stored setting and does the root lookups. TryChangeGameRoot is the main path. It normalizes
 * the chosen folder and appends the active profile's subfolder. It then either moves the current
 * root's contents there or just makes sure the folder exists, and only after that saves the new
 * base folder through ConfigManager. Moves go entry by entry: each tries a rename first and falls
 * back to a recursive copy plus delete. A move is refused if the target sits inside the current
 * root or already holds an entry of the same name.
 */
namespace GameLauncher.Core
{
    using System;
    using System.IO;
    using GameLauncher.Models;
    using GameLauncher.Utils;

    /// <summary>
    /// 负责游戏本体目录的读取、校验和迁移。
    /// </summary>
    public sealed class GameLocationManager
    {
        /// <summary>
        /// Every root lookup and the saved setting go through this instance; the class keeps no
        /// state of its own.
        /// </summary>
        private readonly ConfigManager _configManager;

        /// <summary>
        /// 初始化 GameLocationManager 实例。
        /// </summary>
        public GameLocationManager(ConfigManager configManager)
        {
            if (configManager == null)
            {
                throw new ArgumentNullException("configManager");
            }

            _configManager = configManager;
        }

        /// <summary>
        /// 获取DefaultGameRoot。
        /// </summary>
        public string DefaultGameRoot
        {
            get { return _configManager.GetDefaultGameRoot(); }
        }

        /// <summary>
        /// 获取GameRoot。
        /// </summary>
        public string GetGameRoot(LauncherConfig config, UserSettings settings)
        {
            // These accessors pass straight through to ConfigManager, so any profile-subfolder or
            // fallback rule for the root lives there.
            return _configManager.GetGameRoot(config, settings);
        }

        /// <summary>
        /// 获取BaseGameRoot。
        /// </summary>
        public string GetBaseGameRoot(LauncherConfig config)
        {
            return _configManager.GetBaseGameRoot(config);
        }

        /// <summary>
        /// 获取BaseGameRoot。
        /// </summary>
        public string GetBaseGameRoot(LauncherConfig config, UserSettings settings)
        {
            return _configManager.GetBaseGameRoot(config, settings);
        }

        /// <summary>
        /// 尝试变更GameRoot。
        /// </summary>
        public bool TryChangeGameRoot(
            LauncherConfig config,
            UserSettings settings,
            string targetRoot,
            bool moveCurrentFiles,
            out string newRoot,
            out string error)
        {
            // Both outs start empty so callers can read them on every return path, success or
            // failure.
            newRoot = string.Empty;
            error = string.Empty;

            if (settings == null)
            {
                error = "用户设置对象为空";
                return false;
            }

            string normalizedTargetRoot;
            if (!TryNormalizeDirectory(targetRoot, out normalizedTargetRoot, out error))
            {
                return false;
            }

            // The current root comes from ConfigManager and the desired one is built here. The
            // comparison below ignores case, so a change only in letter case counts as no move.
            string currentRoot = _configManager.GetGameRoot(config, settings);
            // With target D:\Games and ActiveProfileKey "main", desiredRoot is D:\Games\main,
            // while the value saved below is D:\Games without the profile part.
            string desiredRoot = AppendProfileDirectory(normalizedTargetRoot, settings);

            if (string.Equals(currentRoot, desiredRoot, StringComparison.OrdinalIgnoreCase))
            {
                // Same folder: nothing on disk changes, and only the setting is written again.
                if (!_configManager.TrySaveGameRootSetting(settings, normalizedTargetRoot, out error))
                {
                    return false;
                }

                newRoot = desiredRoot;
                return true;
            }

            // Moving or creating first and saving afterwards means a failed move leaves the stored
            // root unchanged, so the setting keeps pointing where the files still are.
            if (moveCurrentFiles)
            {
                if (!TryMoveDirectoryContents(currentRoot, desiredRoot, out error))
                {
                    return false;
                }
            }
            else if (!Directory.Exists(desiredRoot))
            {
                // Without a move the target only has to exist; its contents are not checked, so
                // files already there are used as they are.
                try
                {
                    Directory.CreateDirectory(desiredRoot);
                }
                catch (Exception ex)
                {
                    error = "创建目录失败: " + ex.Message;
                    return false;
                }
            }

            if (!_configManager.TrySaveGameRootSetting(settings, normalizedTargetRoot, out error))
            {
                return false;
            }

            newRoot = desiredRoot;
            Logger.Info("游戏目录已更新: " + newRoot + ", moveCurrentFiles=" + moveCurrentFiles);
            return true;
        }

        /// <summary>
        /// Trims whitespace and then any surrounding double quotes, such as those left by a pasted
        /// path, and expands the result with Path.GetFullPath. A relative input therefore resolves
        /// against the process's current directory. Path errors become an error message instead of
        /// an exception.
        /// </summary>
        internal static bool TryNormalizeDirectory(string path, out string normalized, out string error)
        {
            normalized = string.Empty;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(path))
            {
                error = "目标目录不能为空";
                return false;
            }

            try
            {
                string trimmed = path.Trim().Trim('"');
                normalized = Path.GetFullPath(trimmed);
                return true;
            }
            catch (Exception ex)
            {
                error = "目录路径无效: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Gives each profile its own subfolder of the base root. Characters invalid in file names
        /// become '_', so key "a/b" gives baseRoot\a_b. A null settings object or a blank key
        /// returns the base root unchanged.
        /// </summary>
        private static string AppendProfileDirectory(string baseRoot, UserSettings settings)
        {
            string profileKey = settings == null ? string.Empty : settings.ActiveProfileKey;
            if (string.IsNullOrWhiteSpace(profileKey))
            {
                return baseRoot;
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char invalidChar in invalidChars)
            {
                profileKey = profileKey.Replace(invalidChar, '_');
            }

            // Trimming happens after the replacement, so leading or trailing spaces in the key do
            // not reach the folder name.
            return Path.Combine(baseRoot, profileKey.Trim());
        }

        /// <summary>
        /// Moves the children of sourceRoot into targetRoot rather than renaming sourceRoot itself,
        /// so the target may already exist. A missing source counts as success once the target
        /// folder exists. Any exception is turned into the error text and logged.
        /// </summary>
        private static bool TryMoveDirectoryContents(string sourceRoot, string targetRoot, out string error)
        {
            error = string.Empty;
            try
            {
                string normalizedSource = Path.GetFullPath(sourceRoot);
                string normalizedTarget = Path.GetFullPath(targetRoot);
                if (string.Equals(normalizedSource, normalizedTarget, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // A target inside the source would itself be one of the entries being moved, so it
                // is rejected. Equal paths were already handled just above.
                if (IsChildDirectory(normalizedTarget, normalizedSource))
                {
                    error = "目标目录不能位于当前目录的子目录中";
                    return false;
                }

                if (!Directory.Exists(normalizedTarget))
                {
                    Directory.CreateDirectory(normalizedTarget);
                }

                if (!Directory.Exists(normalizedSource))
                {
                    return true;
                }

                string[] entries = Directory.GetFileSystemEntries(normalizedSource);
                foreach (string entry in entries)
                {
                    string name = Path.GetFileName(entry);
                    string destination = Path.Combine(normalizedTarget, name);
                    // The clash check runs per entry inside the loop, so entries moved before a
                    // clash stay in the target when the method returns false.
                    if (File.Exists(destination) || Directory.Exists(destination))
                    {
                        error = "目标目录存在同名文件或目录: " + destination;
                        return false;
                    }

                    if (File.Exists(entry))
                    {
                        MoveFile(entry, destination);
                    }
                    else if (Directory.Exists(entry))
                    {
                        MoveDirectory(entry, destination);
                    }
                }

                try
                {
                    // The old root is removed only when it is empty, and without recursion. A
                    // failed delete is logged and does not fail the move.
                    if (Directory.Exists(normalizedSource)
                        && Directory.GetFileSystemEntries(normalizedSource).Length == 0)
                    {
                        Directory.Delete(normalizedSource, false);
                    }
                }
                catch (Exception deleteEx)
                {
                    Logger.Warn("删除空目录失败: " + normalizedSource + ", Error=" + deleteEx.Message);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "移动目录失败: " + ex.Message;
                Logger.Error(error, ex);
                return false;
            }
        }

        /// <summary>
        /// Tries a rename first. On IOException it copies and only then deletes the source, so the
        /// source is kept if the copy throws.
        /// </summary>
        private static void MoveFile(string source, string destination)
        {
            try
            {
                File.Move(source, destination);
            }
            catch (IOException)
            {
                File.Copy(source, destination);
                File.Delete(source);
            }
        }

        /// <summary>
        /// Directory.Move throws IOException when, for example, source and destination are on
        /// different volumes. The fallback copies the whole tree before deleting the source
        /// recursively.
        /// </summary>
        private static void MoveDirectory(string source, string destination)
        {
            try
            {
                Directory.Move(source, destination);
            }
            catch (IOException)
            {
                CopyDirectory(source, destination);
                Directory.Delete(source, true);
            }
        }

        /// <summary>
        /// Recursively copies files and subfolders. File.Copy is called without overwrite, so an
        /// existing file at the destination throws, and the catch in TryMoveDirectoryContents turns
        /// that into an error.
        /// </summary>
        private static void CopyDirectory(string source, string destination)
        {
            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
            }

            string[] files = Directory.GetFiles(source);
            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                string destFile = Path.Combine(destination, name);
                File.Copy(file, destFile);
            }

            string[] dirs = Directory.GetDirectories(source);
            foreach (string dir in dirs)
            {
                string name = Path.GetFileName(dir);
                string destDir = Path.Combine(destination, name);
                CopyDirectory(dir, destDir);
            }
        }

        /// <summary>
        /// The trailing separator added by NormalizeForCompare keeps sibling names from matching.
        /// Root D:\A becomes D:\A\, so D:\AB\ is not a child but D:\A\B\ is; equal paths return
        /// false.
        /// </summary>
        private static bool IsChildDirectory(string candidatePath, string rootPath)
        {
            string normalizedCandidate = NormalizeForCompare(candidatePath);
            string normalizedRoot = NormalizeForCompare(rootPath);
            if (string.Equals(normalizedCandidate, normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return normalizedCandidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeForCompare(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
    }
}
