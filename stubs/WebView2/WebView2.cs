// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.Core and .WinForms), whose
// browser runtime exists only on Windows; built and referenced off Windows instead of the NuGet
// package. It renders nothing. The control shows the address, each script the form sends to the
// page (ExecuteScriptAsync) and one input line with two buttons: Navigate GETs the typed URL and
// raises NavigationStarting (which may cancel) and NavigationCompleted with the GET's status;
// Post raises WebMessageReceived with the typed text as the page's string message and the current
// address as its Source. Only the members the launcher uses exist. Like the other stand-ins it
// reaches this machine only: a URL on another host fails as CannotConnect without a request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        Timeout,
        ConnectionAborted,
        CannotConnect,
        OperationCanceled
    }

    public enum CoreWebView2WebResourceContext
    {
        Script
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        AllDomStorage = 1,
        Cookies = 2
    }

    public sealed class CoreWebView2EnvironmentOptions
    {
    }

    /// <summary>
    /// The browser process: here only a cookie store shared by the control's requests.
    /// </summary>
    public sealed class CoreWebView2Environment
    {
        internal CookieContainer Cookies = new CookieContainer();

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        /// <summary>
        /// The stand-in browser's version: this assembly's.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode,
            string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse
            {
                Content = Content,
                StatusCode = StatusCode,
                ReasonPhrase = ReasonPhrase,
                Headers = Headers
            };
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2Cookie
    {
        internal Cookie Cookie;

        public string Domain
        {
            get { return Cookie.Domain; }
        }
    }

    public sealed class CoreWebView2CookieManager
    {
        private readonly CoreWebView2Environment _environment;

        internal CoreWebView2CookieManager(CoreWebView2Environment environment)
        {
            _environment = environment;
        }

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var cookies = new List<CoreWebView2Cookie>();
            foreach (Cookie cookie in _environment.Cookies.GetCookies(new Uri(uri)))
            {
                cookies.Add(new CoreWebView2Cookie { Cookie = cookie });
            }
            return Task.FromResult(cookies);
        }

        public void DeleteCookie(CoreWebView2Cookie cookie)
        {
            cookie.Cookie.Expired = true;
        }
    }

    public sealed class CoreWebView2Profile
    {
        private readonly CoreWebView2Environment _environment;

        internal CoreWebView2Profile(CoreWebView2Environment environment)
        {
            _environment = environment;
        }

        /// <summary>
        /// Cookies are the only browsing data the stand-in keeps.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            if ((dataKinds & CoreWebView2BrowsingDataKinds.Cookies) != 0)
            {
                _environment.Cookies = new CookieContainer();
            }
            return Task.CompletedTask;
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
        public int HttpStatusCode { get; internal set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message)
        {
            Source = source;
            _message = message;
            WebMessageAsJson = new JavaScriptSerializer().Serialize(message);
        }

        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }

        public string TryGetWebMessageAsString()
        {
            return _message;
        }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase;
        internal string Headers;
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    /// <summary>
    /// The page side of the control. Navigations and messages come from its host control.
    /// </summary>
    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 _host;
        private int _scriptId;

        internal CoreWebView2(WinForms.WebView2 host, CoreWebView2Environment environment)
        {
            _host = host;
            Environment = environment;
            Settings = new CoreWebView2Settings();
            CookieManager = new CoreWebView2CookieManager(environment);
            Profile = new CoreWebView2Profile(environment);
        }

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        public CoreWebView2Profile Profile { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// Never raised: the stand-in loads no sub-resources (the page's scripts are not run).
        /// </summary>
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
#pragma warning restore CS0067

        public void Navigate(string uri)
        {
            _host.Navigate(uri);
        }

        /// <summary>
        /// The script is listed in the control, not run: there is no page to run it.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            _host.ShowScript(javaScript);
            return Task.FromResult("null");
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Task.FromResult((++_scriptId).ToString());
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
        }

        /// <summary>
        /// Nothing is rendered, so there is nothing to inspect.
        /// </summary>
        public void OpenDevToolsWindow()
        {
        }

        internal void RaiseNavigationStarting(CoreWebView2NavigationStartingEventArgs e)
        {
            NavigationStarting?.Invoke(this, e);
        }

        internal void RaiseNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e)
        {
            NavigationCompleted?.Invoke(this, e);
        }

        internal void RaiseWebMessageReceived(CoreWebView2WebMessageReceivedEventArgs e)
        {
            WebMessageReceived?.Invoke(this, e);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>
    /// The control: address, the scripts sent to the page, and an input line with Navigate and Post.
    /// </summary>
    public class WebView2 : Control
    {
        private readonly TextBox _address = new TextBox { Dock = DockStyle.Top, ReadOnly = true };
        private readonly Label _status = new Label { Dock = DockStyle.Top, Height = 20 };
        private readonly ListBox _sent = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, IntegralHeight = false };
        private readonly TextBox _detail = new TextBox { Dock = DockStyle.Bottom, Multiline = true, ReadOnly = true, Height = 110, ScrollBars = ScrollBars.Vertical };
        private readonly TextBox _input = new TextBox { Dock = DockStyle.Fill };
        private Action _untilHandle;
        private int _navigationId;

        public WebView2()
        {
            var navigate = new Button { Text = "Navigate", Dock = DockStyle.Right, Width = 90 };
            var post = new Button { Text = "Post", Dock = DockStyle.Right, Width = 90 };
            navigate.Click += (s, e) => Navigate(_input.Text.Trim());
            post.Click += (s, e) => Post(_input.Text);
            _sent.SelectedIndexChanged += (s, e) => _detail.Text = _sent.SelectedItem as string ?? string.Empty;
            var inputLine = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            inputLine.Controls.Add(_input);
            inputLine.Controls.Add(navigate);
            inputLine.Controls.Add(post);
            Controls.Add(_sent);
            Controls.Add(_detail);
            Controls.Add(inputLine);
            Controls.Add(_status);
            Controls.Add(_address);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The address of the page shown (null before the first navigation ends).
        /// </summary>
        public Uri Source { get; private set; }

        public double ZoomFactor { get; set; } = 1.0;

        /// <summary>
        /// Ready at once. The stand-in's tasks are all complete when returned, so no continuation
        /// depends on a synchronization context; events are raised through this control's thread.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment());
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// What the Navigate button does: raised from the message loop, NavigationStarting (which
        /// may cancel), a GET of the URL, then NavigationCompleted with its status.
        /// </summary>
        public void Navigate(string uri)
        {
            if (CoreWebView2 == null || string.IsNullOrWhiteSpace(uri))
            {
                return;
            }

            int id = Interlocked.Increment(ref _navigationId);
            Later(() => StartNavigation(id, uri));
        }

        /// <summary>
        /// What the Post button does: the page posts the text as a string message.
        /// </summary>
        public void Post(string message)
        {
            if (InvokeRequired)
            {
                Later(() => Post(message));
                return;
            }

            if (CoreWebView2 != null)
            {
                string source = Source != null ? Source.AbsoluteUri : "about:blank";
                CoreWebView2.RaiseWebMessageReceived(new CoreWebView2WebMessageReceivedEventArgs(source, message ?? string.Empty));
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Action pending = _untilHandle;
            _untilHandle = null;
            if (pending != null)
            {
                BeginInvoke(pending);
            }
        }

        /// <summary>
        /// Runs the action from this control's message loop, as the browser raises its events.
        /// </summary>
        private void Later(Action action)
        {
            if (IsHandleCreated)
            {
                BeginInvoke(action);
            }
            else
            {
                _untilHandle += action;
            }
        }

        internal void ShowScript(string script)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ShowScript(script)));
                return;
            }

            _sent.Items.Add(script);
            _sent.TopIndex = _sent.Items.Count - 1;
        }

        private void StartNavigation(int id, string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            CoreWebView2.RaiseNavigationStarting(starting);
            if (starting.Cancel)
            {
                _status.Text = "已取消: " + uri;
                CoreWebView2.RaiseNavigationCompleted(new CoreWebView2NavigationCompletedEventArgs
                {
                    WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled
                });
                return;
            }

            _status.Text = "正在打开: " + uri;
            CookieContainer cookies = CoreWebView2.Environment.Cookies;
            Task.Run(() => Get(uri, cookies)).ContinueWith(t => Later(() =>
            {
                CoreWebView2NavigationCompletedEventArgs completed = t.Result;
                if (id != _navigationId)
                {
                    // A later navigation replaced this one before it ended.
                    completed = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.ConnectionAborted };
                }
                else
                {
                    Uri.TryCreate(uri, UriKind.Absolute, out Uri source);
                    Source = source;
                    _address.Text = uri;
                    _status.Text = completed.HttpStatusCode > 0
                        ? "HTTP " + completed.HttpStatusCode
                        : completed.WebErrorStatus.ToString();
                }
                CoreWebView2.RaiseNavigationCompleted(completed);
            }));
        }

        private static CoreWebView2NavigationCompletedEventArgs Get(string uri, CookieContainer cookies)
        {
            var result = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.CannotConnect };
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri target) || !target.IsLoopback
                || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
            {
                return result;
            }

            HttpWebResponse response = null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(target);
                request.Timeout = 15000;
                request.CookieContainer = cookies;
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    result.WebErrorStatus = ex.Status == WebExceptionStatus.Timeout
                        ? CoreWebView2WebErrorStatus.Timeout
                        : CoreWebView2WebErrorStatus.CannotConnect;
                    return result;
                }
            }

            using (response)
            {
                result.HttpStatusCode = (int)response.StatusCode;
                result.IsSuccess = result.HttpStatusCode < 400;
                result.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown;
            }
            return result;
        }
    }
}
