/*
 * Turns a raw launcher command line into an AuthInfo record. ParseCommandLine asks ParsePairs for
 * a case-insensitive key/value map, taken from the text after the last ".exe" in two passes where
 * the first value seen for a key wins. It resolves aliased keys with FirstNonEmpty, derives and
 * normalizes the platform through AuthPlatform, and lets a token holding a JSON object fill fields
 * still empty. The serializer field is used only by TryMergeTokenJson.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using GameLauncher.Models;

namespace GameLauncher.Core
{
    /// <summary>
    /// Parses launcher command-line auth (openid / openkey / platform).
    /// </summary>
    public sealed class AuthManager
    {
        // A value that is a flat JSON object is taken whole, so its commas do not cut it.
        private static readonly Regex KeyValuePattern = new Regex(
            "(?<key>[A-Za-z0-9_]+)\\s*=\\s*(?<value>\\{[^{}]*\\}|\"[^\"]*\"|[^,\\s]+)",
            RegexOptions.Compiled);

        /// <summary>
        /// Keys are compared ignoring case, though all shown keys are digits. Pid 50 and 1050 both
        /// map to the MelleVex code.
        /// </summary>
        private static readonly Dictionary<string, string> PlatformByPid =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "1", "union_10131_1" },
                { "2", "union_10131_2" },
                { "8", "qzone" },
                { "10", "website" },
                { "12", "union_10131_12" },
                { "13", "union_10131_13" },
                { "14", "union_10131_14" },
                { "137", "union_10210_139-1" },
                { "3", "3" },
                { "1001", "qq_pc" },
                { "50", "50" },
                { "1050", "50" }
            };

        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public AuthInfo ParseCommandLine(string rawCommandLine)
        {
            AuthInfo auth = new AuthInfo();
            // Null input becomes an empty string here, and ParsePairs returns no pairs for it, so
            // the platform falls back to the MelleVex code "50".
            auth.RawCommandLine = rawCommandLine ?? string.Empty;

            Dictionary<string, string> pairs = ParsePairs(rawCommandLine);
            foreach (KeyValuePair<string, string> pair in pairs)
            {
                // Every parsed pair is copied, including the ones also mapped to named fields
                // below.
                auth.Extra[pair.Key] = pair.Value;
            }

            // Aliases are tried left to right and the first non-blank one wins, so "id=7 uid=9"
            // gives "7".
            auth.OpenId = FirstNonEmpty(pairs, "openid", "id", "userid", "uid");
            // "token" is an OpenKey alias, so a JSON token can land here first and is cleared
            // further down.
            auth.OpenKey = FirstNonEmpty(pairs, "openkey", "key", "token", "open_key");
            auth.Platform = FirstNonEmpty(pairs, "platform", "pf");
            auth.UserInfoRaw = FirstNonEmpty(pairs, "userinfo", "userInfo");

            string pid = FirstNonEmpty(pairs, "pid", "PID");
            string procpara = FirstNonEmpty(pairs, "procpara", "PROCPARA");
            // Only an absent platform is derived: procpara first, then a known pid, otherwise
            // MelleVex.
            if (string.IsNullOrEmpty(auth.Platform))
            {
                if (!string.IsNullOrWhiteSpace(procpara))
                {
                    auth.Platform = AuthPlatform.QqGameCode;
                }
                else
                {
                    string mapped;
                    // With no procpara, pid=137 maps to "union_10210_139-1", while an unlisted pid
                    // such as 99 falls to "50".
                    if (!string.IsNullOrEmpty(pid) && PlatformByPid.TryGetValue(pid, out mapped))
                    {
                        auth.Platform = mapped;
                    }
                    else
                    {
                        auth.Platform = AuthPlatform.MelleVexCode;
                    }
                }
            }

            // Runs even when the platform came from the command line, so "mellevex" or "qqgame-x"
            // become their codes.
            auth.Platform = AuthPlatform.NormalizePlatformCode(auth.Platform);

            string token = FirstNonEmpty(pairs, "token");
            // FirstNonEmpty has already trimmed the value, so leading spaces do not hide the
            // brace.
            if (!string.IsNullOrEmpty(token) && token.StartsWith("{", StringComparison.Ordinal))
            {
                // A JSON token is no key itself; its openkey field fills OpenKey instead.
                if (auth.OpenKey == token)
                {
                    auth.OpenKey = string.Empty;
                }
                TryMergeTokenJson(auth, token);
            }

            return auth;
        }

        private void TryMergeTokenJson(AuthInfo auth, string tokenJson)
        {
            // Any parse or conversion failure is swallowed, and fields set before the failure stay
            // set.
            try
            {
                // A JSON array or scalar deserializes to another type, so the cast yields null and
                // nothing is merged.
                Dictionary<string, object> tokenObject = _json.DeserializeObject(tokenJson) as Dictionary<string, object>;
                if (tokenObject == null)
                {
                    return;
                }

                // userid is checked before openid, so userid wins when both exist, and neither
                // overrides an id from the command line.
                if (string.IsNullOrEmpty(auth.OpenId) && tokenObject.ContainsKey("userid"))
                {
                    auth.OpenId = Convert.ToString(tokenObject["userid"]);
                }
                if (string.IsNullOrEmpty(auth.OpenId) && tokenObject.ContainsKey("openid"))
                {
                    auth.OpenId = Convert.ToString(tokenObject["openid"]);
                }
                if (string.IsNullOrEmpty(auth.OpenKey) && tokenObject.ContainsKey("openkey"))
                {
                    auth.OpenKey = Convert.ToString(tokenObject["openkey"]);
                }
                if (string.IsNullOrEmpty(auth.UserInfoRaw))
                {
                    // With no userinfo key, the whole token JSON stands in as the user info.
                    auth.UserInfoRaw = tokenJson;
                }
            }
            catch
            {
            }
        }

        private static Dictionary<string, string> ParsePairs(string rawCommandLine)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(rawCommandLine))
            {
                return result;
            }

            // Only text after the executable path is scanned, so the path itself is not read as
            // pairs.
            string tail = ExtractTail(rawCommandLine);
            foreach (Match match in KeyValuePattern.Matches(tail))
            {
                string key = match.Groups["key"].Value;
                string value = match.Groups["value"].Value.Trim();
                // The length test matters because the bare-value branch can match a single quote,
                // which starts and ends with a quote but cannot be cut to an inner string.
                if (value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal) && value.Length >= 2)
                {
                    value = value.Substring(1, value.Length - 2);
                }

                // Later duplicates of a key are ignored, in either case.
                if (!result.ContainsKey(key))
                {
                    result[key] = value;
                }
            }

            // Some launchers use comma-separated key=value without spaces
            string[] segments = tail.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // This pass only adds keys the regex did not produce, such as "a.b=1", where the regex
            // captures just "b".
            foreach (string segment in segments)
            {
                int eq = segment.IndexOf('=');
                // Skips segments with no '=', a leading '=' (empty key) or a trailing '=' (empty
                // value), such as "=x" or "x=".
                if (eq <= 0 || eq >= segment.Length - 1)
                {
                    continue;
                }

                string key = segment.Substring(0, eq).Trim();
                // Trim('"') strips every leading and trailing quote, not just one pair as in the
                // regex pass.
                string value = segment.Substring(eq + 1).Trim().Trim('"');
                if (key.Length > 0 && value.Length > 0 && !result.ContainsKey(key))
                {
                    result[key] = value;
                }
            }

            return result;
        }

        private static string ExtractTail(string rawCommandLine)
        {
            string line = rawCommandLine.Trim();
            // The last ".exe" is used. If it ends the line, nothing follows it and the whole
            // trimmed line is returned below.
            int exeIndex = line.LastIndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exeIndex >= 0)
            {
                int tailStart = exeIndex + 4;
                if (tailStart < line.Length)
                {
                    return line.Substring(tailStart).Trim();
                }
            }

            return line;
        }

        private static string FirstNonEmpty(Dictionary<string, string> dict, params string[] keys)
        {
            foreach (string key in keys)
            {
                string value;
                // Whitespace-only values are skipped like missing ones. A hit is returned trimmed,
                // and a miss returns an empty string, never null.
                if (dict.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }
    }
}
