/*
 * Writes timestamped lines to launcher.log under AppPaths.LogsDirectory and raises LogEmitted with
 * each formatted line. Initialize must run first: it creates the folder, empties the file and
 * records startup details. Until Initialize has set the path, lines reach only the LogEmitted
 * subscribers. A single lock serializes the file appends, and subscribers are called outside that
 * lock on the thread that logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace GameLauncher.Utils
{
    public static class Logger
    {
        private static readonly object SyncRoot = new object();
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        private static string _logFilePath;

        public static event Action<string> LogEmitted;

        public static void Initialize(string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                baseDirectory = AppPaths.InstallDirectory;
            }

            var logsDirectory = AppPaths.LogsDirectory;
            lock (SyncRoot)
            {
                if (!Directory.Exists(logsDirectory))
                {
                    Directory.CreateDirectory(logsDirectory);
                }

                _logFilePath = Path.Combine(logsDirectory, "launcher.log");
                // Truncating here starts each launch with a fresh log, so lines from earlier runs
                // are lost.
                File.WriteAllText(_logFilePath, string.Empty, Utf8NoBom);
            }

            Info("========== Launcher Start ==========");
            Info("日志文件: " + _logFilePath);
            Info("进程信息: PID=" + Process.GetCurrentProcess().Id + ", Name=" + Process.GetCurrentProcess().ProcessName);
            LogRuntimePaths("启动");
            Info("启动器版本: " + LauncherVersion.GetCurrent());
            Info("命令行: " + Environment.CommandLine);
        }

        /// <summary>
        /// Can be called again later with a different reason to repeat the environment snapshot; it
        /// logs through Info, so it needs no lock of its own.
        /// </summary>
        public static void LogRuntimePaths(string reason)
        {
            Info("运行环境: OS=" + (Environment.OSVersion == null ? string.Empty : Environment.OSVersion.ToString()) + ", CLR=" + (Environment.Version == null ? string.Empty : Environment.Version.ToString()));
            Info("进程架构: Is64BitProcess=" + Environment.Is64BitProcess + ", Is64BitOS=" + Environment.Is64BitOperatingSystem);
            Info("启动目录: " + AppPaths.InstallDirectory);
            Info("环境变量: USERPROFILE=" + (Environment.GetEnvironmentVariable("USERPROFILE") ?? string.Empty) + ", LOCALAPPDATA=" + (Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? string.Empty));
            Info("已知目录: UserProfile=" + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + ", LocalApplicationData=" + Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            Info("用户数据目录: " + AppPaths.LocalAppDataRoot);
            // Passes the redirected root through MapRedirectedLocalAppDataPath, so the log shows
            // how that mapping treats it.
            Info("路径探针: RedirectedLocalAppDataRoot=" + AppPaths.RedirectedLocalAppDataRoot + ", SampleMapped=" + AppPaths.MapRedirectedLocalAppDataPath(AppPaths.RedirectedLocalAppDataRoot));
            Info("运行时路径诊断完成: " + reason);
        }

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Warn(string message, Exception ex)
        {
            // A null exception just leaves an empty line after the message.
            Write("WARN", message + Environment.NewLine + (ex == null ? string.Empty : ex.ToString()));
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(string message, Exception ex)
        {
            Write("ERROR", message + Environment.NewLine + (ex == null ? string.Empty : ex.ToString()));
        }

        private static void Write(string level, string message)
        {
            // Uses the format [timestamp] [LEVEL] [T:threadId] message, with local time to the
            // millisecond; a null message is logged as empty.
            string text = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] [{1}] [T:{2}] {3}",
                DateTime.Now, level, Thread.CurrentThread.ManagedThreadId, message ?? string.Empty);
            lock (SyncRoot)
            {
                if (!string.IsNullOrEmpty(_logFilePath))
                {
                    try
                    {
                        // Append errors are dropped so that file problems never reach the caller,
                        // and the line still goes to subscribers.
                        File.AppendAllText(_logFilePath, text + Environment.NewLine, Utf8NoBom);
                    }
                    catch
                    {
                    }
                }
            }

            // Copying the delegate first keeps the call valid if the last subscriber leaves
            // between the check and the call. Running handlers outside the lock keeps a slow
            // handler from holding up other threads' file writes, but an exception from a handler
            // does reach the caller.
            Action<string> handler = LogEmitted;
            if (handler != null)
            {
                handler(text);
            }
        }
    }
}
