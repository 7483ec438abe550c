// Stand-in for the host of the launcher's web UI (the profiles' WebResourceBase, /web/...): serves
// the files of <folder>/web over GET, 404 when absent (the web form then falls back from its
// versioned page to index.html).
using System;
using System.IO;

namespace StubServer
{
    internal static class WebPages
    {
        public static void Register()
        {
            Program.Routes.Add(Serve);
        }

        private static bool Serve(StubRequest request)
        {
            if (request.Method != "GET" || !request.Path.StartsWith("/web/", StringComparison.Ordinal))
            {
                return false;
            }

            string root = Path.Combine(Program.Folder, "web");
            string path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(request.Path.Substring(5))));
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
            {
                return false;
            }

            string extension = Path.GetExtension(path).ToLowerInvariant();
            string type = extension == ".html" ? "text/html; charset=utf-8"
                : extension == ".appinstaller" ? "application/xml; charset=utf-8"
                : "application/octet-stream";
            Program.Reply(request.Context, 200, type, File.ReadAllBytes(path));
            return true;
        }
    }
}
