/*
 * Keeps a small JSON file that records where an XhPaySimulatorEndpoint is listening: its base URL,
 * port and route URLs. A reader can then locate the endpoint that a writer recorded. The directory
 * comes from the XH_PAY_SIMULATOR_DISCOVERY_DIR environment variable, then from the app setting of
 * the same name, then from a GameLauncher folder under local application data. The constructor
 * creates that directory if it is missing. Write serializes an endpoint to the file, TryRead
 * parses it back and accepts PascalCase or camelCase keys, and Delete removes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using System.Text;
using System.Web.Script.Serialization;

namespace GameLauncher.Shared
{
    public sealed class XhPaySimulatorEndpoint
    {
        public string BaseUrl { get; set; }
        public int Port { get; set; }
        public string RoutePrefix { get; set; }
        public int Pid { get; set; }
        public string StartedAtUtc { get; set; }
        public string HealthUrl { get; set; }
        public string CreateOrderUrl { get; set; }
        public string OrderPageUrl { get; set; }
        public string OrdersApiUrl { get; set; }
        public string DiscoveryFile { get; set; }
    }

    public sealed class XhPaySimulatorDiscovery
    {
        private readonly string _filePath;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public XhPaySimulatorDiscovery()
            : this(ResolveDiscoveryDirectory())
        {
        }

        public XhPaySimulatorDiscovery(string discoveryDirectory)
        {
            // Blank input falls back to the resolved default. Any other path is trimmed but is not
            // expanded or made absolute, unlike the resolved paths.
            string directory = string.IsNullOrWhiteSpace(discoveryDirectory) ? ResolveDiscoveryDirectory() : discoveryDirectory.Trim();

            if (!Directory.Exists(directory))
            {
                // Creating the directory here lets Write create the file later without a
                // missing-folder error; any exception from CreateDirectory leaves the constructor.
                Directory.CreateDirectory(directory);
            }

            _filePath = Path.Combine(directory, "xh-pay-simulator-endpoint.json");
        }

        public string FilePath
        {
            get { return _filePath; }
        }

        public void Write(XhPaySimulatorEndpoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint");
            }
            // The caller's endpoint object is changed: DiscoveryFile is overwritten with this
            // instance's path, both on the object and in the written JSON.
            endpoint.DiscoveryFile = _filePath;
            string text = _json.Serialize(endpoint);
            File.WriteAllText(_filePath, text, new UTF8Encoding(false));
        }

        public void Delete()
        {
            // Every failure, such as the file being in use, is swallowed, so Delete never throws.
            try
            {
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }
            }
            catch
            {
                // ignore
            }
        }

        public bool TryRead(out XhPaySimulatorEndpoint endpoint)
        {
            endpoint = null;
            try
            {
                if (!File.Exists(_filePath))
                {
                    return false;
                }
                string json = File.ReadAllText(_filePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return false;
                }
                // Reading into a dictionary rather than the typed class lets each field be found
                // under either its PascalCase or its camelCase key.
                var dict = _json.Deserialize<Dictionary<string, object>>(json);
                if (dict == null)
                {
                    return false;
                }
                XhPaySimulatorEndpoint item = new XhPaySimulatorEndpoint();
                item.BaseUrl = ReadString(dict, "BaseUrl", "baseUrl");
                // Port and Pid are parsed from text, so 8080 stored as a number or as "8080" both
                // read as 8080, while a missing or non-integer value becomes 0.
                item.Port = ReadInt(dict, "Port", "port");
                item.RoutePrefix = ReadString(dict, "RoutePrefix", "routePrefix");
                item.Pid = ReadInt(dict, "Pid", "pid");
                item.StartedAtUtc = ReadString(dict, "StartedAtUtc", "startedAtUtc");
                item.HealthUrl = ReadString(dict, "HealthUrl", "healthUrl");
                item.CreateOrderUrl = ReadString(dict, "CreateOrderUrl", "createOrderUrl");
                item.OrderPageUrl = ReadString(dict, "OrderPageUrl", "orderPageUrl");
                item.OrdersApiUrl = ReadString(dict, "OrdersApiUrl", "ordersApiUrl");
                item.DiscoveryFile = _filePath;
                // An entry is usable only with a non-blank BaseUrl and a Port above zero, so a
                // missing port is rejected here.
                if (string.IsNullOrWhiteSpace(item.BaseUrl) || item.Port <= 0)
                {
                    return false;
                }
                endpoint = item;
                return true;
            }
            catch
            {
                // Any read or parse failure, including malformed JSON, is reported as false with
                // endpoint left null.
                return false;
            }
        }

        public static bool TryReadCurrent(out XhPaySimulatorEndpoint endpoint)
        {
            // Builds a new default instance on every call, so the directory is resolved again and
            // created if missing each time.
            return new XhPaySimulatorDiscovery().TryRead(out endpoint);
        }

        public static string ResolveSharedDirectory()
        {
            return ResolveDiscoveryDirectory();
        }

        private static string ResolveDiscoveryDirectory()
        {
            string env = Environment.GetEnvironmentVariable("XH_PAY_SIMULATOR_DISCOVERY_DIR");
            if (!string.IsNullOrWhiteSpace(env))
            {
                // %VAR% references are expanded, and the result is made absolute against the
                // current directory.
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(env.Trim()));
            }

            string configured = SafeReadAppSetting("XH_PAY_SIMULATOR_DISCOVERY_DIR");
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured.Trim()));
            }

            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localData))
            {
                // If the known folder path comes back empty, the app base directory is used
                // instead, still with a GameLauncher subfolder.
                localData = AppDomain.CurrentDomain.BaseDirectory;
            }

            return Path.Combine(localData, "GameLauncher");
        }

        private static string SafeReadAppSetting(string key)
        {
            try
            {
                return ConfigurationManager.AppSettings[key];
            }
            catch
            {
                // Configuration errors become an empty string, so resolution moves on to the
                // default folder.
                return string.Empty;
            }
        }

        private static string ReadString(IDictionary<string, object> dict, params string[] keys)
        {
            if (dict == null || keys == null)
            {
                return string.Empty;
            }
            // Keys are tried in order and the first non-null value wins, so a PascalCase key
            // shadows its camelCase twin.
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }
                object value;
                if (dict.TryGetValue(key, out value) && value != null)
                {
                    return Convert.ToString(value) ?? string.Empty;
                }
            }
            return string.Empty;
        }

        private static int ReadInt(IDictionary<string, object> dict, params string[] keys)
        {
            string text = ReadString(dict, keys);
            int value;
            if (!int.TryParse(text, out value))
            {
                return 0;
            }
            return value;
        }
    }
}
