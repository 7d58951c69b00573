/*
 * Stand-in for Microsoft.Web.WebView2.Core and its Edge runtime, which exist only on Windows: the
 * members that QuariRaDwgRunner.cs and MainWindow.cs use, handed on to Debian's Chromium through
 * PuppeteerSharp. Every event is raised on the UI thread of the control that created the view.
 * Requests are intercepted: web resource filters first, then virtual host folders; anything else
 * fails, as there is no network. The page gets window.chrome.webview through two exposed functions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled, ConnectionAborted }

    public sealed class CoreWebView2EnvironmentOptions
    {
        public string Language { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        internal IBrowser Browser;
        internal int Views;
        public string BrowserVersionString { get; private set; }

        /// <summary>
        /// Starts Chromium headless with the user data folder. The browser folder is the argument,
        /// else WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, else /usr/bin.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? "/usr/bin";
            string executable = Path.Combine(folder, "chromium");
            if (!File.Exists(executable)) throw new WebView2RuntimeNotFoundException("Chromium fehlt: " + executable);
            var args = new List<string> { "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--lang=" + (options?.Language ?? "de-DE") };
            if (Environment.UserName == "root") args.Add("--no-sandbox");
            var browser = await Puppeteer.LaunchAsync(new LaunchOptions { ExecutablePath = executable, Headless = true, UserDataDir = userDataFolder, Args = args.ToArray(), DefaultViewport = null });
            // BrowserVersionString gets the product string that Chromium reports through
            // Puppeteer, not the bare version number that WebView2 gives for the Edge runtime.
            return new CoreWebView2Environment { Browser = browser, BrowserVersionString = await browser.GetVersionAsync() };
        }

        /// <summary>
        /// ReasonPhrase is dropped and never reaches the page, unlike WebView2, whose response
        /// carries it as the status text.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, Headers = Headers };
        }

        internal void Release()
        {
            if (--Views == 0) Task.Run(() => Browser.CloseAsync()).Wait(5000);
        }
    }

    /// <summary>
    /// Setting any of these changes nothing in this stub, and every default but IsWebMessageEnabled
    /// is false, whereas WebView2 starts all of them true and applies them to the page.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string Headers;
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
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
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal bool IsString;
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
        public string TryGetWebMessageAsString()
        {
            if (!IsString) throw new ArgumentException("Die Nachricht ist keine Zeichenkette.");
            return System.Text.Json.JsonSerializer.Deserialize<string>(WebMessageAsJson);
        }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public Exception InitializationException { get; internal set; }
    }

    public sealed class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();
        public void Complete() { Done.TrySetResult(true); }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }

    public sealed class CoreWebView2
    {
        const string Bridge = @"(() => {
            if (window.chrome && window.chrome.webview) return;
            const target = new EventTarget();
            window.chrome = window.chrome || {};
            window.chrome.webview = {
                postMessage: data => { window.__webview2Post(JSON.stringify(data === undefined ? null : data), location.href, typeof data === 'string'); },
                addEventListener: (type, listener, options) => target.addEventListener(type, listener, options),
                removeEventListener: (type, listener, options) => target.removeEventListener(type, listener, options),
                __dispatch: data => target.dispatchEvent(new MessageEvent('message', { data }))
            };
            const open = window.open;
            window.open = (url, ...rest) => { window.__webview2Opened = url ? new URL(url, location.href).href : 'about:blank'; return open.call(window, url, ...rest); };
            let title = null;
            setInterval(() => { if (document.title !== title) { title = document.title; window.__webview2Title(title); } }, 250);
        })()";

        readonly CoreWebView2Environment environment;
        readonly SynchronizationContext ui;
        readonly List<Regex> filters = new List<Regex>();
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> scripts = new List<string>();
        readonly HashSet<ITarget> popups = new HashSet<ITarget>();
        IPage page;
        Task adopting = Task.CompletedTask;
        internal bool Closed;
        readonly ManualResetEventSlim closing = new ManualResetEventSlim();

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        /// <summary>
        /// PermissionRequested is declared but never raised here, so a page's permission request is
        /// not offered to a handler as in WebView2.
        /// </summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> WindowCloseRequested;

        CoreWebView2(CoreWebView2Environment env, SynchronizationContext context) { environment = env; ui = context; }

        internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment env, SynchronizationContext context, System.Drawing.Size size)
        {
            var core = new CoreWebView2(env, context);
            env.Browser.Disconnected += delegate { context.Post(_ => { if (!core.Closed) core.ProcessFailed?.Invoke(core, new CoreWebView2ProcessFailedEventArgs()); }, null); };
            await core.AttachAsync(await env.Browser.NewPageAsync(), size);
            return core;
        }

        async Task AttachAsync(IPage target, System.Drawing.Size size)
        {
            page = target;
            await target.SetViewportAsync(new ViewPortOptions { Width = size.Width > 0 ? size.Width : 1024, Height = size.Height > 0 ? size.Height : 768 });
            await target.ExposeFunctionAsync<string, string, bool, bool>("__webview2Post", (json, source, isString) =>
            {
                ui.Post(_ => { if (!Closed) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json, Source = source, IsString = isString }); }, null);
                return true;
            });
            await target.ExposeFunctionAsync<string, bool>("__webview2Title", title =>
            {
                ui.Post(_ => { if (Closed) return; DocumentTitle = title; DocumentTitleChanged?.Invoke(this, null); }, null);
                return true;
            });
            await target.EvaluateExpressionOnNewDocumentAsync(Bridge);
            await target.SetRequestInterceptionAsync(true);
            target.Request += OnRequest;
            target.Popup += OnPopup;
            target.Close += delegate { ui.Post(_ => { if (!Closed && page == target) WindowCloseRequested?.Invoke(this, null); }, null); };
            target.Error += delegate { ui.Post(_ => { if (!Closed && page == target) ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs()); }, null); };
        }

        internal void Resize(System.Drawing.Size size)
        {
            if (!Closed && size.Width > 0 && size.Height > 0) page.SetViewportAsync(new ViewPortOptions { Width = size.Width, Height = size.Height }).ContinueWith(t => t.Exception);
        }

        internal PuppeteerSharp.Input.IMouse Mouse { get { return page.Mouse; } }
        internal PuppeteerSharp.Input.IKeyboard Keyboard { get { return page.Keyboard; } }

        internal void Close()
        {
            if (Closed) return;
            Closed = true;
            closing.Set();
            if (!page.IsClosed) Task.Run(() => page.CloseAsync()).Wait(5000);
        }

        /// <summary>Runs a handler on the UI thread and waits for it, or until the view is closed (the UI thread may be gone by then).</summary>
        void Send(Action action)
        {
            var done = new ManualResetEventSlim();
            ui.Post(_ => { try { if (!Closed) action(); } finally { done.Set(); } }, null);
            WaitHandle.WaitAny(new[] { done.WaitHandle, closing.WaitHandle });
        }

        async void OnRequest(object sender, RequestEventArgs e)
        {
            var request = e.Request;
            try
            {
                if (Closed) { await request.AbortAsync(); return; }
                if (request.IsNavigationRequest && request.Frame != null && request.Frame.ParentFrame == null)
                {
                    var starting = new CoreWebView2NavigationStartingEventArgs { Uri = request.Url };
                    Send(() => NavigationStarting?.Invoke(this, starting));
                    if (starting.Cancel) { await request.AbortAsync(RequestAbortErrorCode.Aborted); return; }
                }
                CoreWebView2WebResourceResponse response = null;
                if (filters.Any(f => f.IsMatch(request.Url)))
                {
                    var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = request.Url, Method = request.Method.Method } };
                    Send(() => WebResourceRequested?.Invoke(this, args));
                    response = args.Response;
                }
                Uri uri;
                string folder;
                if (response == null && System.Uri.TryCreate(request.Url, UriKind.Absolute, out uri) && hosts.TryGetValue(uri.Host, out folder))
                {
                    string file = Path.GetFullPath(Path.Combine(folder, System.Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
                    response = file.StartsWith(Path.GetFullPath(folder)) && File.Exists(file)
                        ? new CoreWebView2WebResourceResponse { Content = File.OpenRead(file), StatusCode = 200, Headers = "Content-Type: " + ContentType(file) }
                        : new CoreWebView2WebResourceResponse { StatusCode = 404, Headers = "" };
                }
                if (response == null) { await request.AbortAsync(RequestAbortErrorCode.InternetDisconnected); return; }
                var body = new MemoryStream();
                if (response.Content != null) using (response.Content) response.Content.CopyTo(body);
                var headers = new Dictionary<string, object>();
                foreach (string line in (response.Headers ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0 && !line.StartsWith("Content-Length", StringComparison.OrdinalIgnoreCase)) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                await request.RespondAsync(new ResponseData { Status = (System.Net.HttpStatusCode)response.StatusCode, BodyData = body.ToArray(), Headers = headers });
            }
            catch (Exception)
            {
                try { await request.AbortAsync(); } catch (Exception) { }
            }
        }

        static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "text/javascript";
                case ".css": return "text/css";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                default: return "application/octet-stream";
            }
        }

        /// <summary>window.open (the address it was given is kept by the bridge): the handler may give a NewWindow, which takes over the popup page; otherwise the popup is closed.</summary>
        void OnPopup(object sender, PopupEventArgs e)
        {
            if (!popups.Add(e.PopupPage.Target)) return;
            ui.Post(async _ =>
            {
                var popup = e.PopupPage;
                var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = await page.EvaluateExpressionAsync<string>("window.__webview2Opened") };
                if (!Closed) NewWindowRequested?.Invoke(this, args);
                if (args.Deferral != null) await args.Deferral.Done.Task;
                if (args.NewWindow != null) await (args.NewWindow.adopting = args.NewWindow.AdoptAsync(popup));
                else await popup.CloseAsync();
            }, null);
        }

        async Task AdoptAsync(IPage popup)
        {
            var own = page;
            await AttachAsync(popup, new System.Drawing.Size());
            await own.CloseAsync();
            foreach (var script in new[] { Bridge }.Concat(scripts)) await popup.EvaluateExpressionAsync(script);
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            // ResourceContext is ignored, so the filter matches requests of every kind, whereas
            // WebView2 limits it to the given context.
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$"));
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored, so pages of any origin may load from the folder, whereas
            // WebView2 applies Deny, Allow or DenyCors to pages of other origins.
            hosts[hostName] = folderPath;
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            await page.EvaluateExpressionOnNewDocumentAsync(javaScript);
            return scripts.Count.ToString();
        }

        /// <summary>
        /// An invalid address does not throw here: like any other failure, it ends in
        /// NavigationCompleted with OperationCanceled, while WebView2 throws ArgumentException at
        /// once.
        /// </summary>
        public void Navigate(string uri) { NavigateAsync(uri).ContinueWith(t => t.Exception); }

        async Task NavigateAsync(string uri)
        {
            var completed = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true };
            try
            {
                var response = await page.GoToAsync(uri);
                if (response != null && !response.Ok) completed = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.Unknown };
            }
            catch (Exception)
            {
                completed = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled };
            }
            if (!Closed) NavigationCompleted?.Invoke(this, completed);
        }

        /// <summary>Dispatches a 'message' event whose data is the parsed JSON.</summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            // IsWebMessageEnabled is read neither here nor by the bridge, so messages still flow
            // both ways when it is false, unlike WebView2, where turning it off stops them.
            if (!Closed) page.EvaluateExpressionAsync("window.chrome.webview.__dispatch(" + webMessageAsJson + ")").ContinueWith(t => t.Exception);
        }

        /// <summary>The JSON of the script's completion value; "null" for undefined or an exception. A promise is not awaited.</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            await adopting;
            try
            {
                return await page.EvaluateExpressionAsync<string>("(() => { try { const value = (0, eval)(" + System.Text.Json.JsonSerializer.Serialize(javaScript) +
                    "); const json = JSON.stringify(value); return json === undefined ? 'null' : json; } catch (e) { return 'null'; } })()");
            }
            catch (PuppeteerException)
            {
                return "null";
            }
        }

        /// <summary>
        /// imageFormat is ignored and the stream always gets a PNG, while WebView2 writes a JPEG
        /// when Jpeg is asked for.
        /// </summary>
        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            byte[] image = await ScreenshotAsync();
            await imageStream.WriteAsync(image, 0, image.Length);
        }

        internal Task<byte[]> ScreenshotAsync() { return page.ScreenshotDataAsync(); }
    }
}
