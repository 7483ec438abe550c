using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace GameLauncher.Tests
{
    /// <summary>
    /// Starts the stand-in server (stubs/StubServer) on the port that servers.json names, once for
    /// every test class of the "StubServer" collection, and stops it afterwards.
    /// </summary>
    public sealed class StubServerFixture : IDisposable
    {
        public const int Port = 18080;
        public const string BaseUrl = "http://127.0.0.1:18080";
        private readonly Process _process;

        public StubServerFixture()
        {
            string repo = FindRepoRoot();
            string exe = Path.Combine(repo, "stubs", "StubServer", "bin", "Debug", "net48", "StubServer.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + Port + " \"" + Path.Combine(repo, "stubs", "data") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                if (IsAnswering())
                {
                    return;
                }
                Thread.Sleep(200);
            }
            throw new InvalidOperationException("stand-in server did not start: " + exe);
        }

        public static string FindRepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "GameLauncher.slnx")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        private static bool IsAnswering()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/");
                request.Timeout = 1000;
                using (request.GetResponse())
                {
                }
                return true;
            }
            catch (WebException ex)
            {
                return ex.Response != null;
            }
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    [CollectionDefinition("StubServer")]
    public sealed class StubServerCollection : ICollectionFixture<StubServerFixture>
    {
    }
}
