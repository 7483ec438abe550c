using System;
using System.Runtime.InteropServices;
using GameLauncher.Models;

namespace GameLauncher.Core
{
    public static class LauncherUiModeService
    {
        public const string WebView = "WebView";
        public const string Mini = "Mini";
        public const string DebugWinForms = "DebugWinForms";

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RTL_OSVERSIONINFOW
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOW versionInfo);

        /// <summary>
        /// Any value other than "Mini" (case-insensitive), including null or garbage, becomes
        /// WebView.
        /// </summary>
        public static string NormalizePreferredMode(string value)
        {
            return string.Equals(value, Mini, StringComparison.OrdinalIgnoreCase)
                ? Mini
                : WebView;
        }

        public static bool IsWindows10OrGreater()
        {
            return GetWindowsVersion().Major >= 10;
        }

        /// <summary>
        /// RtlGetVersion reports the real OS version, whereas Environment.OSVersion can be capped
        /// by the app manifest. Falls back to Environment.OSVersion if the call fails or throws.
        /// </summary>
        public static Version GetWindowsVersion()
        {
            try
            {
                RTL_OSVERSIONINFOW versionInfo = new RTL_OSVERSIONINFOW();
                // The size field must be set before the call, or RtlGetVersion rejects the struct.
                versionInfo.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(RTL_OSVERSIONINFOW));
                // A return of 0 is STATUS_SUCCESS, and any other status falls through to the
                // fallback.
                if (RtlGetVersion(ref versionInfo) == 0)
                {
                    return new Version((int)versionInfo.dwMajorVersion, (int)versionInfo.dwMinorVersion, (int)versionInfo.dwBuildNumber);
                }
            }
            catch
            {
            }

            return Environment.OSVersion.Version;
        }
        /// <summary>
        /// Precedence runs: debug flag, then pre-Windows-10 (always Mini, ignoring settings), then
        /// the saved preference, then the enableWebView value, with WebView as the default.
        /// </summary>
        public static string ResolveInitialMode(UserSettings settings, string debugModeValue, string enableWebViewValue)
        {
            if (IsDebugWinFormsRequested(debugModeValue))
            {
                return DebugWinForms;
            }

            if (!IsWindows10OrGreater())
            {
                return Mini;
            }

            string preferred = settings == null ? string.Empty : settings.PreferredLauncherUiMode;
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                return NormalizePreferredMode(preferred);
            }

            // Only "0" or "false" disables WebView here. Any other non-blank value keeps the
            // default.
            if (!string.IsNullOrWhiteSpace(enableWebViewValue))
            {
                string trimmed = enableWebViewValue.Trim();
                if (string.Equals(trimmed, "0", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(trimmed, "false", StringComparison.OrdinalIgnoreCase))
                {
                    return Mini;
                }
            }

            return WebView;
        }

        /// <summary>
        /// Accepts "DebugWinForms", "MainForm", "1" or "true" after trimming, compared
        /// case-insensitively. A blank value means not requested.
        /// </summary>
        private static bool IsDebugWinFormsRequested(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            return string.Equals(value, DebugWinForms, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "MainForm", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
