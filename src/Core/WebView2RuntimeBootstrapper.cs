/*
 * Detects the WebView2 Runtime through its EdgeUpdate registry entries and installs it on request.
 * Installation prefers a bundled installer in the Tools folder next to the application; otherwise
 * it downloads one to a temp folder. The installer runs visibly, and after it exits the registry
 * is polled for about 30 seconds until a version appears. TryInstallRuntime reports errors through
 * an out string rather than throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GameLauncher.Utils;
using Microsoft.Win32;

namespace GameLauncher.Core
{
    internal static class WebView2RuntimeBootstrapper
    {
        private const string RuntimeClientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private const string RuntimeDownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        private static readonly string[] ToolsInstallerFileNames =
        {
            "MicrosoftEdgeWebview2Setup.exe",
            "MicrosoftEdgeWebView2RuntimeInstallerX64.exe"
        };

        /// <summary>
        /// Checked in order: the plain path, then its WOW6432Node counterpart.
        /// </summary>
        private static readonly string[] RuntimeRegistryPaths =
        {
            "SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\" + RuntimeClientGuid,
            "SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\" + RuntimeClientGuid
        };

        /// <summary>
        /// Checks machine-wide entries before per-user ones; on success version holds the trimmed
        /// pv value, and otherwise it is empty.
        /// </summary>
        public static bool TryGetInstalledVersion(out string version)
        {
            version = string.Empty;
            if (TryReadVersionFromRegistry(Registry.LocalMachine, out version))
            {
                return true;
            }

            if (TryReadVersionFromRegistry(Registry.CurrentUser, out version))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A bundled installer is run and never deleted. A downloaded one is deleted before the
        /// download, so an old file is never reused, and again in finally whether the install
        /// succeeds or fails.
        /// </summary>
        public static bool TryInstallRuntime(out string error)
        {
            error = string.Empty;
            string toolsInstallerPath;
            if (TryGetToolsInstallerPath(out toolsInstallerPath))
            {
                try
                {
                    Logger.Info("检测到 Tools 目录安装包，使用本地安装器: " + toolsInstallerPath);
                    return RunInstallerAndVerify(toolsInstallerPath, out error);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    Logger.Error("执行 Tools 目录安装器失败", ex);
                    return false;
                }
            }

            var installerPath = GetTempInstallerPath();
            try
            {
                CleanupInstallerFile(installerPath);
                DownloadInstaller(installerPath);
                return RunInstallerAndVerify(installerPath, out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Logger.Error("安装 WebView2 Runtime 异常", ex);
                return false;
            }
            finally
            {
                CleanupInstallerFile(installerPath);
            }
        }

        /// <summary>
        /// Returns the first name in ToolsInstallerFileNames that exists, in array order.
        /// </summary>
        private static bool TryGetToolsInstallerPath(out string installerPath)
        {
            installerPath = string.Empty;
            var toolsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools");
            foreach (var fileName in ToolsInstallerFileNames)
            {
                var candidate = Path.Combine(toolsDir, fileName);
                if (File.Exists(candidate))
                {
                    installerPath = candidate;
                    return true;
                }
            }

            return false;
        }

        private static bool TryReadVersionFromRegistry(RegistryKey root, out string version)
        {
            version = string.Empty;
            foreach (var path in RuntimeRegistryPaths)
            {
                using (var key = root.OpenSubKey(path, false))
                {
                    if (key == null)
                    {
                        continue;
                    }

                    // A key with an empty or missing pv value counts as not installed, and the
                    // next path is tried.
                    var value = key.GetValue("pv", string.Empty) as string;
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    version = value.Trim();
                    return true;
                }
            }

            return false;
        }

        private static string GetTempInstallerPath()
        {
            var dir = Path.Combine(Path.GetTempPath(), "GameLauncher");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            return Path.Combine(dir, "MicrosoftEdgeWebview2Setup.exe");
        }

        /// <summary>
        /// Delete failures are only logged, so cleanup in finally cannot replace the install result
        /// with an exception.
        /// </summary>
        private static void CleanupInstallerFile(string installerPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(installerPath) && File.Exists(installerPath))
                {
                    File.Delete(installerPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("清理安装包失败: " + installerPath, ex);
            }
        }

        private static void DownloadInstaller(string installerPath)
        {
            Logger.Info("开始下载 WebView2 Runtime 安装包: " + RuntimeDownloadUrl);
            var lastLogUtc = DateTime.MinValue;
            // Logs at most once per second, and the first call always logs because lastLogUtc
            // starts at MinValue. Example: 5242880 of 10485760 bytes logs 50.0%. With an unknown
            // total, only the byte count is logged.
            HttpHelper.DownloadFile(RuntimeDownloadUrl, installerPath, info =>
            {
                if ((DateTime.UtcNow - lastLogUtc).TotalSeconds < 1d)
                {
                    return;
                }

                lastLogUtc = DateTime.UtcNow;
                if (info.TotalBytes > 0L)
                {
                    var percent = info.DownloadedBytes * 100d / info.TotalBytes;
                    Logger.Info(string.Format("WebView2 安装包下载进度: {0:F1}% ({1}/{2} bytes)", percent, info.DownloadedBytes, info.TotalBytes));
                    return;
                }

                Logger.Info("WebView2 安装包下载中: " + info.DownloadedBytes.ToString() + " bytes");
            });

            // A download that finishes without creating the file becomes an exception, which
            // TryInstallRuntime catches.
            if (!File.Exists(installerPath))
            {
                throw new FileNotFoundException("安装包下载完成但文件不存在", installerPath);
            }
        }

        /// <summary>
        /// Runs the installer through the shell with /install /norestart, waits up to 300000 ms
        /// (five minutes), and kills it on timeout. Exit codes 0 and 3010 pass, and then the
        /// registry is checked once a second for up to 30 tries.
        /// </summary>
        private static bool RunInstallerAndVerify(string installerPath, out string error)
        {
            error = string.Empty;
            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/install /norestart",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Normal
            };
            Logger.Info("启动可见 WebView2 Runtime 安装程序: " + installerPath);

            using (var process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    error = "无法启动安装程序";
                    return false;
                }

                if (!process.WaitForExit(300000))
                {
                    try
                    {
                        // A failed kill is ignored, for example when the process exits just after
                        // the wait times out.
                        process.Kill();
                    }
                    catch
                    {
                    }

                    error = "安装超时(超过 5 分钟)";
                    return false;
                }

                var exitCode = process.ExitCode;
                Logger.Info("WebView2 Runtime 安装程序退出, ExitCode=" + exitCode.ToString());
                if (exitCode != 0 && exitCode != 3010)
                {
                    error = "安装程序退出码异常: " + exitCode.ToString();
                    return false;
                }
            }

            // A clean exit alone does not count as success; an installed version must also appear
            // in the registry.
            for (var attempt = 0; attempt < 30; attempt++)
            {
                string version;
                if (TryGetInstalledVersion(out version))
                {
                    Logger.Info("WebView2 Runtime 已安装, Version=" + version);
                    return true;
                }

                Thread.Sleep(1000);
            }

            error = "安装结束后仍未检测到 WebView2 Runtime";
            return false;
        }
    }
}
