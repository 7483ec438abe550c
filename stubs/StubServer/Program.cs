// Stand-in for the launcher's servers: the game's download server (a folder of files), the
// sign-in, account and game servers and billing. Listens on 127.0.0.1 only.
// Usage: mono StubServer.exe <port> <folder>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace StubServer
{
    /// <summary>
    /// One request as the routes see it: path, query and form-urlencoded body merged into Args
    /// (the body is parsed whatever its Content-Type).
    /// </summary>
    internal sealed class StubRequest
    {
        public string Method;
        public string Path;
        public NameValueCollection Query;
        public NameValueCollection Form;
        public NameValueCollection Args;
        public string Body;
        public HttpListenerContext Context;

        public string Arg(string name)
        {
            return (Args[name] ?? string.Empty).Trim();
        }
    }

    /// <summary>
    /// A route answers a request (returns true) or passes it on (false).
    /// </summary>
    internal delegate bool StubRoute(StubRequest request);

    internal static class Program
    {
        public static int Port;
        public static string BaseUrl;
        public static string Folder;
        private static string _logPath;
        private static readonly object LogLock = new object();
        public static readonly List<StubRoute> Routes = new List<StubRoute>();

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: StubServer.exe <port> <folder>");
                return 2;
            }

            Port = int.Parse(args[0]);
            Folder = Path.GetFullPath(args[1]);
            BaseUrl = "http://127.0.0.1:" + Port;
            _logPath = Path.Combine(Folder, "stubserver.log");
            StubSetup.Start();

            var listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            Log("listening on " + BaseUrl + ", folder " + Folder);
            Console.CancelKeyPress += (s, e) => { StubSetup.Stop(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { StubSetup.Stop(); };
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        public static void Log(string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + message;
            lock (LogLock)
            {
                Console.WriteLine(line);
                try { File.AppendAllText(_logPath, line + Environment.NewLine, Encoding.UTF8); } catch { }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            try
            {
                var request = new StubRequest
                {
                    Context = context,
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.AbsolutePath,
                    Query = HttpUtility.ParseQueryString(context.Request.Url.Query),
                };
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                request.Body = body;
                request.Form = HttpUtility.ParseQueryString(body);
                request.Args = new NameValueCollection(request.Query);
                request.Args.Add(request.Form);
                Log(request.Method + " " + request.Path);
                foreach (StubRoute route in Routes)
                {
                    if (route(request))
                    {
                        return;
                    }
                }

                Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
            }
            catch (Exception ex)
            {
                Log("error: " + ex);
                try { Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch { }
            }
        }

        public static void ReplyText(StubRequest request, string text, string contentType = "text/plain")
        {
            Reply(request.Context, 200, contentType + "; charset=utf-8", new UTF8Encoding(false).GetBytes(text ?? string.Empty));
        }

        public static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.OutputStream.Close();
        }
    }
}
