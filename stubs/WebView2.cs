// Stand-in for Microsoft Edge WebView2 (only the members ClipPanel calls) on machines without it: the
// page runs in Debian's `chromium`, headless, driven over the Chrome DevTools Protocol. Nothing is
// drawn into the control; CapturePreviewAsync shows what the page looks like.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    class WebView2RuntimeNotFoundException(string message) : Exception(message);
    /// <summary>
    /// Options are never read in this stub. CreateAsync accepts them and ignores them, whereas
    /// WebView2 applies them to the environment it creates.
    /// </summary>
    class CoreWebView2EnvironmentOptions;
    enum CoreWebView2HostResourceAccessKind { Deny, Allow }
    enum CoreWebView2CapturePreviewImageFormat { Png }
    enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri => uri;
        public bool Cancel { get; set; }
    }

    class CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status = CoreWebView2WebErrorStatus.Unknown) : EventArgs
    {
        public bool IsSuccess => ok;
        public CoreWebView2WebErrorStatus WebErrorStatus => status;
    }

    /// <summary>
    /// Unlike WebView2's arguments, these carry no Uri. The new page already exists when the event
    /// is raised, and Handled closes it rather than preventing it.
    /// </summary>
    class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    class CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind => kind;
    }

    class CoreWebView2WebMessageReceivedEventArgs(string message) : EventArgs
    {
        public string TryGetWebMessageAsString() => message;
    }

    // Kept only; a headless page has no menus, zoom or keys to turn off.
    class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    class CoreWebView2Environment
    {
        internal string Exe = "", UserData = "";

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions? options)
        {
            // As with WebView2, a folder named by the caller or the variable is the only place looked.
            string? dir = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            // With no folder named, this stub searches each PATH directory for an executable file
            // called chromium, whereas WebView2 uses its installed runtime.
            string? exe = (dir != null ? [dir] : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':'))
                .Select(d => Path.Combine(d, "chromium")).FirstOrDefault(File.Exists);
            return exe == null
                ? throw new WebView2RuntimeNotFoundException("no chromium in " + (dir ?? "PATH"))
                : Task.FromResult(new CoreWebView2Environment { Exe = exe, UserData = userDataFolder });
        }
    }

    class CoreWebView2
    {
        // The page side of chrome.webview; the binding carries page-to-host messages.
        private const string Boot = "(()=>{const b=__webview,w=new EventTarget;w.postMessage=m=>b(m);(window.chrome||={}).webview=w})()";
        private readonly Process _proc;
        private readonly SynchronizationContext _ui;
        private readonly ClientWebSocket _ws = new();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> _calls = new();
        private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _shut = [];
        private Task _send = Task.CompletedTask;
        private int _id;
        private string _target = "", _session = "";
        private bool _closed, _errorPage;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        private CoreWebView2(Process proc)
        {
            _proc = proc;
            // Events are raised on the thread that created the control, as WebView2 does.
            _ui = SynchronizationContext.Current ?? new();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Close();
        }

        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment env, Size size)
        {
            string port = Path.Combine(env.UserData, "DevToolsActivePort");
            File.Delete(port); // a stale file would point at a browser that is gone
            Process proc = Run(env.Exe, "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run " +
                $"--disable-background-networking --disable-component-update --disable-sync --user-data-dir=\"{env.UserData}\" " +
                $"--remote-debugging-port=0 --window-size={size.Width},{size.Height} about:blank");
            // Should this program be killed before ProcessExit runs, chromium still ends within a second.
            Run("sh", $"-c \"exec 2>/dev/null; while kill -0 {Process.GetCurrentProcess().Id} {proc.Id}; do sleep 1; done; kill -9 {proc.Id}\"");
            var core = new CoreWebView2(proc);
            try
            {
                string[] l = [];
                for (int i = 0; l.Length < 2; i++)
                {
                    if (core._proc.HasExited || i > 400) throw new InvalidOperationException("chromium did not start");
                    await Task.Delay(50);
                    try { l = File.ReadAllLines(port); } catch (IOException) { }
                }
                await core._ws.ConnectAsync(new Uri($"ws://127.0.0.1:{l[0]}{l[1]}"), default);
                _ = Task.Run(core.ReadAsync);
                JsonNode? t = await core.Call("Target.getTargets");
                core._target = (string)t!["targetInfos"]!.AsArray().First(x => (string?)x!["type"] == "page")!["targetId"]!;
                // Requests are held browser-wide, so a new window's are held too until the host says.
                await Task.WhenAll(core.Call("Fetch.enable"), core.Call("Target.setDiscoverTargets", new()
                {
                    ["discover"] = true, ["filter"] = new JsonArray(new JsonObject { ["type"] = "page" }),
                }));
                t = await core.Call("Target.attachToTarget", new() { ["targetId"] = core._target, ["flatten"] = true });
                core._session = (string)t!["sessionId"]!;
                await Task.WhenAll(core.Call("Page.enable"), core.Call("Inspector.enable"), core.Call("Runtime.enable"),
                    core.Call("Runtime.addBinding", new() { ["name"] = "__webview" }),
                    core.Call("Page.addScriptToEvaluateOnNewDocument", new() { ["source"] = Boot }),
                    core.Resize(size));
                return core;
            }
            catch { core.Close(); throw; }
        }

        private static Process Run(string file, string args)
        {
            // Chromium's complaints (no dbus here) stay out of the program's own stderr.
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true })!;
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>
        /// The access kind is ignored in this stub, so a mapped host's files are served to every
        /// request, whereas WebView2 applies the Deny and Allow kinds.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind) => _hosts[hostName] = folderPath;

        public void Navigate(string uri) => Call("Page.navigate", new() { ["url"] = uri });

        public void PostWebMessageAsString(string webMessageAsString) => Call("Runtime.evaluate", new()
        {
            ["expression"] = "chrome.webview.dispatchEvent(new MessageEvent('message',{data:"
                + JsonValue.Create(webMessageAsString).ToJsonString() + "}))",
        });

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            JsonNode? r = await Call("Runtime.evaluate", new()
            {
                ["expression"] = javaScript, ["returnByValue"] = true, ["userGesture"] = true,
            });
            return r?["exceptionDetails"] == null ? r?["result"]?["value"]?.ToJsonString() ?? "null" : "null";
        }

        /// <summary>
        /// The format argument is ignored in this stub and the stream always receives PNG bytes,
        /// whereas WebView2 writes the format it is asked for.
        /// </summary>
        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            JsonNode? r = await Call("Page.captureScreenshot", new() { ["format"] = "png" });
            byte[] png = Convert.FromBase64String((string)r!["data"]!);
            await imageStream.WriteAsync(png, 0, png.Length);
        }

        // The page gets the control's size, which the window size alone does not give in headless.
        internal Task<JsonNode?> Resize(Size size) => Call("Emulation.setDeviceMetricsOverride", new()
        {
            ["width"] = size.Width, ["height"] = size.Height, ["deviceScaleFactor"] = 1, ["mobile"] = false,
        });

        private Task<JsonNode?> Call(string method, JsonObject? args = null, string? session = null)
        {
            int id = Interlocked.Increment(ref _id);
            var done = _calls[id] = new(TaskCreationOptions.RunContinuationsAsynchronously);
            var msg = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = args ?? new() };
            // Calls go to the page once it is attached, before that to the browser.
            if ((session ??= _session).Length > 0) msg["sessionId"] = session;
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(msg.ToJsonString()));
            // The socket takes one send at a time, and messages must keep their order.
            lock (_calls)
                _send = _send.ContinueWith(async _ =>
                {
                    try { await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, default); }
                    catch (Exception e) { done.TrySetException(e); }
                }, TaskScheduler.Default).Unwrap();
            return done.Task;
        }

        private async Task ReadAsync()
        {
            var buf = new byte[65536];
            var ms = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), default);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    JsonNode m = JsonNode.Parse(ms.ToArray())!;
                    ms.SetLength(0);
                    if (m["id"] is not { } id) _ui.Post(_ => OnEvent(m), null);
                    else if (_calls.TryRemove((int)id, out var done))
                    {
                        if (m["error"] is { } err) done.TrySetException(new InvalidOperationException(err.ToJsonString()));
                        else done.TrySetResult(m["result"]);
                    }
                }
            }
            catch { /* the browser is gone */ }
            foreach (var done in _calls.Values) done.TrySetException(new InvalidOperationException("chromium has ended"));
            if (!_closed) _ui.Post(_ => ProcessFailed?.Invoke(this,
                new(CoreWebView2ProcessFailedKind.BrowserProcessExited)), null);
        }

        private void OnEvent(JsonNode m)
        {
            JsonNode p = m["params"]!;
            switch ((string?)m["method"])
            {
                case "Fetch.requestPaused":
                    Serve(p);
                    break;
                case "Runtime.bindingCalled":
                    WebMessageReceived?.Invoke(this, new((string)p["payload"]!));
                    break;
                case "Inspector.targetCrashed":
                    ProcessFailed?.Invoke(this, new(CoreWebView2ProcessFailedKind.RenderProcessExited));
                    break;
                case "Page.frameNavigated" when p["frame"]!["parentId"] == null:
                    _errorPage = p["frame"]!["unreachableUrl"] != null;
                    break;
                case "Page.loadEventFired":
                    NavigationCompleted?.Invoke(this, new(!_errorPage));
                    break;
                case "Target.targetCreated" when (string)p["targetInfo"]!["targetId"]! is var id && id != _target:
                    var e = new CoreWebView2NewWindowRequestedEventArgs();
                    NewWindowRequested?.Invoke(this, e);
                    if (e.Handled)
                    {
                        _shut.Add(id);
                        Call("Target.closeTarget", new() { ["targetId"] = id }, "");
                    }
                    break;
            }
        }

        private void Serve(JsonNode p)
        {
            string id = (string)p["requestId"]!, url = (string)p["request"]!["url"]!, frame = (string)p["frameId"]!;
            var e = new CoreWebView2NavigationStartingEventArgs(url);
            if ((string?)p["resourceType"] == "Document" && frame == _target) NavigationStarting?.Invoke(this, e);
            // The new window's own requests may come after it was refused; they never leave.
            if (e.Cancel || _shut.Contains(frame))
            {
                Call("Fetch.failRequest", new() { ["requestId"] = id, ["errorReason"] = "Aborted" }, "");
                // As WebView2 does, a cancelled navigation completes as unsuccessful.
                if (e.Cancel) NavigationCompleted?.Invoke(this, new(false, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            var uri = new Uri(url);
            if (!_hosts.TryGetValue(uri.Host, out string? dir))
            {
                Call("Fetch.continueRequest", new() { ["requestId"] = id }, "");
                return;
            }
            string file = Path.Combine(dir, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/'));
            bool found = File.Exists(file);
            Call("Fetch.fulfillRequest", new()
            {
                ["requestId"] = id, ["responseCode"] = found ? 200 : 404,
                ["responseHeaders"] = new JsonArray(new JsonObject { ["name"] = "Content-Type", ["value"] = Mime(file) }),
                ["body"] = found ? Convert.ToBase64String(File.ReadAllBytes(file)) : "",
            }, "");
        }

        private static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" => "text/html;charset=utf-8",
            ".js" => "text/javascript;charset=utf-8",
            ".css" => "text/css;charset=utf-8",
            ".json" => "application/json",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "application/octet-stream",
        };

        internal void Close()
        {
            _closed = true;
            // Its child processes end by themselves once the browser process is gone.
            // Waiting frees the profile for the next chromium that uses it.
            try { _proc.Kill(); _proc.WaitForExit(5000); }
            catch { /* already gone */ }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // In this stub, a later call keeps the first browser whatever environment it is given,
            // whereas WebView2 throws when the environment differs.
            CoreWebView2 ??= await CoreWebView2.StartAsync(environment, Size);
            // Disposed while chromium was starting: nothing is left to show it.
            if (IsDisposed) CoreWebView2.Close();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            CoreWebView2?.Resize(Size);
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
