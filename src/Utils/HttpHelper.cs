using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace GameLauncher.Utils
{
    public sealed class DownloadProgressInfo
    {
        public long DownloadedBytes { get; set; }

        /// <summary>
        /// Zero or less when the server sends no length.
        /// </summary>
        public long TotalBytes { get; set; }

        public double SpeedBytesPerSecond { get; set; }
    }

    /// <summary>
    /// Plain HTTP calls over HttpWebRequest. Errors are not caught here: callers see the original
    /// WebException, so a 404 can be told apart (UpdateManager.IsHttpNotFound). URLs and bodies
    /// are never logged because they carry openkey, access_token and pfkey.
    /// </summary>
    public static class HttpHelper
    {
        private const int DefaultTimeoutMs = 30000;
        private const string FormContentType = "application/x-www-form-urlencoded";

        public static string DownloadString(string url)
        {
            return DownloadString(url, DefaultTimeoutMs);
        }

        public static string DownloadString(string url, int timeoutMs)
        {
            HttpWebRequest request = CreateRequest(url, "GET", timeoutMs);
            return ReadResponse(request);
        }

        public static string PostString(string url, string data)
        {
            return PostString(url, data, FormContentType, DefaultTimeoutMs);
        }

        /// <summary>
        /// An empty body is still sent as a POST with Content-Length 0.
        /// </summary>
        public static string PostString(string url, string data, string contentType, int timeoutMs)
        {
            HttpWebRequest request = CreateRequest(url, "POST", timeoutMs);
            byte[] body = Encoding.UTF8.GetBytes(data ?? string.Empty);
            request.ContentType = string.IsNullOrEmpty(contentType) ? FormContentType : contentType;
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            return ReadResponse(request);
        }

        /// <summary>
        /// Overwrites filePath and reports cumulative progress after each block.
        /// </summary>
        public static void DownloadFile(string url, string filePath, Action<DownloadProgressInfo> progress)
        {
            HttpWebRequest request = CreateRequest(url, "GET", DefaultTimeoutMs);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream responseStream = response.GetResponseStream())
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var info = new DownloadProgressInfo { TotalBytes = response.ContentLength };
                var stopwatch = Stopwatch.StartNew();
                byte[] buffer = new byte[81920];
                int read;
                while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fileStream.Write(buffer, 0, read);
                    info.DownloadedBytes += read;
                    double seconds = stopwatch.Elapsed.TotalSeconds;
                    info.SpeedBytesPerSecond = seconds > 0 ? info.DownloadedBytes / seconds : 0;
                    if (progress != null)
                    {
                        progress(info);
                    }
                }
            }
        }

        private static HttpWebRequest CreateRequest(string url, string method, int timeoutMs)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.UserAgent = "GameLauncher/" + LauncherVersion.GetCurrent();
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }

        /// <summary>
        /// Decodes by the response charset, UTF-8 when it names none, and drops a leading BOM.
        /// </summary>
        private static string ReadResponse(HttpWebRequest request)
        {
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream responseStream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                if (responseStream != null)
                {
                    responseStream.CopyTo(buffer);
                }

                Encoding encoding = Encoding.UTF8;
                try
                {
                    if (!string.IsNullOrWhiteSpace(response.CharacterSet))
                    {
                        encoding = Encoding.GetEncoding(response.CharacterSet.Trim('"'));
                    }
                }
                catch (ArgumentException)
                {
                }

                string text = encoding.GetString(buffer.ToArray());
                return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
            }
        }
    }
}
