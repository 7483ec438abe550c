using System;
using System.Reflection;

namespace GameLauncher.Utils
{
    /// <summary>
    /// The launcher's own version: the assembly version set in the build file, as dotted numbers
    /// without a "v" (the UI adds it).
    /// </summary>
    public static class LauncherVersion
    {
        public static string GetCurrent()
        {
            try
            {
                Version version = typeof(LauncherVersion).Assembly.GetName().Version;
                return version == null ? "0.0.0.0" : version.ToString();
            }
            catch
            {
                return "0.0.0.0";
            }
        }
    }
}
