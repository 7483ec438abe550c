using System;
using System.IO;
using GameLauncher.Utils;

namespace GameLauncher.Core
{
    /// <summary>
    /// Keeps the runtime game root in one canonical form: trimmed, unquoted, mapped through the
    /// redirected local-data mapping, absolute, without a trailing separator, and existing on disk.
    /// </summary>
    public static class GameRootRuntime
    {
        /// <summary>
        /// A blank root, or one that cannot be normalised or created, is replaced by the fallback's
        /// root; when that fails too the input comes back unchanged. Never throws.
        /// </summary>
        public static string NormalizeAndEnsure(string gameRoot, Func<string> fallback, string reason)
        {
            string normalized;
            if (!TryNormalizeAndCreate(gameRoot, out normalized))
            {
                string fallbackRoot = null;
                try
                {
                    fallbackRoot = fallback == null ? null : fallback();
                }
                catch (Exception ex)
                {
                    Logger.Warn("获取备用游戏目录失败: " + ex.Message);
                }

                if (!TryNormalizeAndCreate(fallbackRoot, out normalized))
                {
                    return gameRoot;
                }
            }

            if (!string.Equals(normalized, gameRoot, StringComparison.Ordinal))
            {
                Logger.Info("游戏目录已规范化: " + (gameRoot ?? string.Empty) + " -> " + normalized + " (" + reason + ")");
            }

            return normalized;
        }

        private static bool TryNormalizeAndCreate(string gameRoot, out string normalized)
        {
            normalized = string.Empty;
            string fullPath;
            string error;
            if (string.IsNullOrWhiteSpace(gameRoot)
                || !GameLocationManager.TryNormalizeDirectory(AppPaths.MapRedirectedLocalAppDataPath(gameRoot.Trim().Trim('"')), out fullPath, out error))
            {
                return false;
            }

            try
            {
                string root = Path.GetPathRoot(fullPath);
                normalized = fullPath.Length > root.Length ? fullPath.TrimEnd('\\', '/') : fullPath;
                Directory.CreateDirectory(normalized);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("创建游戏目录失败: " + normalized + ", " + ex.Message);
                normalized = string.Empty;
                return false;
            }
        }
    }
}
