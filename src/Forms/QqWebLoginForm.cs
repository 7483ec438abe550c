using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GameLauncher.Forms
{
    /// <summary>
    /// QQ web login ticket parsing. The login page itself is shown inside WebLauncherForm; only the
    /// parser is used from here.
    /// </summary>
    public static class QqWebLoginForm
    {
        private const string MessagePrefix = "qqWebLogin:";

        /// <summary>
        /// Reads the ticket from a navigation URL, a page Source URL, or "qqWebLogin:" + param, where
        /// param is URL-encoded JSON, a URL or a query string. Pairs are read from both the query
        /// and the #fragment, under the same names as BuildQqTicketWatcherScript. True only when
        /// both OpenId and OpenKey are present, so the login page's own navigation goes on.
        /// </summary>
        public static bool TryParseLoginResult(string input, out QqWebLoginResult result)
        {
            result = null;
            try
            {
                if (string.IsNullOrWhiteSpace(input))
                {
                    return false;
                }

                string text = input.Trim();
                if (text.StartsWith(MessagePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(MessagePrefix.Length).Trim();
                    if (text.StartsWith("%7B", StringComparison.OrdinalIgnoreCase))
                    {
                        text = Decode(text);
                    }
                }

                Dictionary<string, string> pairs = text.StartsWith("{", StringComparison.Ordinal)
                    ? ReadJsonPairs(text)
                    : ReadUrlPairs(text);

                var parsed = new QqWebLoginResult
                {
                    OpenId = FirstValue(pairs, "openid", "open_id"),
                    OpenKey = FirstValue(pairs, "openkey", "open_key"),
                    Pf = FirstValue(pairs, "pf"),
                    PfKey = FirstValue(pairs, "pfkey"),
                    Param = FirstValue(pairs, "param"),
                    UserIp = FirstValue(pairs, "userip", "user_ip", "clientip", "client_ip"),
                    Raw = input
                };

                if (string.IsNullOrWhiteSpace(parsed.OpenId) || string.IsNullOrWhiteSpace(parsed.OpenKey))
                {
                    return false;
                }

                parsed.OpenId = parsed.OpenId.Trim();
                parsed.OpenKey = parsed.OpenKey.Trim();
                result = parsed;
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        private static Dictionary<string, string> ReadJsonPairs(string json)
        {
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var values = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            if (values != null)
            {
                foreach (KeyValuePair<string, object> item in values)
                {
                    if (item.Value != null)
                    {
                        pairs[item.Key] = Convert.ToString(item.Value);
                    }
                }
            }

            return pairs;
        }

        /// <summary>
        /// The query and the fragment are both read; a string with neither '?' nor '#' but with
        /// '=' counts as a bare query. A name seen twice keeps its first value.
        /// </summary>
        private static Dictionary<string, string> ReadUrlPairs(string url)
        {
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int queryStart = url.IndexOf('?');
            int fragmentStart = url.IndexOf('#');
            var sections = new List<string>();
            if (queryStart >= 0)
            {
                int end = fragmentStart > queryStart ? fragmentStart : url.Length;
                sections.Add(url.Substring(queryStart + 1, end - queryStart - 1));
            }
            if (fragmentStart >= 0)
            {
                sections.Add(url.Substring(fragmentStart + 1));
            }
            if (sections.Count == 0 && url.IndexOf('=') > 0)
            {
                sections.Add(url);
            }

            foreach (string section in sections)
            {
                foreach (string part in section.Split('&'))
                {
                    int equals = part.IndexOf('=');
                    if (equals <= 0)
                    {
                        continue;
                    }

                    string name = Decode(part.Substring(0, equals)).Trim();
                    if (!pairs.ContainsKey(name))
                    {
                        pairs[name] = Decode(part.Substring(equals + 1));
                    }
                }
            }

            return pairs;
        }

        private static string FirstValue(Dictionary<string, string> pairs, params string[] names)
        {
            foreach (string name in names)
            {
                string value;
                if (pairs.TryGetValue(name, out value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        private static string Decode(string value)
        {
            try
            {
                return Uri.UnescapeDataString(value.Replace("+", " "));
            }
            catch
            {
                return value;
            }
        }
    }
}
