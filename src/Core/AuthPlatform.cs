namespace GameLauncher.Core
{
    /// <summary>
    /// Platform names and codes used by the auth flow.
    /// </summary>
    public static class AuthPlatform
    {
        public const string MelleVexName = "mellevex";
        public const string MelleVexCode = "50";
        public const string QqGameName = "qqgame";
        public const string QqGameCode = "3";

        /// <summary>
        /// Accepts either the name or the numeric code, ignoring case but not surrounding spaces.
        /// </summary>
        public static bool IsMelleVex(string platform)
        {
            return string.Equals(platform, MelleVexName, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(platform, MelleVexCode, System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsQqGame(string platform)
        {
            // The name, the code "3", and any value starting with "qqgame-" after trimming all
            // count.
            return string.Equals(platform, QqGameName, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(platform, QqGameCode, System.StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(platform)
                    && platform.Trim().StartsWith("qqgame-", System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Order matters: MelleVex is checked before QqGame. Null or whitespace gives an empty
        /// string, and other values are returned trimmed.
        /// </summary>
        public static string NormalizePlatformCode(string platform)
        {
            if (IsMelleVex(platform))
            {
                return MelleVexCode;
            }

            if (IsQqGame(platform))
            {
                return QqGameCode;
            }

            if (!string.IsNullOrWhiteSpace(platform))
            {
                return platform.Trim();
            }

            return string.Empty;
        }
    }
}
