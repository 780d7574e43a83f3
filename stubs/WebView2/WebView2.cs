// Stand-in for the WebView2 SDK (a browser engine whose runtime needs Windows). It keeps only the
// members that SyraLor calls, records navigations, mappings, host objects and posted messages,
// raises its events, and renders nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext
    {
        All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack,
        EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited,
        UtilityProcessExited, SandboxHelperProcessExited, GpuProcessExited, PpapiPluginProcessExited,
        PpapiBrokerProcessExited, UnknownProcessExited
    }

    public enum CoreWebView2MoveFocusReason { Programmatic, Next, Previous }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    /// <summary>The browser environment: where the runtime and the user data would live.</summary>
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string browserFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            BrowserExecutableFolder = browserFolder ?? "";
            UserDataFolder = userDataFolder ?? "";
            Options = options;
        }

        public string BrowserExecutableFolder { get; private set; }
        public string UserDataFolder { get; private set; }
        public CoreWebView2EnvironmentOptions Options { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            // Nothing is located or started here, so this succeeds on any machine, unlike the real
            // CreateAsync, which fails with WebView2RuntimeNotFoundException when no WebView2
            // runtime can be found.
            return Task.FromResult(new CoreWebView2Environment(browserExecutableFolder, userDataFolder, options));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse(content, statusCode, reasonPhrase, headers);
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }

        internal CoreWebView2Settings()
        {
            AreDevToolsEnabled = true;
            AreBrowserAcceleratorKeysEnabled = true;
            AreDefaultContextMenusEnabled = true;
            IsStatusBarEnabled = true;
        }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        private readonly Dictionary<string, string> _h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2HttpRequestHeaders(IDictionary<string, string> headers)
        {
            if (headers != null) foreach (KeyValuePair<string, string> kv in headers) _h[kv.Key] = kv.Value;
        }

        public bool Contains(string name) { return name != null && _h.ContainsKey(name); }

        public string GetHeader(string name)
        {
            string v;
            return name != null && _h.TryGetValue(name, out v) ? v : null;
        }

        public void SetHeader(string name, string value) { _h[name] = value; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, Stream content, IDictionary<string, string> headers)
        {
            Uri = uri;
            Method = method ?? "GET";
            Content = content;
            Headers = new CoreWebView2HttpRequestHeaders(headers);
        }

        public string Uri { get; set; }
        public string Method { get; set; }
        public Stream Content { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; private set; }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase ?? "";
            // The header text is kept as one raw string, whereas the real response exposes its
            // headers as a CoreWebView2HttpResponseHeaders collection.
            Headers = headers ?? "";
        }

        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        /// <summary>Header lines "Name: value" separated by '\n', as given to CreateWebResourceResponse.</summary>
        public string Headers { get; private set; }
    }

    public class CoreWebView2Deferral
    {
        private readonly Action _done;
        private int _completed;

        internal CoreWebView2Deferral(Action done) { _done = done; }

        public void Complete()
        {
            if (Interlocked.Exchange(ref _completed, 1) == 0 && _done != null) _done();
        }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        private readonly Action _done;
        private int _deferred;

        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceContext context, Action done)
        {
            Request = request;
            ResourceContext = context;
            _done = done;
        }

        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceContext ResourceContext { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }

        internal bool Deferred { get { return _deferred != 0; } }

        /// <summary>The request is answered when the deferral completes instead of when the handler returns.</summary>
        public CoreWebView2Deferral GetDeferral()
        {
            Interlocked.Exchange(ref _deferred, 1);
            return new CoreWebView2Deferral(_done);
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong id) { Uri = uri; NavigationId = id; }
        public string Uri { get; private set; }
        public ulong NavigationId { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong id, bool ok) { NavigationId = id; IsSuccess = ok; }
        public ulong NavigationId { get; private set; }
        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message)
        {
            Source = source;
            _message = message;
        }

        public string Source { get; private set; }

        public string TryGetWebMessageAsString()
        {
            if (_message == null) throw new ArgumentException("The message is not a string.");
            return _message;
        }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception ex) { InitializationException = ex; }
        public bool IsSuccess { get { return InitializationException == null; } }
        public Exception InitializationException { get; private set; }
    }

    /// <summary>Owns the browser inside the control; only focus moves are recorded.</summary>
    public class CoreWebView2Controller
    {
        internal CoreWebView2Controller(CoreWebView2 core) { CoreWebView2 = core; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public int FocusMoves { get; private set; }
        /// <summary>
        /// This only counts the call and ignores the reason; the real controller moves keyboard
        /// focus into the page or through its elements.
        /// </summary>
        public void MoveFocus(CoreWebView2MoveFocusReason reason) { FocusMoves++; }
    }

    /// <summary>
    /// The browser of one control. Nothing is loaded or run: calls are recorded in the lists
    /// below, Navigate raises NavigationStarting and NavigationCompleted, and the Page* methods
    /// act as the page would (post a message, request a resource, crash a renderer), raising the
    /// same events a real page causes. Events are raised later, on the thread that created the browser, as a real browser raises them.
    /// </summary>
    public class CoreWebView2
    {
        private readonly object _gate = new object();
        private readonly SynchronizationContext _sync;
        private readonly List<KeyValuePair<string, CoreWebView2WebResourceContext>> _filters = new List<KeyValuePair<string, CoreWebView2WebResourceContext>>();
        private ulong _navId;

        internal CoreWebView2(CoreWebView2Environment env, SynchronizationContext sync)
        {
            Environment = env;
            _sync = sync;
            Settings = new CoreWebView2Settings();
            Navigations = new List<string>();
            VirtualHostMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            HostObjects = new Dictionary<string, object>(StringComparer.Ordinal);
            DocumentCreatedScripts = new List<string>();
            ExecutedScripts = new List<string>();
            PostedWebMessages = new List<string>();
            DevToolsPort.Open(this);
        }

        internal object Gate { get { return _gate; } }
        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }

        public List<string> Navigations { get; private set; }
        public Dictionary<string, string> VirtualHostMappings { get; private set; }
        public Dictionary<string, object> HostObjects { get; private set; }
        public List<string> DocumentCreatedScripts { get; private set; }
        public List<string> ExecutedScripts { get; private set; }
        public List<string> PostedWebMessages { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void AddHostObjectToScript(string name, object rawObject)
        {
            // The object is only stored by name. The real SDK exposes it to page script through
            // chrome.webview.hostObjects, but here no script can reach it.
            lock (_gate) HostObjects[name] = rawObject;
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            lock (_gate) _filters.Add(new KeyValuePair<string, CoreWebView2WebResourceContext>(uri, resourceContext));
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored here and no file is ever served. The real SDK serves the
            // folder's files under this host and uses the access kind to decide whether pages of
            // other origins may load them.
            lock (_gate) VirtualHostMappings[hostName] = folderPath;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            int n;
            lock (_gate) { DocumentCreatedScripts.Add(javaScript); n = DocumentCreatedScripts.Count; }
            // The script is stored but never runs. The real SDK injects it into every new document
            // and returns its own id string.
            return Task.FromResult("script-" + n);
        }

        /// <summary>No script engine runs here: the script is recorded and its value is JSON null.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (_gate) ExecutedScripts.Add(javaScript);
            return Task.FromResult("null");
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            // The message is stored and never reaches a page; the real SDK delivers it to the
            // page's message listeners.
            lock (_gate) PostedWebMessages.Add(webMessageAsString);
        }

        /// <summary>
        /// Records the address and raises NavigationStarting; unless cancelled, NavigationCompleted
        /// follows, successful when the address maps to an existing file (or is not a mapped host).
        /// </summary>
        public void Navigate(string uri)
        {
            ulong id;
            lock (_gate) { Navigations.Add(uri); id = ++_navId; }
            Raise(delegate
            {
                var start = new CoreWebView2NavigationStartingEventArgs(uri, id);
                EventHandler<CoreWebView2NavigationStartingEventArgs> s = NavigationStarting;
                if (s != null) s(this, start);
                if (start.Cancel) return;
                Source = uri;
                // Success here depends only on whether a mapped address's file exists, since
                // nothing is fetched; the real browser reports the outcome of an actual load.
                var done = new CoreWebView2NavigationCompletedEventArgs(id, Resolves(uri));
                EventHandler<CoreWebView2NavigationCompletedEventArgs> c = NavigationCompleted;
                if (c != null) c(this, done);
            });
        }

        /// <summary>The file a mapped virtual-host address stands for, or null.</summary>
        public string MapToFile(string uri)
        {
            Uri u;
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out u)) return null;
            string folder;
            lock (_gate) { if (!VirtualHostMappings.TryGetValue(u.Host, out folder)) return null; }
            string rel = System.Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(folder, rel);
        }

        /// <summary>As the page's chrome.webview.postMessage(text).</summary>
        public void PageWebMessage(string message)
        {
            Raise(delegate
            {
                EventHandler<CoreWebView2WebMessageReceivedEventArgs> h = WebMessageReceived;
                if (h != null) h(this, new CoreWebView2WebMessageReceivedEventArgs(Source, message));
            });
        }

        /// <summary>As window.open(uri) in the page; true when a handler took it.</summary>
        public bool PageNewWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
            EventHandler<CoreWebView2NewWindowRequestedEventArgs> h = NewWindowRequested;
            if (h != null) h(this, e);
            return e.Handled;
        }

        public void PageProcessFailed(CoreWebView2ProcessFailedKind kind)
        {
            Raise(delegate
            {
                EventHandler<CoreWebView2ProcessFailedEventArgs> h = ProcessFailed;
                if (h != null) h(this, new CoreWebView2ProcessFailedEventArgs(kind));
            });
        }

        /// <summary>
        /// As a request from the page. A request that matches a filter goes to WebResourceRequested
        /// and completes with the handler's response (after its deferral, if it took one); one
        /// that matches none, or gets no response, is answered null (the browser's own loading).
        /// </summary>
        public Task<CoreWebView2WebResourceResponse> PageRequest(string uri, string method, Stream content, IDictionary<string, string> headers, CoreWebView2WebResourceContext context)
        {
            var tcs = new TaskCompletionSource<CoreWebView2WebResourceResponse>();
            if (!Filtered(uri, context))
            {
                tcs.SetResult(null);
                return tcs.Task;
            }
            CoreWebView2WebResourceRequestedEventArgs e = null;
            e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, method, content, headers), context,
                delegate { tcs.TrySetResult(e.Response); });
            Raise(delegate
            {
                try
                {
                    EventHandler<CoreWebView2WebResourceRequestedEventArgs> h = WebResourceRequested;
                    if (h != null) h(this, e);
                }
                finally
                {
                    if (!e.Deferred) tcs.TrySetResult(e.Response);
                }
            });
            return tcs.Task;
        }

        private bool Filtered(string uri, CoreWebView2WebResourceContext context)
        {
            lock (_gate)
            {
                foreach (KeyValuePair<string, CoreWebView2WebResourceContext> f in _filters)
                {
                    if (f.Value != CoreWebView2WebResourceContext.All && f.Value != context) continue;
                    if (Wildcard(f.Key, uri ?? "")) return true;
                }
            }
            return false;
        }

        private static bool Wildcard(string pat, string s)
        {
            int p = 0, i = 0, star = -1, mark = 0;
            while (i < s.Length)
            {
                if (p < pat.Length && (pat[p] == '?' || char.ToLowerInvariant(pat[p]) == char.ToLowerInvariant(s[i]))) { p++; i++; }
                else if (p < pat.Length && pat[p] == '*') { star = p++; mark = i; }
                else if (star >= 0) { p = star + 1; i = ++mark; }
                else return false;
            }
            while (p < pat.Length && pat[p] == '*') p++;
            return p == pat.Length;
        }

        private bool Resolves(string uri)
        {
            string file = MapToFile(uri);
            return file == null || File.Exists(file);
        }

        private void Raise(Action a)
        {
            if (_sync != null) _sync.Post(delegate { a(); }, null);
            else a();
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// The remote-debugging port: when the environment's browser arguments carry
    /// --remote-debugging-port=N, a loopback HTTP endpoint on N lets another process act as the
    /// page (the Page* methods) and read what was recorded. A plain stand-in for the browser's
    /// DevTools protocol: GET /state; POST /message (body = the text); POST /request?method=&amp;uri=
    /// (body = content); POST /new-window?uri=.
    /// </summary>
    internal static class DevToolsPort
    {
        internal static void Open(CoreWebView2 core)
        {
            string args = core.Environment != null && core.Environment.Options != null ? core.Environment.Options.AdditionalBrowserArguments ?? "" : "";
            const string key = "--remote-debugging-port=";
            int at = args.IndexOf(key, StringComparison.Ordinal);
            if (at < 0) return;
            string num = args.Substring(at + key.Length).Split(' ')[0];
            var l = new System.Net.HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + num + "/");
            try { l.Start(); } catch { return; }
            var t = new Thread(delegate () { while (l.IsListening) { try { Serve(core, l.GetContext()); } catch { } } });
            t.IsBackground = true;
            t.Start();
        }

        private static void Serve(CoreWebView2 core, System.Net.HttpListenerContext c)
        {
            string body;
            using (var r = new StreamReader(c.Request.InputStream, System.Text.Encoding.UTF8)) body = r.ReadToEnd();
            string path = c.Request.Url.AbsolutePath, reply;
            if (path == "/message") { core.PageWebMessage(body); reply = "{}"; }
            else if (path == "/new-window") reply = "{\"handled\":" + (core.PageNewWindow(c.Request.QueryString["uri"]) ? "true" : "false") + "}";
            else if (path == "/request")
            {
                var content = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(body));
                CoreWebView2WebResourceResponse res = core.PageRequest(c.Request.QueryString["uri"], c.Request.QueryString["method"], content,
                    null, CoreWebView2WebResourceContext.Fetch).Result;
                string text = "";
                if (res != null && res.Content != null) using (var rr = new StreamReader(res.Content, System.Text.Encoding.UTF8)) text = rr.ReadToEnd();
                reply = res == null ? "{\"handled\":false}" : "{\"handled\":true,\"status\":" + res.StatusCode + ",\"headers\":" + Q(res.Headers) + ",\"body\":" + Q(text) + "}";
            }
            else
            {
                var sb = new System.Text.StringBuilder("{\"source\":" + Q(core.Source));
                lock (core.Gate)
                {
                    sb.Append(",\"navigations\":").Append(Arr(core.Navigations)).Append(",\"hostObjects\":").Append(Arr(core.HostObjects.Keys));
                    sb.Append(",\"mappings\":").Append(Arr(System.Linq.Enumerable.Select(core.VirtualHostMappings, m => m.Key + "=" + m.Value))).Append(",\"documentScripts\":").Append(Arr(core.DocumentCreatedScripts));
                    sb.Append(",\"executedScripts\":").Append(Arr(core.ExecutedScripts)).Append(",\"posted\":").Append(Arr(core.PostedWebMessages)).Append('}');
                }
                reply = sb.ToString();
            }
            byte[] b = System.Text.Encoding.UTF8.GetBytes(reply);
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        private static string Arr(IEnumerable<string> items)
        {
            var sb = new System.Text.StringBuilder("[");
            foreach (string s in new List<string>(items)) sb.Append(sb.Length > 1 ? "," : "").Append(Q(s));
            return sb.Append(']').ToString();
        }

        private static string Q(string s)
        {
            var sb = new System.Text.StringBuilder("\"");
            foreach (char ch in s ?? "")
            {
                if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
                else if (ch < ' ') sb.Append("\\u").Append(((int)ch).ToString("x4"));
                else sb.Append(ch);
            }
            return sb.Append('"').ToString();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The browser control. It paints only its background colour.</summary>
    public class WebView2 : System.Windows.Forms.Control
    {
        private CoreWebView2Controller _coreWebView2Controller;
        private Color _defaultBackgroundColor = Color.White;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return _defaultBackgroundColor; }
            set { _defaultBackgroundColor = value; BackColor = value; }
        }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        /// <summary>Creates the browser once; later calls return at once.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                // Creation finishes before this method returns and the completion event is raised
                // synchronously, whereas the real control starts a browser process and completes
                // later.
                CoreWebView2Environment env = environment ?? CoreWebView2Environment.CreateAsync(null, null, null).Result;
                CoreWebView2 = new CoreWebView2(env, SynchronizationContext.Current);
                _coreWebView2Controller = new CoreWebView2Controller(CoreWebView2);
                EventHandler<CoreWebView2InitializationCompletedEventArgs> h = CoreWebView2InitializationCompleted;
                if (h != null) h(this, new CoreWebView2InitializationCompletedEventArgs(null));
            }
            return Task.FromResult(0);
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized.");
            return CoreWebView2.ExecuteScriptAsync(script);
        }
    }
}
