// Stand-in for the host of the launcher's web UI (the profiles' WebResourceBase, /web/...): serves
// the files of <folder>/web over GET, 404 when absent (the web form then falls back from its
// versioned page to index.html).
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
            return ResourceHost.ServeFiles(request, "/web/", Path.Combine(Program.Folder, "web"));
        }
    }
}
