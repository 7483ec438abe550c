/*
 * Finds the local client version and compares dotted version strings. The local version comes from
 * version.txt in the game root. When that file is missing, empty or unreadable, the MD5 of the
 * config entry marked as the version file is looked up in the config's version history, and a
 * version found there is written back to version.txt. "0" stands for an unknown version
 * throughout, and comparisons treat missing or non-numeric parts as zero.
 */
using System;
using System.IO;
using System.Linq;
using GameLauncher.Models;
using GameLauncher.Utils;

namespace GameLauncher.Core
{
    /// <summary>
    /// Reads and compares launcher version.
    /// </summary>
    public sealed class VersionManager
    {
        private const string VersionFileName = "version.txt";

        public string GetLocalVersion(LauncherConfig config, string gameRoot)
        {
            // version.txt in the game root takes priority; its trimmed text is returned as-is,
            // without checking that it parses as a version.
            var resolved = Path.Combine(gameRoot, VersionFileName);

            if (File.Exists(resolved))
            {
                try
                {
                    var value = File.ReadAllText(resolved).Trim();
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
                catch
                {
                }
            }

            // A version found by hash is saved to version.txt, so later calls read the file and
            // skip hashing. The "0" result is never written.
            var localByMd5 = GetLocalVersionByMd5(config, gameRoot);
            if (localByMd5 != "0")
            {
                WriteLocalVersion(gameRoot, localByMd5);
            }

            return localByMd5;
        }

        /// <summary>
        /// Blank arguments are ignored and write errors are swallowed, so a failed write just
        /// leaves the version to be detected again later.
        /// </summary>
        public void WriteLocalVersion(string gameRoot, string version)
        {
            if (string.IsNullOrEmpty(gameRoot) || string.IsNullOrEmpty(version))
            {
                return;
            }

            try
            {
                if (!Directory.Exists(gameRoot))
                {
                    Directory.CreateDirectory(gameRoot);
                }

                File.WriteAllText(Path.Combine(gameRoot, VersionFileName), version);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the first entry flagged IsVersion. VersionHistory maps that file's MD5 to a version
        /// string, and any missing piece or unknown hash yields "0".
        /// </summary>
        private string GetLocalVersionByMd5(LauncherConfig config, string gameRoot)
        {
            if (config == null || config.UpdateFiles == null || config.UpdateFiles.Count == 0)
            {
                return "0";
            }

            var versionItem = config.UpdateFiles.FirstOrDefault(item => item.IsVersion);

            if (versionItem == null || string.IsNullOrEmpty(versionItem.Path))
            {
                return "0";
            }

            string localVersionPath;
            if (!PathHelper.TryCombineGamePath(gameRoot, versionItem.Path, out localVersionPath))
            {
                return "0";
            }

            var localMd5 = HashHelper.CalculateFileMd5(localVersionPath);
            if (string.IsNullOrEmpty(localMd5))
            {
                return "0";
            }

            if (config.VersionHistory != null)
            {
                string version;
                if (config.VersionHistory.TryGetValue(localMd5, out version))
                {
                    return version;
                }
            }

            return "0";
        }

        /// <summary>
        /// An empty remote version never asks for an update; otherwise it is true only when the
        /// local version compares lower.
        /// </summary>
        public bool NeedUpdate(string localVersion, string remoteVersion)
        {
            if (string.IsNullOrEmpty(remoteVersion))
            {
                return false;
            }

            return CompareVersions(localVersion, remoteVersion) < 0;
        }

        /// <summary>
        /// An empty minimum means no minimum; otherwise it is true only when the local version is
        /// below it.
        /// </summary>
        public bool IsTooOld(string localVersion, string minVersion)
        {
            if (string.IsNullOrEmpty(minVersion))
            {
                return false;
            }

            return CompareVersions(localVersion, minVersion) < 0;
        }

        public int CompareVersions(string left, string right)
        {
            var l = ParseVersionParts(left);
            var r = ParseVersionParts(right);
            var max = Math.Max(l.Length, r.Length);

            for (var i = 0; i < max; i++)
            {
                var lv = i < l.Length ? l[i] : 0;
                var rv = i < r.Length ? r[i] : 0;
                if (lv < rv)
                {
                    return -1;
                }

                if (lv > rv)
                {
                    return 1;
                }
            }

            return 0;
        }

        private static int[] ParseVersionParts(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return new[] { 0 };
            }

            // Dots, hyphens and underscores all separate parts. Non-numeric parts become 0, so
            // "1.2-beta" parses as 1, 2, 0 and equals "1.2".
            var parts = version.Split(new[] { '.', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return new[] { 0 };
            }

            var nums = new int[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], out nums[i]))
                {
                    nums[i] = 0;
                }
            }

            return nums;
        }
    }
}
