using System;
using System.IO;
using GameLauncher.Utils;

namespace GameLauncher.Core
{
    internal static class LegacyCacheCleaner
    {
        /// <summary>
        /// Order is child before parent. Each entry's files are removed recursively, so later
        /// entries find fewer files.
        /// </summary>
        private static readonly string[] LegacyCacheDirectories = new string[]
        {
            @"Unity\WebPlayer\Cache\fenrariaCP_gofire",
            @"Unity\WebPlayer\Cache\Shared",
            @"Unity\WebPlayer\Cache"
        };

        private const string FenrariaCacheDirectory = @"Unity\WebPlayer\Cache\fenrariaCP_gofire";

        /// <summary>
        /// First clears files in every listed directory, then removes the fenraria directory tree
        /// itself. The parent Cache directories are left in place, emptied of files.
        /// </summary>
        public static void ClearUnityWebPlayerCache()
        {
            string localLowDir = GetLocalLowDirectory();
            if (string.IsNullOrWhiteSpace(localLowDir))
            {
                Logger.Warn("清理历史缓存: 未找到 LocalLow 目录");
                return;
            }

            for (int i = 0; i < LegacyCacheDirectories.Length; i++)
            {
                // Failures on individual files are only logged, so one locked file does not stop
                // the rest.
                DeleteFilesRecursive(Path.Combine(localLowDir, LegacyCacheDirectories[i]));
            }

            DeleteDirectoryTree(Path.Combine(localLowDir, FenrariaCacheDirectory));
        }

        private static string GetLocalLowDirectory()
        {
            // LocalLow is built from the user profile path because no SpecialFolder value covers
            // it. An empty profile path means nothing is cleaned.
            string userProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(userProfileDir))
            {
                return string.Empty;
            }

            return Path.Combine(userProfileDir, "AppData", "LocalLow");
        }

        private static void DeleteFilesRecursive(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return;
            }

            // A missing directory is skipped silently. GetFiles itself is not guarded, so an
            // access error while listing propagates to the caller.
            string[] files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    // Clearing read-only and other attributes first stops File.Delete from failing
                    // on read-only cache files.
                    File.SetAttributes(files[i], FileAttributes.Normal);
                    File.Delete(files[i]);
                }
                catch (Exception ex)
                {
                    Logger.Warn("清理历史缓存文件失败: " + files[i] + ", Error=" + ex.Message);
                }
            }

            Logger.Info("已清理历史缓存目录: " + directory);
        }

        /// <summary>
        /// Attributes are reset first because Directory.Delete with recursion fails on read-only
        /// files. Any failure is logged and the tree may be left partly deleted.
        /// </summary>
        private static void DeleteDirectoryTree(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return;
            }

            try
            {
                string[] files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    File.SetAttributes(files[i], FileAttributes.Normal);
                }

                Directory.Delete(directory, true);
                Logger.Info("已删除历史缓存目录: " + directory);
            }
            catch (Exception ex)
            {
                Logger.Warn("删除历史缓存目录失败: " + directory + ", Error=" + ex.Message);
            }
        }
    }
}
