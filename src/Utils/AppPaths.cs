using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GameLauncher.Utils
{
    /// <summary>
    /// Well-known launcher folders. The install folder may be read-only (MSIX), so everything the
    /// launcher writes lives under the per-user LocalApplicationData\GameLauncher root. The getters
    /// never create folders, never throw and never log: the logger itself depends on them.
    /// </summary>
    public static class AppPaths
    {
        private const string AppFolderName = "GameLauncher";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFamilyName(ref int packageFamilyNameLength, StringBuilder packageFamilyName);

        public static string InstallDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// Same folder that XhPaySimulatorDiscovery resolves by default.
        /// </summary>
        public static string LocalAppDataRoot
        {
            get { return Path.Combine(LocalApplicationData, AppFolderName); }
        }

        /// <summary>
        /// Under MSIX, writes to %LOCALAPPDATA%\X land in
        /// %LOCALAPPDATA%\Packages\&lt;family&gt;\LocalCache\Local\X; unpackaged, this is
        /// LocalApplicationData itself.
        /// </summary>
        public static string RedirectedLocalAppDataRoot
        {
            get
            {
                string familyName = GetPackageFamilyName();
                if (string.IsNullOrEmpty(familyName))
                {
                    return LocalApplicationData;
                }

                return Path.Combine(LocalApplicationData, "Packages", familyName, "LocalCache", "Local");
            }
        }

        public static string DataDirectory
        {
            get { return Path.Combine(LocalAppDataRoot, "Data"); }
        }

        public static string ConfigDirectory
        {
            get { return Path.Combine(LocalAppDataRoot, "Config"); }
        }

        public static string LogsDirectory
        {
            get { return Path.Combine(LocalAppDataRoot, "Logs"); }
        }

        public static string WebView2Directory
        {
            get { return Path.Combine(LocalAppDataRoot, "WebView2"); }
        }

        public static string DefaultGameRoot
        {
            get { return Path.Combine(LocalAppDataRoot, "Game"); }
        }

        internal static bool IsPackaged
        {
            get { return !string.IsNullOrEmpty(GetPackageFamilyName()); }
        }

        /// <summary>
        /// Rewrites a rooted path under LocalApplicationData to the redirected root when the process
        /// is packaged. Null, empty, relative and already mapped paths come back as given.
        /// </summary>
        public static string MapRedirectedLocalAppDataPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path))
                {
                    return path;
                }

                string localData = LocalApplicationData;
                string redirected = RedirectedLocalAppDataRoot;
                if (string.IsNullOrEmpty(localData) || string.Equals(localData, redirected, StringComparison.OrdinalIgnoreCase)
                    || IsSameOrUnder(path, redirected) || !IsSameOrUnder(path, localData))
                {
                    return path;
                }

                string relative = path.Substring(localData.Length).TrimStart('\\', '/');
                return relative.Length == 0 ? redirected : Path.Combine(redirected, relative);
            }
            catch
            {
                return path;
            }
        }

        private static string LocalApplicationData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        private static bool IsSameOrUnder(string path, string root)
        {
            string trimmedRoot = root.TrimEnd('\\', '/');
            if (!path.StartsWith(trimmedRoot, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return path.Length == trimmedRoot.Length || path[trimmedRoot.Length] == '\\' || path[trimmedRoot.Length] == '/';
        }

        /// <summary>
        /// Empty when the process has no package identity, or when the call fails for any reason
        /// (an older Windows, or no kernel32 at all).
        /// </summary>
        private static string GetPackageFamilyName()
        {
            try
            {
                int length = 0;
                // ERROR_INSUFFICIENT_BUFFER (122) is the only answer that means "packaged".
                if (GetCurrentPackageFamilyName(ref length, null) != 122 || length <= 0)
                {
                    return string.Empty;
                }

                var buffer = new StringBuilder(length);
                return GetCurrentPackageFamilyName(ref length, buffer) == 0 ? buffer.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
