/*
 * Starts the launcher process. It sets DPI awareness, kills other running copies of the same
 * executable and takes a machine-wide named mutex, then starts logging, loads server profiles and
 * checks the game root before choosing which of three launcher windows to open. The UI mode falls
 * back to "Mini" if resolving it throws, and "WebView" becomes "Mini" when the WebView2 runtime
 * can neither be found nor repaired. Each window type is cached in a static field, and the
 * GetOrCreate, Register and Unregister methods keep those fields pointing at a live form so the
 * Show methods can switch windows. When Application.Run returns, the finally block clears the
 * fields, sets the exit flag and releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using GameLauncher.Core;
using GameLauncher.Forms;
using GameLauncher.Models;
using GameLauncher.Utils;
using Microsoft.Win32;

namespace GameLauncher
{
    internal static class Program
    {
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so launchers in
        /// different logon sessions also exclude each other.
        /// </summary>
        private const string SingleInstanceMutexName = @"Global\GameLauncher_Fx40_Mutex";
        /// <summary>
        /// Key under HKEY_CURRENT_USER and the value name that TryGetQqHallDirectory reads; the
        /// copy target is QqHallLauncherSubDirectory under the directory it holds.
        /// </summary>
        private const string QqHallDirectoryRegistryPath = @"Software\Tencent\QQGame\SYS";
        private const string QqHallDirectoryRegistryValueName = "MiniGamesDirectory";
        private const string QqHallLauncherSubDirectory = "qldy";
        /// <summary>
        /// Held for the whole process lifetime; null after a failed acquisition or after Main's
        /// finally block releases it.
        /// </summary>
        private static Mutex _mutex;
        /// <summary>
        /// One cached instance per window type; replaced when disposed, cleared by the matching
        /// Unregister method and on exit.
        /// </summary>
        private static MainForm _mainFormInstance;
        private static WebLauncherForm _webLauncherFormInstance;
        private static MiniLauncherForm _miniLauncherFormInstance;
        /// <summary>
        /// Set by RequestLauncherExit or by Main's finally block and never reset, so a second exit
        /// request does nothing.
        /// </summary>
        private static bool _launcherExitRequested;
        /// <summary>
        /// Counts matching first-chance exceptions so that only the first 20 are logged.
        /// </summary>
        private static int _webExtensionsArgumentExceptionLogCount;
        /// <summary>
        /// The Win32 DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 pseudo-handle, passed to
        /// SetProcessDpiAwarenessContext.
        /// </summary>
        private static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new IntPtr(-4);

        /// <summary>
        /// Older system-wide DPI call, used only when the per-monitor context cannot be set.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Can return false, or throw EntryPointNotFoundException where user32 lacks the export;
        /// ConfigureDpiAwareness handles both cases.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [STAThread]
        static void Main()
        {
            // DPI awareness has to be set before any window, including the message boxes below, is
            // created.
            ConfigureDpiAwareness();

            // Runs before the mutex is taken so that an older copy still holding it is killed
            // first. Its messages are collected here and logged later because Logger is not
            // initialized yet.
            List<string> previousInstanceActions = TerminatePreviousInstances();

            string mutexError;
            // Waits up to 8 seconds. Returning here ends the process without writing any log,
            // since logging starts only afterwards.
            if (!TryAcquireSingleInstanceMutex(out mutexError))
            {
                MessageBox.Show("无法获取单实例锁: " + mutexError, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Logger.Initialize(AppPaths.InstallDirectory);
            // Attached only after Logger.Initialize because the handler writes through Logger.
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomainOnFirstChanceException;
            Logger.Info("========== Launcher Start ==========");
            Logger.Info("当前进程 PID=" + Process.GetCurrentProcess().Id + ", 工作目录=" + AppPaths.InstallDirectory);
            // Failures here are only logged; startup continues either way.
            EnsurePackagedDesktopShortcut();
            if (previousInstanceActions.Count == 0)
            {
                Logger.Info("未发现旧实例，继续启动。");
            }
            else
            {
                foreach (string action in previousInstanceActions)
                {
                    Logger.Warn(action);
                }
            }

            // Returns false only when the user agreed to copy into the hall directory and the copy
            // succeeded; the launcher then exits so it can be started from the new location.
            if (!EnsureQqHallInstallLayoutIfNeeded())
            {
                return;
            }

            try
            {
                Logger.Info("正在加载服务器配置...");
                // A failure here ends startup after showing the error, before any form exists.
                ServerProfileManager.Instance.Initialize();
                Logger.Info("服务器配置加载完成: ActiveProfile=" + ServerProfileManager.Instance.ActiveProfileKey);
            }
            catch (Exception ex)
            {
                Logger.Error("加载服务器配置失败", ex);
                MessageBox.Show("加载服务器配置失败: " + ex.Message, "配置错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Only checks or creates the default directory when the GameRoot app setting is empty;
            // its failures are logged and ignored.
            EnsureInitialGameRootSetting();
            string uiMode = ResolveInitialUiMode();
            Logger.Info("UI 模式: " + uiMode);

            // The runtime check, and any install it triggers, runs only for WebView mode because
            // of the short-circuit &&.
            if (string.Equals(uiMode, "WebView", StringComparison.OrdinalIgnoreCase) && !EnsureWebView2Runtime())
            {
                Logger.Warn("WebView2 Runtime 不可用，自动切换到 MiniLauncher");
                uiMode = "Mini";
            }

            Logger.Info("启动 UI...");
            // These Application settings must be applied before CreateInitialForm creates the
            // first form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to ApplicationOnThreadException instead of
            // ending the process, so the launcher keeps running after the error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += ApplicationOnThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            try
            {
                Logger.Info("调用 Application.Run，创建初始窗体...");
                // Blocks until the initial form closes. Closing that form ends the message loop
                // even if another launcher window is still shown.
                Application.Run(CreateInitialForm(uiMode));
            }
            finally
            {
                Logger.Info("========== Launcher Exit ==========");
                // Makes LauncherExitRequested report true to any code that still runs during
                // shutdown.
                _launcherExitRequested = true;
                _mainFormInstance = null;
                _webLauncherFormInstance = null;
                _miniLauncherFormInstance = null;
                if (_mutex != null)
                {
                    // Errors from ReleaseMutex are ignored so that Close and the reset to null
                    // still run.
                    try { _mutex.ReleaseMutex(); } catch { }
                    _mutex.Close();
                    _mutex = null;
                }
            }
        }

        /// <summary>
        /// Tries per-monitor v2 awareness first. If that call returns false or throws for any
        /// reason, including a missing entry point, it falls back to SetProcessDPIAware, whose
        /// errors are swallowed as well.
        /// </summary>
        private static void ConfigureDpiAwareness()
        {
            try
            {
                if (SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2))
                {
                    return;
                }
            }
            catch (EntryPointNotFoundException)
            {
            }
            catch
            {
            }

            try
            {
                SetProcessDPIAware();
            }
            catch
            {
            }
        }

        /// <summary>
        /// True once RequestLauncherExit has run or Main's message loop has ended.
        /// </summary>
        internal static bool LauncherExitRequested
        {
            get { return _launcherExitRequested; }
        }

        /// <summary>
        /// Compares without regard to case: "WebView" gives the web form, "DebugWinForms" gives
        /// MainForm, and anything else, including null, gives the mini form.
        /// </summary>
        internal static Form CreateInitialForm(string uiMode)
        {
            if (string.Equals(uiMode, "WebView", StringComparison.OrdinalIgnoreCase))
            {
                return GetOrCreateWebLauncherForm();
            }
            if (string.Equals(uiMode, "DebugWinForms", StringComparison.OrdinalIgnoreCase))
            {
                return GetOrCreateMainForm();
            }
            return GetOrCreateMiniLauncherForm();
        }

        /// <summary>
        /// Creates a MainForm only when none is cached or the cached one is disposed; otherwise the
        /// same instance is returned on every call.
        /// </summary>
        internal static MainForm GetOrCreateMainForm()
        {
            if (_mainFormInstance == null || _mainFormInstance.IsDisposed)
            {
                _mainFormInstance = new MainForm();
            }
            return _mainFormInstance;
        }

        /// <summary>
        /// Same reuse rule as GetOrCreateMainForm, applied to the web launcher form.
        /// </summary>
        internal static WebLauncherForm GetOrCreateWebLauncherForm()
        {
            if (_webLauncherFormInstance == null || _webLauncherFormInstance.IsDisposed)
            {
                _webLauncherFormInstance = new WebLauncherForm();
            }
            return _webLauncherFormInstance;
        }

        /// <summary>
        /// Same reuse rule as GetOrCreateMainForm, applied to the mini launcher form.
        /// </summary>
        internal static MiniLauncherForm GetOrCreateMiniLauncherForm()
        {
            if (_miniLauncherFormInstance == null || _miniLauncherFormInstance.IsDisposed)
            {
                _miniLauncherFormInstance = new MiniLauncherForm();
            }
            return _miniLauncherFormInstance;
        }

        /// <summary>
        /// Lets a form created elsewhere become the cached instance; null or disposed forms are
        /// ignored and the current cache is kept.
        /// </summary>
        internal static void RegisterMainForm(MainForm form)
        {
            if (form != null && !form.IsDisposed)
            {
                _mainFormInstance = form;
            }
        }

        internal static void RegisterWebLauncherForm(WebLauncherForm form)
        {
            if (form != null && !form.IsDisposed)
            {
                _webLauncherFormInstance = form;
            }
        }

        internal static void RegisterMiniLauncherForm(MiniLauncherForm form)
        {
            if (form != null && !form.IsDisposed)
            {
                _miniLauncherFormInstance = form;
            }
        }

        /// <summary>
        /// Clears the cache only if it still holds this exact form, so a replaced form that closes
        /// late does not drop the newer instance.
        /// </summary>
        internal static void UnregisterMainForm(MainForm form)
        {
            if (ReferenceEquals(_mainFormInstance, form))
            {
                _mainFormInstance = null;
            }
        }

        internal static void UnregisterWebLauncherForm(WebLauncherForm form)
        {
            if (ReferenceEquals(_webLauncherFormInstance, form))
            {
                _webLauncherFormInstance = null;
            }
        }

        internal static void UnregisterMiniLauncherForm(MiniLauncherForm form)
        {
            if (ReferenceEquals(_miniLauncherFormInstance, form))
            {
                _miniLauncherFormInstance = null;
            }
        }

        /// <summary>
        /// Shows the target before hiding the source, so a launcher window stays visible
        /// throughout; when source and target are the same form, nothing is hidden.
        /// </summary>
        internal static void ShowWebLauncherForm(Form source)
        {
            WebLauncherForm target = GetOrCreateWebLauncherForm();
            ShowAndActivate(target);
            HideIfDifferent(source, target);
        }

        internal static void ShowMainForm(Form source)
        {
            MainForm target = GetOrCreateMainForm();
            ShowAndActivate(target);
            HideIfDifferent(source, target);
        }

        internal static void ShowMiniLauncherForm(Form source)
        {
            MiniLauncherForm target = GetOrCreateMiniLauncherForm();
            ShowAndActivate(target);
            HideIfDifferent(source, target);
        }

        /// <summary>
        /// The flag is set before any Close call, so form-closing handlers that call back in return
        /// at once. The requester is skipped and left to close itself.
        /// </summary>
        internal static void RequestLauncherExit(Form requester)
        {
            if (_launcherExitRequested)
            {
                return;
            }

            _launcherExitRequested = true;
            CloseIfDifferent(_webLauncherFormInstance, requester);
            CloseIfDifferent(_mainFormInstance, requester);
            CloseIfDifferent(_miniLauncherFormInstance, requester);
        }

        /// <summary>
        /// Restores a minimized window to normal before Activate, so it comes to the front at its
        /// usual size.
        /// </summary>
        private static void ShowAndActivate(Form form)
        {
            if (form == null || form.IsDisposed)
            {
                return;
            }
            form.Show();
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }
            form.Activate();
        }

        private static void HideIfDifferent(Form source, Form target)
        {
            if (source == null || source.IsDisposed || ReferenceEquals(source, target))
            {
                return;
            }
            source.Hide();
        }

        /// <summary>
        /// Skips forms that are already disposing. Exceptions from Close are swallowed so that one
        /// failing form does not stop the others from closing.
        /// </summary>
        private static void CloseIfDifferent(Form form, Form requester)
        {
            if (form == null || form.IsDisposed || form.Disposing || ReferenceEquals(form, requester))
            {
                return;
            }
            try
            {
                form.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Empty, "1" or "true" in any case gives true; "0" or "false" gives false; anything else,
        /// such as "yes", also gives true.
        /// </summary>
        private static bool ShouldUseWebView()
        {
            string raw = ConfigurationManager.AppSettings["EnableWebView"];
            if (string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }

            raw = raw.Trim();
            if (string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(raw, "0", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bool parsed;
            if (bool.TryParse(raw, out parsed))
            {
                return parsed;
            }

            return true;
        }

        /// <summary>
        /// Delegates the choice to LauncherUiModeService, using the saved user settings and the
        /// LauncherDebugUiMode and EnableWebView app settings; any exception returns "Mini".
        /// </summary>
        private static string ResolveInitialUiMode()
        {
            try
            {
                Version windowsVersion = LauncherUiModeService.GetWindowsVersion();
                bool isWindows10OrGreater = LauncherUiModeService.IsWindows10OrGreater();
                // A null Windows version is logged as an empty string through string
                // concatenation.
                Logger.Info("系统版本: " + (windowsVersion == null ? null : windowsVersion.ToString()) + ", IsWindows10OrGreater=" + isWindows10OrGreater);
                ConfigManager configManager = new ConfigManager();
                UserSettings userSettings = configManager.LoadUserSettings();
                string resolvedMode = LauncherUiModeService.ResolveInitialMode(
                    userSettings,
                    ConfigurationManager.AppSettings["LauncherDebugUiMode"],
                    ConfigurationManager.AppSettings["EnableWebView"]);
                Logger.Info("启动界面偏好: " + (userSettings == null ? string.Empty : userSettings.PreferredLauncherUiMode) + ", ResolvedMode=" + resolvedMode);
                return resolvedMode;
            }
            catch (Exception ex)
            {
                Logger.Warn("解析启动界面模式失败，回退 MiniLauncher", ex);
                return "Mini";
            }
        }

        /// <summary>
        /// Same parsing as ShouldUseWebView, applied to DisableDPI: missing or unrecognized values
        /// count as true.
        /// </summary>
        private static bool ShouldDisableDPI()
        {
            string raw = ConfigurationManager.AppSettings["DisableDPI"];
            if (string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }

            raw = raw.Trim();
            if (string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(raw, "0", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            bool parsed;
            if (bool.TryParse(raw, out parsed))
            {
                return parsed;
            }

            return true;
        }

        /// <summary>
        /// Only reports on the default directory and creates it if needed; it writes no GameRoot
        /// value to configuration.
        /// </summary>
        private static void EnsureInitialGameRootSetting()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["GameRoot"]))
                {
                    return;
                }

                ConfigManager configManager = new ConfigManager();
                string defaultGameRoot = configManager.GetDefaultGameRoot();
                if (!Directory.Exists(defaultGameRoot))
                {
                    Directory.CreateDirectory(defaultGameRoot);
                    Logger.Info("首次启动未找到默认目录，已创建: " + defaultGameRoot);
                }
                else
                {
                    Logger.Info("首次启动检测到默认目录: " + defaultGameRoot);
                }

                Logger.Info("首次启动未配置 GameRoot，当前默认使用: " + defaultGameRoot);
            }
            catch (Exception ex)
            {
                Logger.Warn("首次游戏目录初始化失败", ex);
            }
        }

        /// <summary>
        /// A successful call with an empty shortcut path logs nothing. Failures and exceptions are
        /// logged as warnings and never stop startup.
        /// </summary>
        private static void EnsurePackagedDesktopShortcut()
        {
            try
            {
                string shortcutPath;
                string error;
                if (DesktopShortcutHelper.TryEnsurePackagedShortcut(out shortcutPath, out error))
                {
                    if (!string.IsNullOrWhiteSpace(shortcutPath))
                    {
                        Logger.Info("已确认 MSIX 桌面快捷方式: " + shortcutPath);
                    }
                    return;
                }

                Logger.Warn("创建 MSIX 桌面快捷方式失败: " + error);
            }
            catch (Exception ex)
            {
                Logger.Warn("创建 MSIX 桌面快捷方式异常", ex);
            }
        }

        /// <summary>
        /// Returns true to keep launching. The copy is offered only when there are no command-line
        /// arguments, the hall directory is found in the registry and the program is not already
        /// below it. Declining or a failed copy still continues, while a successful copy returns
        /// false so that Main exits.
        /// </summary>
        private static bool EnsureQqHallInstallLayoutIfNeeded()
        {
            if (HasExtraStartupArguments())
            {
                return true;
            }

            string hallDirectory;
            if (!TryGetQqHallDirectory(out hallDirectory))
            {
                return true;
            }

            string currentDirectory;
            try
            {
                currentDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch
            {
                return true;
            }

            // IsChildDirectory is false for equal paths, so a launcher sitting directly in the
            // hall directory still gets the prompt.
            if (IsChildDirectory(currentDirectory, hallDirectory))
            {
                return true;
            }

            string targetDirectory = Path.Combine(hallDirectory, QqHallLauncherSubDirectory);
            DialogResult result = MessageBox.Show(
                "检测到当前目录不在 QQ 大厅安装目录内。\n\n当前目录：" + currentDirectory + "\n大厅目录：" + hallDirectory + "\n目标目录：" + targetDirectory + "\n\n是否覆盖到大厅安装目录？",
                "安装目录确认",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return true;
            }

            try
            {
                string excludedSourcePath = string.Empty;
                // Example: with source C:\Hall and target C:\Hall\qldy, the target lies inside the
                // source tree, so it is excluded to keep the recursion out of the folder being
                // written.
                if (IsSameOrChildDirectory(targetDirectory, currentDirectory))
                {
                    excludedSourcePath = targetDirectory;
                }

                CopyDirectoryContents(currentDirectory, targetDirectory, excludedSourcePath);
                MessageBox.Show(
                    "文件已复制到 QQ 大厅目录：\n" + targetDirectory + "\n\n请从 QQ 大厅启动。",
                    "复制完成",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "复制到大厅安装目录失败：\n" + ex.Message,
                    "复制失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return true;
            }
        }

        /// <summary>
        /// Same checks and copy as EnsureQqHallInstallLayoutIfNeeded but with no argument check and
        /// no prompt. The message is returned for the caller to show, and the result is false with
        /// a reason when nothing was copied.
        /// </summary>
        internal static bool TryCopyToQqHallDirectory(out string message)
        {
            message = string.Empty;
            string hallDirectory;
            if (!TryGetQqHallDirectory(out hallDirectory))
            {
                message = "未检测到 QQ 大厅安装目录。";
                return false;
            }

            string currentDirectory;
            try
            {
                currentDirectory = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch
            {
                message = "无法获取当前程序目录。";
                return false;
            }

            if (IsChildDirectory(currentDirectory, hallDirectory))
            {
                message = "当前已在 QQ 大厅目录内，无需安装。";
                return false;
            }

            string targetDirectory = Path.Combine(hallDirectory, QqHallLauncherSubDirectory);
            try
            {
                string excludedSourcePath = string.Empty;
                if (IsSameOrChildDirectory(targetDirectory, currentDirectory))
                {
                    excludedSourcePath = targetDirectory;
                }

                CopyDirectoryContents(currentDirectory, targetDirectory, excludedSourcePath);
                message = "文件已复制到 QQ 大厅目录：\n" + targetDirectory + "\n\n请从 QQ 大厅启动。";
                return true;
            }
            catch (Exception ex)
            {
                message = "复制到大厅安装目录失败：\n" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The bootstrapper's registry lookup is only logged; the decision rests on
        /// TryGetWebView2BrowserVersion. If that fails, it installs once and checks again,
        /// returning false with an error dialog if either the install or the recheck fails.
        /// </summary>
        internal static bool EnsureWebView2Runtime()
        {
            string browserVersion;
            if (WebView2RuntimeBootstrapper.TryGetInstalledVersion(out browserVersion))
            {
                Logger.Info("检测到 WebView2 Runtime，Version=" + browserVersion);
            }
            else
            {
                Logger.Warn("未检测到 WebView2 Runtime 注册信息。");
            }

            string error;
            if (!TryGetWebView2BrowserVersion(out browserVersion, out error))
            {
                Logger.Warn("WebView2 Runtime 不可用，准备执行安装/修复。原因: " + error);
                MessageBox.Show(
                    "检测到 WebView2 Runtime 缺失或损坏，登录器将先执行安装/修复后继续启动。",
                    "依赖修复",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                string installError;
                if (!WebView2RuntimeBootstrapper.TryInstallRuntime(out installError))
                {
                    Logger.Error("WebView2 Runtime 安装失败: " + installError);
                    MessageBox.Show(
                        "WebView2 Runtime 安装失败，登录器无法继续启动。\n\n" + installError,
                        "安装失败",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return false;
                }

                if (!TryGetWebView2BrowserVersion(out browserVersion, out error))
                {
                    Logger.Error("WebView2 Runtime 安装完成后仍不可用: " + error);
                    MessageBox.Show(
                        "WebView2 Runtime 修复后仍不可用，登录器无法继续启动。\n\n" + error,
                        "依赖异常",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return false;
                }
            }

            Logger.Info("WebView2 Runtime 可用，BrowserVersion=" + browserVersion);
            return true;
        }

        private static bool TryGetWebView2BrowserVersion(out string browserVersion, out string error)
        {
            browserVersion = string.Empty;
            error = string.Empty;

            try
            {
                // Throws when no runtime can be found; the exception message becomes the error
                // text.
                browserVersion = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (string.IsNullOrWhiteSpace(browserVersion))
                {
                    error = "未检测到可用的浏览器版本。";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Logs the error and shows a dialog; under CatchException mode the application then keeps
        /// running.
        /// </summary>
        private static void ApplicationOnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Logger.Error("UI 线程异常: " + e.Exception);
            MessageBox.Show("程序发生错误: " + e.Exception.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Only logs the exception; it does not stop the process from terminating.
        /// </summary>
        private static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Error("未处理异常: " + e.ExceptionObject);
        }

        /// <summary>
        /// Runs for every exception thrown in the domain before any catch block, so it first
        /// filters to ArgumentException whose Source is System.Web.Extensions.
        /// </summary>
        private static void CurrentDomainOnFirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            ArgumentException argEx = e == null ? null : e.Exception as ArgumentException;
            if (argEx == null || !string.Equals(argEx.Source, "System.Web.Extensions", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Interlocked because first-chance events can arrive on any thread. The counter keeps
            // rising past 20, so the 21st and later matches stay silent.
            int current = Interlocked.Increment(ref _webExtensionsArgumentExceptionLogCount);
            if (current > 20)
            {
                return;
            }

            Logger.Warn("捕获 System.Web.Extensions 首次 ArgumentException（第 " + current + " 次，异常可能已被内部处理）: " + argEx);
        }

        /// <summary>
        /// Opens or creates the named mutex without initial ownership, then waits up to 8 seconds.
        /// AbandonedMutexException means the previous owner exited without releasing it; the wait
        /// still grants ownership, so this counts as success. On timeout or any other error the
        /// handle is closed and the field set back to null.
        /// </summary>
        private static bool TryAcquireSingleInstanceMutex(out string error)
        {
            error = string.Empty;
            try
            {
                _mutex = new Mutex(false, SingleInstanceMutexName);
                if (!_mutex.WaitOne(TimeSpan.FromSeconds(8), false))
                {
                    error = "等待互斥锁超时。";
                    _mutex.Close();
                    _mutex = null;
                    return false;
                }
                return true;
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                if (_mutex != null)
                {
                    _mutex.Close();
                    _mutex = null;
                }
                return false;
            }
        }

        /// <summary>
        /// Matches processes by name, skips the current one and any whose executable path differs,
        /// then kills each match and waits up to 8000 ms for it. It returns log lines instead of
        /// logging because Logger is not ready yet, and every Process object is disposed in
        /// finally.
        /// </summary>
        private static List<string> TerminatePreviousInstances()
        {
            List<string> actions = new List<string>();
            Process current = Process.GetCurrentProcess();
            string currentPath = GetProcessPath(current);

            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                try
                {
                    if (process.Id == current.Id)
                    {
                        continue;
                    }

                    string processPath = GetProcessPath(process);
                    if (!IsSameExecutable(currentPath, processPath))
                    {
                        continue;
                    }

                    actions.Add(string.Format("发现旧实例，准备结束: PID={0}, Path={1}", process.Id, processPath));
                    process.Kill();
                    if (process.WaitForExit(8000))
                    {
                        actions.Add("已结束旧实例: PID=" + process.Id);
                    }
                    else
                    {
                        actions.Add("结束旧实例超时: PID=" + process.Id);
                    }
                }
                catch (Exception ex)
                {
                    actions.Add("结束旧实例失败: PID=" + process.Id + ", Error=" + ex.Message);
                }
                finally
                {
                    process.Dispose();
                }
            }

            return actions;
        }

        /// <summary>
        /// The first element of GetCommandLineArgs is the program itself, so a length above 1 means
        /// at least one real argument.
        /// </summary>
        private static bool HasExtraStartupArguments()
        {
            string[] args = Environment.GetCommandLineArgs();
            return args != null && args.Length > 1;
        }

        /// <summary>
        /// Returns false when the key or value is missing, empty or not a string, or when path
        /// resolution throws; on success it gives the trimmed value as a full path.
        /// </summary>
        internal static bool TryGetQqHallDirectory(out string hallDirectory)
        {
            hallDirectory = string.Empty;

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(QqHallDirectoryRegistryPath, false))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    // The as-cast turns a non-string registry value into null, which the empty
                    // check below then rejects.
                    string configuredDirectory = key.GetValue(QqHallDirectoryRegistryValueName, string.Empty) as string;
                    if (string.IsNullOrWhiteSpace(configuredDirectory))
                    {
                        return false;
                    }

                    hallDirectory = Path.GetFullPath(configuredDirectory.Trim());
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both paths get exactly one trailing separator, so "C:\Hall\x" counts as a child of
        /// "C:\Hall" while "C:\Hallway" does not, because "C:\Hallway\" does not start with
        /// "C:\Hall\". Equal paths are not children.
        /// </summary>
        private static bool IsChildDirectory(string candidatePath, string rootPath)
        {
            string normalizedCandidatePath = NormalizeDirectory(candidatePath);
            string normalizedRootPath = NormalizeDirectory(rootPath);
            if (string.Equals(normalizedCandidatePath, normalizedRootPath, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return normalizedCandidatePath.StartsWith(normalizedRootPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Like IsChildDirectory, except that equal paths also match.
        /// </summary>
        private static bool IsSameOrChildDirectory(string candidatePath, string rootPath)
        {
            string normalizedCandidatePath = NormalizeDirectory(candidatePath);
            string normalizedRootPath = NormalizeDirectory(rootPath);
            return normalizedCandidatePath.StartsWith(normalizedRootPath, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeDirectory(string path)
        {
            // Adds exactly one trailing platform separator so that equality and prefix comparisons
            // line up. For example, "C:\a/" becomes "C:\a\".
            return Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Creates the destination if needed, copies files with overwrite, then recurses into
        /// subdirectories. It skips any subdirectory equal to or below excludedSourcePath, and an
        /// empty excludedSourcePath turns the exclusion off.
        /// </summary>
        private static void CopyDirectoryContents(string sourceDirectory, string destinationDirectory, string excludedSourcePath)
        {
            if (!Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            foreach (string file in Directory.GetFiles(sourceDirectory))
            {
                string destinationFile = Path.Combine(destinationDirectory, Path.GetFileName(file));
                File.Copy(file, destinationFile, true);
            }

            foreach (string childDirectory in Directory.GetDirectories(sourceDirectory))
            {
                if (!string.IsNullOrEmpty(excludedSourcePath) && IsSameOrChildDirectory(childDirectory, excludedSourcePath))
                {
                    continue;
                }

                string destinationChild = Path.Combine(destinationDirectory, Path.GetFileName(childDirectory));
                CopyDirectoryContents(childDirectory, destinationChild, excludedSourcePath);
            }
        }

        /// <summary>
        /// An empty path on either side counts as a match; paths are otherwise compared as full
        /// paths without regard to case.
        /// </summary>
        private static bool IsSameExecutable(string currentPath, string otherPath)
        {
            if (string.IsNullOrEmpty(currentPath) || string.IsNullOrEmpty(otherPath))
            {
                return true;
            }

            return string.Equals(currentPath, otherPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reading MainModule can throw for some processes; any failure, or a blank file name,
        /// gives an empty string.
        /// </summary>
        private static string GetProcessPath(Process process)
        {
            try
            {
                string path = process.MainModule != null ? process.MainModule.FileName : string.Empty;
                if (string.IsNullOrWhiteSpace(path))
                {
                    return string.Empty;
                }

                return Path.GetFullPath(path);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
