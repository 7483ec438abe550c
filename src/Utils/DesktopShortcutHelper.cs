using System;
using System.IO;
using System.Text;

namespace GameLauncher.Utils
{
    /// <summary>
    /// Desktop shortcut to this launcher, written as an Internet Shortcut (.url) text file so no COM
    /// is needed. The name comes from the executable. Neither method throws.
    /// </summary>
    public static class DesktopShortcutHelper
    {
        /// <summary>
        /// Creates or refreshes the shortcut on the user's request.
        /// </summary>
        public static bool TryEnsureShortcut(out string createdPath, out string error)
        {
            return TryWriteShortcut(true, out createdPath, out error);
        }

        /// <summary>
        /// Runs on every start: only a packaged (MSIX) launcher gets a shortcut, and only when it is
        /// missing. Unpackaged there is nothing to do, which counts as success with an empty path.
        /// </summary>
        public static bool TryEnsurePackagedShortcut(out string shortcutPath, out string error)
        {
            if (!AppPaths.IsPackaged)
            {
                shortcutPath = string.Empty;
                error = string.Empty;
                return true;
            }

            return TryWriteShortcut(false, out shortcutPath, out error);
        }

        private static bool TryWriteShortcut(bool overwrite, out string shortcutPath, out string error)
        {
            shortcutPath = string.Empty;
            error = string.Empty;
            try
            {
                string exePath = typeof(DesktopShortcutHelper).Assembly.Location;

                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrWhiteSpace(desktop))
                {
                    error = "无法获取桌面目录";
                    return false;
                }

                Directory.CreateDirectory(desktop);
                shortcutPath = Path.Combine(desktop, Path.GetFileNameWithoutExtension(exePath) + ".url");
                if (!overwrite && File.Exists(shortcutPath))
                {
                    return true;
                }

                string text = "[InternetShortcut]\r\n"
                    + "URL=" + new Uri(exePath).AbsoluteUri + "\r\n"
                    + "IconFile=" + exePath + "\r\n"
                    + "IconIndex=0\r\n";
                File.WriteAllText(shortcutPath, text, new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
