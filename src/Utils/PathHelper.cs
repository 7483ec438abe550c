/*
 * Joins URLs and resolves relative game file paths under a root folder, and rejects any path that
 * resolves outside that root. TryCombineGamePath normalizes the slashes and first tries the path
 * with a leading firerush folder removed. If that attempt is rejected, it falls back to the path
 * as given. Both attempts go through TryCombineUnderRoot, which maps the root through AppPaths
 * first.
 */
using System;
using System.IO;

namespace GameLauncher.Utils
{
    public static class PathHelper
    {
        private const string GameFolderLogicalName = "firerush";

        public static string CombineUrl(string baseUrl, string relativeOrAbsoluteUrl)
        {
            if (string.IsNullOrEmpty(relativeOrAbsoluteUrl))
            {
                return string.Empty;
            }

            Uri absolute;
            // An absolute input ignores baseUrl entirely and comes back in Uri's normalized form.
            if (Uri.TryCreate(relativeOrAbsoluteUrl, UriKind.Absolute, out absolute))
            {
                return absolute.AbsoluteUri;
            }

            string b = (baseUrl ?? string.Empty).Trim();
            if (!b.EndsWith("/", StringComparison.Ordinal))
            {
                b += "/";
            }

            string rest = relativeOrAbsoluteUrl.TrimStart('/', '\\');
            return b + rest.Replace("\\", "/");
        }

        public static bool TryCombineUnderRoot(string rootPath, string relativePath, out string fullPath)
        {
            fullPath = string.Empty;
            if (string.IsNullOrEmpty(rootPath) || string.IsNullOrEmpty(relativePath))
            {
                return false;
            }

            string rel = relativePath.Replace('/', '\\').TrimStart('\\');
            string mappedRoot = AppPaths.MapRedirectedLocalAppDataPath(rootPath);
            string fullRoot = Path.GetFullPath(mappedRoot);
            string candidate = Path.GetFullPath(Path.Combine(fullRoot, rel));
            // The trailing separator makes the prefix test exact, so root C:\game does not accept
            // C:\gamefiles\x. GetFullPath has already resolved ".." segments, so "..\a.txt" lands
            // outside the root and fails.
            string root = fullRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(candidate, fullRoot, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            fullPath = candidate;
            return true;
        }

        public static bool TryCombineGamePath(string gameRoot, string relativePath, out string fullPath)
        {
            fullPath = string.Empty;
            string normalized = NormalizeRelativePath(relativePath);
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }

            string trimmed = TrimDuplicatedRootPrefix(normalized, gameRoot);
            // For example, "firerush/bin/a.dll" is first tried as bin\a.dll under the root, and
            // the untrimmed path is tried only if that attempt is rejected.
            if (!string.Equals(trimmed, normalized, StringComparison.OrdinalIgnoreCase)
                && TryCombineUnderRoot(gameRoot, trimmed, out fullPath))
            {
                return true;
            }

            return TryCombineUnderRoot(gameRoot, normalized, out fullPath);
        }

        private static string NormalizeRelativePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            return relativePath.Replace('/', '\\').Trim().TrimStart('\\');
        }

        private static string TrimDuplicatedRootPrefix(string relativePath, string rootPath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return relativePath;
            }

            string[] parts = relativePath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // A single segment such as "firerush" is left alone, so a bare file or folder of that
            // name is never trimmed to empty.
            if (parts.Length < 2)
            {
                return relativePath;
            }

            if (string.Equals(parts[0], GameFolderLogicalName, StringComparison.OrdinalIgnoreCase))
            {
                return string.Join("\\", parts, 1, parts.Length - 1);
            }

            return relativePath;
        }
    }
}
