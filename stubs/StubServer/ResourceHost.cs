// Stand-in for the game's download server (the profiles' ConfigUrl, the servers' ResourceUrl and
// the simple profile's ClientUpdate.Url): serves a published copy of <folder>/res under /res/ over
// GET, 404 when absent (UpdateManager then tries its next URL).
// Publishing, at start, into <temp>/StubServer-<port>/res:
// - A config text is a .txt or .json file holding tokens: {res} becomes this server's /res URL,
//   {md5:P} and {sha256:P} the hash of the published file P (P relative to res).
// - A file that a config names (as {res}/P or in a hash token) and the data lacks is made:
//   P ending in firerush.exe is the built stand-in game (firerush.exe beside this server);
//   P.zip holds the file P when there is one, otherwise every file of its own folder and below
//   (no .zip files, no config texts).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace StubServer
{
    internal static class ResourceHost
    {
        private static readonly Regex Token = new Regex(@"\{(?:res\}/(?<url>[^\s|""#$,<>]+)|(?<hash>md5|sha256):(?<path>[^}]+)\})");
        private static readonly DateTime ZipTime = new DateTime(2024, 1, 1);
        private static string _root;

        public static string Root
        {
            get { return _root; }
        }

        public static void Start()
        {
            _root = Publish(Path.Combine(Program.Folder, "res"), Path.Combine(Path.GetTempPath(), "StubServer-" + Program.Port, "res"));
            Program.Routes.Add(Serve);
        }

        private static string Publish(string source, string target)
        {
            if (Directory.Exists(target))
            {
                Directory.Delete(target, true);
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            List<string> configs = Directory.GetFiles(target, "*", SearchOption.AllDirectories)
                .Where(f => (f.EndsWith(".txt") || f.EndsWith(".json")) && Token.IsMatch(File.ReadAllText(f)))
                .ToList();
            var named = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string config in configs)
            {
                foreach (Match m in Token.Matches(File.ReadAllText(config)))
                {
                    named.Add(m.Groups["url"].Success ? m.Groups["url"].Value : m.Groups["path"].Value);
                }
            }

            string game = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firerush.exe");
            foreach (string name in named.Where(n => n.EndsWith("firerush.exe") && !File.Exists(Local(target, n))))
            {
                File.Copy(game, Local(target, name));
            }
            // Single-file packages first; a folder package leaves .zip files out anyway.
            foreach (string name in named.Where(n => n.EndsWith(".zip")).OrderBy(n => File.Exists(Local(target, n.Substring(0, n.Length - 4))) ? 0 : 1))
            {
                BuildZip(Local(target, name), configs);
            }

            foreach (string config in configs)
            {
                string text = Token.Replace(File.ReadAllText(config), m => m.Groups["url"].Success
                    ? Program.BaseUrl + "/res/" + m.Groups["url"].Value
                    : Hash(m.Groups["hash"].Value, Local(target, m.Groups["path"].Value)));
                File.WriteAllText(config, text, new UTF8Encoding(false));
            }

            Program.Log("resource host: published " + source + " to " + target + " (" + configs.Count + " config texts, " + named.Count + " names)");
            return target;
        }

        private static string Local(string root, string relative)
        {
            return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        private static void BuildZip(string zipPath, List<string> configs)
        {
            if (File.Exists(zipPath))
            {
                return;
            }

            string single = zipPath.Substring(0, zipPath.Length - 4);
            string folder = Path.GetDirectoryName(zipPath);
            List<string> files = File.Exists(single)
                ? new List<string> { single }
                : Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                    .Where(f => !f.EndsWith(".zip") && !configs.Contains(f)).OrderBy(f => f, StringComparer.Ordinal).ToList();
            string baseFolder = File.Exists(single) ? Path.GetDirectoryName(single) : folder;
            using (var zip = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    ZipArchiveEntry entry = zip.CreateEntry(file.Substring(baseFolder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'));
                    // A fixed time keeps the package, and so its hash, the same on every start.
                    entry.LastWriteTime = ZipTime;
                    using (Stream output = entry.Open())
                    {
                        byte[] bytes = File.ReadAllBytes(file);
                        output.Write(bytes, 0, bytes.Length);
                    }
                }
            }
        }

        private static string Hash(string kind, string path)
        {
            using (HashAlgorithm algorithm = kind == "md5" ? (HashAlgorithm)MD5.Create() : SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return string.Concat(algorithm.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        private static bool Serve(StubRequest request)
        {
            return ServeFiles(request, "/res/", _root);
        }

        /// <summary>
        /// Answers a GET under prefix with the file of that path under root; passes on (404) when
        /// the file is absent or lies outside root.
        /// </summary>
        public static bool ServeFiles(StubRequest request, string prefix, string root)
        {
            if (request.Method != "GET" || !request.Path.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            string path = Path.GetFullPath(Local(root, Uri.UnescapeDataString(request.Path.Substring(prefix.Length))));
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
            {
                return false;
            }

            string extension = Path.GetExtension(path).ToLowerInvariant();
            string type = extension == ".txt" ? "text/plain; charset=utf-8"
                : extension == ".json" ? "application/json; charset=utf-8"
                : extension == ".html" ? "text/html; charset=utf-8"
                : extension == ".appinstaller" ? "application/xml; charset=utf-8"
                : "application/octet-stream";
            Program.Reply(request.Context, 200, type, File.ReadAllBytes(path));
            return true;
        }
    }
}
