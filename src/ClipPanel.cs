/*
 * A frameless, always-on-top WinForms window hosts a WebView2 page and exchanges JSON string
 * messages with it. Creating the handle starts StartAsync, which extracts the embedded web files,
 * maps two virtual hosts and loads the page. Until the page sends ready, Emit queues outgoing
 * messages in _pending; the ready handler posts init first and then flushes the queue. HandleAsync
 * sends incoming commands either to the host form or to local file work: saving state, OCR, and
 * exporting or importing boards with their images. A web process failure, a failed navigation or
 * the 20-second watch timer reloads the page, and _reloads caps the navigation and timer retries
 * at three.
 */
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using Valnovik.Common;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ClipGrid;

/// <summary>The board: one frameless window hosting the web app.</summary>
internal sealed class ClipPanel : Form
{
    /// <summary>
    /// Receives most commands from the page, and holds the settings that hideOnBlur is read from.
    /// </summary>
    private readonly HostForm _host;
    /// <summary>
    /// When non-null, a self test is running. The window size is neither read nor saved, saved
    /// state is not loaded, deactivation does not hide the panel, and WebView2 user data goes under
    /// this folder.
    /// </summary>
    private readonly string? _selfTestDir;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Null until StartAsync has created the web view. LoadPage, Emit and RunScriptAsync check for
    /// null, but CaptureAsync assumes the web view exists.
    /// </summary>
    private CoreWebView2? _core;
    /// <summary>
    /// True from the page's ready message until the next LoadPage or process failure. While it is
    /// false, Emit queues messages instead of posting them.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Holds messages emitted while the page was not ready. The ready handler posts them in order
    /// right after init.
    /// </summary>
    private readonly List<JsonObject> _pending = [];
    /// <summary>
    /// Set while a file dialog is open, so that the deactivation the dialog causes does not hide
    /// the panel.
    /// </summary>
    private bool _busy;
    private SelfTest? _test;
    /// <summary>
    /// Counts reloads after a failed navigation or a stalled page, and stops at 3. Only a web
    /// process failure resets it to 0.
    /// </summary>
    private int _reloads;
    /// <summary>
    /// Restarted by every LoadPage. If the page still has not sent ready 20 seconds later, the tick
    /// loads it again.
    /// </summary>
    private readonly System.Windows.Forms.Timer _watch = new() { Interval = 20000 };

    /// <summary>
    /// Read by ApplyTheme: dark and light force that look, and any other value follows the system.
    /// </summary>
    internal string Theme = "system";

    internal HostForm Host => _host;

    public ClipPanel(HostForm host, string? selfTestDir)
    {
        _host = host;
        _selfTestDir = selfTestDir;
        Text = "ClipGrid";
        ShowInTaskbar = false;
        TopMost = true;
        MinimizeBox = false;
        MaximizeBox = false;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimumSize = new Size(380, 380);
        Size = SavedSize();
        ResizeEnd += (_, _) =>
        {
            if (_selfTestDir == null)
            {
                try { File.WriteAllText(SizeFile, $"{Width} {Height}"); } catch { /* next time */ }
            }
        };
        KeyPreview = true;
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
        Controls.Add(_web);
        ApplyTheme();
        // Darkening the title bar needs a window handle, so the theme is applied again once the
        // handle exists.
        HandleCreated += (_, _) => ApplyTheme();
        ValnovikTheme.Changed += (_, _) =>
        {
            // The update is deferred with BeginInvoke, and it is skipped once the window is
            // disposed or has no handle.
            if (!IsDisposed && IsHandleCreated) BeginInvoke(ApplyTheme);
        };
        if (selfTestDir != null) _test = new SelfTest(this, selfTestDir);
    }

    private static string SizeFile => Path.Combine(Program.DataDir, "window.txt");

    /// <summary>
    /// Returns 940 by 640 under a self test, when the file is missing or unreadable, or when the
    /// file does not hold exactly two integers of at least 380 each. For example, "1200 800" gives
    /// 1200x800, while "300 800" gives the default.
    /// </summary>
    private Size SavedSize()
    {
        try
        {
            if (_selfTestDir == null && File.Exists(SizeFile))
            {
                string[] p = File.ReadAllText(SizeFile).Split(' ');
                if (p.Length == 2 && int.TryParse(p[0], out int w) && int.TryParse(p[1], out int h)
                    && w >= 380 && h >= 380)
                    return new Size(w, h);
            }
        }
        catch { /* defaults */ }
        return new Size(940, 640);
    }

    internal void ApplyTheme()
    {
        bool dark = Theme == "dark" || (Theme != "light" && ValnovikTheme.IsDark);
        BackColor = dark ? Color.FromArgb(17, 24, 39) : Color.White;
        if (IsHandleCreated) ValnovikNative.UseDarkTitleBar(Handle, dark);
    }

    /// <summary>
    /// Includes Program.Version in the folder name, so each version extracts into its own
    /// directory.
    /// </summary>
    private static string WebDir =>
        Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "web-" + Program.Version);

    /// <summary>
    /// Copies every manifest resource named web/... into WebDir, using the rest of the name as the
    /// relative path. The .complete marker is written last, so an extraction cut short is repeated
    /// on the next start. Setting CLIPGRID_FRESH_WEB to 1 forces a new extraction.
    /// </summary>
    private static string ExtractWeb()
    {
        string dir = WebDir;
        string marker = Path.Combine(dir, ".complete");
        if (File.Exists(marker) && Environment.GetEnvironmentVariable("CLIPGRID_FRESH_WEB") != "1")
            return dir;
        Assembly asm = typeof(ClipPanel).Assembly;
        foreach (string res in asm.GetManifestResourceNames().Where(n => n.StartsWith("web/", StringComparison.Ordinal)))
        {
            // Backslashes become slashes first and then the platform separator. For example,
            // web/css\app.css becomes css/app.css under WebDir.
            string rel = res["web/".Length..].Replace('\\', '/');
            string dst = Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            using Stream s = asm.GetManifestResourceStream(res)!;
            using FileStream f = File.Create(dst);
            s.CopyTo(f);
        }
        File.WriteAllText(marker, Program.Version);
        return dir;
    }

    private async Task StartAsync()
    {
        try
        {
            string web = ExtractWeb();
            string userData = Path.Combine(AppPaths.ForCurrentUser(Program.Product).LocalDataDir, "WebView2");
            // Under a self test, the browser profile lives in the test folder instead of the
            // user's data folder.
            if (_selfTestDir != null) userData = Path.Combine(_selfTestDir, "WebView2");
            Directory.CreateDirectory(userData);
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                null, userData, new CoreWebView2EnvironmentOptions());
            await _web.EnsureCoreWebView2Async(env);
            _core = _web.CoreWebView2;
            // DevTools are enabled only when CLIPGRID_INSPECT is exactly 1.
            _core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("CLIPGRID_INSPECT") == "1";
            _core.Settings.AreDefaultContextMenusEnabled = false;
            _core.Settings.IsStatusBarEnabled = false;
            _core.Settings.IsZoomControlEnabled = false;
            _core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            _core.SetVirtualHostNameToFolderMapping("app.clipgrid", web,
                CoreWebView2HostResourceAccessKind.Allow);
            _core.SetVirtualHostNameToFolderMapping("img.clipgrid",
                Path.Combine(Program.DataDir, "images"), CoreWebView2HostResourceAccessKind.Allow);
            _core.WebMessageReceived += (_, e) => OnMessage(e.TryGetWebMessageAsString());
            _core.NavigationStarting += (_, e) =>
            {
                // Cancels every navigation outside the app host, so the board page is never
                // replaced. The open command is the path by which links reach the browser.
                if (!e.Uri.StartsWith("https://app.clipgrid/", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
            };
            // Marks every new-window request as handled without opening a window, so popups are
            // suppressed.
            _core.NewWindowRequested += (_, e) => e.Handled = true;
            // A crashed WebView2 process leaves the panel blank with no way
            // back; load the page again so the board returns with the data.
            _core.ProcessFailed += (_, e) =>
            {
                Log.Write("web process failed: " + e.ProcessFailedKind);
                _ready = false;
                // Resetting the count gives the freshly loaded page its own three retries.
                _reloads = 0;
                BeginInvoke(LoadPage);
            };
            // Retry a page that never reached the host. The limit keeps a
            // page that keeps failing from reloading forever. A link cancelled above is no failure.
            _core.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled || _reloads >= 3) return;
                Log.Write("page failed: " + e.WebErrorStatus);
                _reloads++;
                BeginInvoke(LoadPage);
            };
            _watch.Tick += (_, _) =>
            {
                // Stopping the timer first makes it fire at most once per LoadPage.
                _watch.Stop();
                if (_ready || _reloads >= 3) return;
                _reloads++;
                Log.Write("page not ready, loading again (" + _reloads + ")");
                LoadPage();
            };
            LoadPage();
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or FileNotFoundException)
        {
            if (_test != null) { _test.Fail("WebView2 missing: " + ex.Message); return; }
            if (MessageBox.Show("ClipGrid needs Microsoft Edge WebView2, a free part of Windows. " +
                    "Open the download page?", "ClipGrid", MessageBoxButtons.YesNo, MessageBoxIcon.Information)
                == DialogResult.Yes)
                Browser.Open("https://developer.microsoft.com/microsoft-edge/webview2/");
        }
        catch (Exception ex) { _test?.Fail("start: " + ex.Message); }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        _ = _web.Handle; // create WebView2 against this window's handle once
        // Not awaited; StartAsync catches its own exceptions.
        _ = StartAsync();
    }

    protected override void SetVisibleCore(bool value)
    {
        // The first request to show only creates the handle and keeps the window hidden, so the
        // web view starts loading in the background. Later calls show the window normally.
        if (!IsHandleCreated) { CreateHandle(); value = false; }
        base.SetVisibleCore(value);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close only hides the panel; other close reasons go through to the base handling.
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HidePanel(); return; }
        base.OnFormClosing(e);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Hides when focus is lost, unless a dialog is open, a self test runs, or hideOnBlur is
        // false. A missing setting counts as true.
        if (!_busy && _test == null && (_host.Settings["hideOnBlur"]?.GetValue<bool>() ?? true))
            HidePanel();
    }

    internal void ShowPanel(string reason, string? view = null)
    {
        // First shrinks the panel to leave at least 24 pixels of slack, then centres it slightly
        // high. For a 1920x1040 working area at the origin and a 940x640 panel, x is (1920-940)/2
        // = 490 and y is (1040-640)/2 - 52 = 148.
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
        Width = Math.Min(Width, area.Width - 24);
        Height = Math.Min(Height, area.Height - 24);
        Location = new Point(area.Left + (area.Width - Width) / 2,
            area.Top + (area.Height - Height) / 2 - area.Height / 20);
        Show();
        NativeMethods.ForceForeground(Handle);
        Activate();
        _web.Focus();
        var show = new JsonObject { ["type"] = "show", ["reason"] = reason };
        if (view != null) show["view"] = view;
        // Goes through Emit, so the show message is queued if the page is not ready yet.
        Emit(show);
    }

    internal void HidePanel()
    {
        if (Visible) Hide();
    }

    // Loading the page again re-reads everything the host stores and rebuilds
    // the canvas. The data goes in state.json before the page mounts, and the
    // ready message always includes it, so nothing needs carrying over.
    private void LoadPage()
    {
        if (_core == null) return;
        // Cleared before navigating, so messages emitted during the reload wait in _pending for
        // the new page's ready.
        _ready = false;
        _core.Navigate("https://app.clipgrid/index.html");
        // If the new page stalls too, its own retry gets another chance.
        _watch.Stop();
        _watch.Start();
    }

    internal void Emit(JsonObject obj)
    {
        // A call from another thread is re-posted to the UI thread before touching _pending or the
        // web view.
        if (InvokeRequired) { BeginInvoke(() => Emit(obj)); return; }
        if (!_ready || _core == null)
        {
            // Pointer traffic while the page is down carries nothing worth
            // keeping, and a slow reload must not grow a queue forever.
            if (obj["type"]?.GetValue<string>() != "tick") _pending.Add(obj);
            return;
        }
        _core.PostWebMessageAsString(obj.ToJsonString());
    }

    /// <summary>
    /// Callers must wait until StartAsync has created the web view, because _core is dereferenced
    /// without a check.
    /// </summary>
    internal Task CaptureAsync(Stream s) =>
        _core!.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, s);

    // Web coordinates and screen pixels only agree at a 1x page scale.
    internal Point WebToScreen(int x, int y) => _web.PointToScreen(new Point(x, y));

    /// <summary>
    /// Before the web view exists, this resolves to the text null, the same text a script returning
    /// null produces.
    /// </summary>
    internal Task<string> RunScriptAsync(string js) =>
        _core?.ExecuteScriptAsync(js) ?? Task.FromResult("null");

    /// <summary>
    /// Exceptions are caught here because an async void method has no caller to receive them.
    /// Outside a self test they are dropped.
    /// </summary>
    private async void OnMessage(string json)
    {
        try { await HandleAsync(json); }
        catch (Exception ex) { _test?.Fail("message: " + ex.Message); }
    }

    private async Task HandleAsync(string json)
    {
        JsonObject? m;
        // Malformed JSON, or JSON that is not an object, is ignored.
        try { m = JsonNode.Parse(json) as JsonObject; }
        catch { return; }
        if (m == null) return;
        string cmd = m["cmd"]?.GetValue<string>() ?? "";
        switch (cmd)
        {
            case "ready":
                // Under a self test the page starts with empty state and backup strings.
                string saved = "", backup = "";
                if (_test == null)
                {
                    (saved, backup) = Saved.Load();
                }
                var caps = new JsonObject
                {
                    ["paste"] = true, ["hotkey"] = true, ["menu"] = true, ["login"] = true,
                    ["ignore"] = true, ["ocr"] = Ocr.Available, ["ocrAr"] = Ocr.Arabic,
                    ["drag"] = true, ["files"] = true,
                    ["concealed"] = true, ["position"] = false, ["images"] = true,
                    ["quit"] = true, ["shots"] = true,
                };
                var init = new JsonObject
                {
                    ["type"] = "init", ["platform"] = "win", ["version"] = Program.Version,
                    ["mod"] = "Ctrl+", ["imgBase"] = "https://img.clipgrid/",
                    ["ax"] = true, ["locale"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
                    ["caps"] = caps,
                    ["shortcuts"] = new JsonArray([.. HostForm.Shortcuts.Select(s =>
                        new JsonObject { ["id"] = s.Id, ["label"] = s.Label, ["next"] = s.Next })]),
                    ["apps"] = new JsonArray([.. HostForm.RunningApps().Select(a => JsonValue.Create(a))]),
                    ["state"] = saved, ["backup"] = backup,
                };
                // Set before the flush. The queued messages go straight to the web view after
                // init, so the page always sees init first, and later Emit calls post directly.
                _ready = true;
                _core!.PostWebMessageAsString(init.ToJsonString());
                foreach (JsonObject pending in _pending) _core.PostWebMessageAsString(pending.ToJsonString());
                _pending.Clear();
                // Imports every existing .clipgrid path from the command line each time a page
                // becomes ready, including after a reload.
                foreach (string path in Environment.GetCommandLineArgs().Where(a => a.EndsWith(".clipgrid", StringComparison.OrdinalIgnoreCase) && File.Exists(a)))
                    ImportBoard(path);
                _test?.PageReady();
                break;
            case "save":
                string data = m["data"]?.GetValue<string>() ?? "";
                string file = Path.Combine(Program.DataDir, "state.json");
                string tmp = file + ".tmp";
                // Writes to a .tmp file and then moves it over state.json, so a failed write
                // leaves the previous state.json in place. The text is UTF-8 without a byte order
                // mark. Exceptions propagate to OnMessage.
                File.WriteAllText(tmp, data, new System.Text.UTF8Encoding(false));
                File.Move(tmp, file, true);
                _test?.Saved(data);
                break;
            case "copy":
                if (!_host.WriteClipboard(m))
                    Emit(new JsonObject { ["type"] = "copyFailed" });
                break;
            case "paste":
                // Paste writes the clipboard first and stops with copyFailed if that fails.
                // Otherwise the host pastes into the previous app, with the page's stay flag
                // passed along.
                if (!_host.WriteClipboard(m)) { Emit(new JsonObject { ["type"] = "copyFailed" }); break; }
                await _host.PasteIntoLastAppAsync(m["stay"]?.GetValue<bool>() ?? false);
                break;
            case "log":
                Log.Write(m["text"]?.GetValue<string>() ?? "");
                break;
            case "screenshots":
                _host.SyncShots(m["on"]?.GetValue<bool>() ?? false);
                break;
            case "hide":
                _host.HideAndReturn();
                break;
            case "menu":
                _host.SetMenu(m);
                _test?.Menu(m);
                break;
            case "settings":
                _host.ApplySettings(m);
                break;
            case "open":
                // Only absolute http, https, mailto or tel URLs are opened; anything else is
                // silently ignored.
                if (Uri.TryCreate(m["url"]?.GetValue<string>() ?? "", UriKind.Absolute, out Uri? u)
                    && u.Scheme is "http" or "https" or "mailto" or "tel")
                {
                    Browser.Open(u.ToString());
                    // The panel steps aside unless pinned, so the opened page
                    // is not covered by it.
                    if (_host.Settings["hideOnBlur"]?.GetValue<bool>() ?? true) HidePanel();
                }
                break;
            case "ocr":
            {
                // The reply echoes the request id, defaulting to 0, and the ask flag, so the page
                // can match the OCR text to its request.
                int oid = m["id"]?.GetValue<int>() ?? 0;
                bool ask = m["ask"]?.GetValue<bool>() ?? false;
                Emit(new JsonObject
                {
                    ["type"] = "ocr", ["id"] = oid,
                    ["text"] = await Ocr.ReadAsync(HostForm.SafeImagePath(m["f"]?.GetValue<string>() ?? "")),
                    ["ask"] = ask,
                });
                break;
            }
            case "forget":
                // Passes the page's file name through HostForm.SafeImagePath before deleting it. A
                // missing file or a failed delete is ignored.
                string f = HostForm.SafeImagePath(m["f"]?.GetValue<string>() ?? "");
                try { if (File.Exists(f)) File.Delete(f); } catch { /* ignore */ }
                break;
            case "exportBoard":
                ExportBoard(m);
                break;
            case "importBoard":
                PickBoard();
                break;
            case "beep":
                System.Media.SystemSounds.Beep.Play();
                break;
            case "quit":
                _host.Quit();
                break;
            case "dragImage": // a saved image leaving the board as a real file
                string dragPath = HostForm.SafeImagePath(m["f"]?.GetValue<string>() ?? "");
                // Starts the drag only while the left button is still held, so a message arriving
                // after release does nothing.
                if (File.Exists(dragPath) && MouseButtons.HasFlag(MouseButtons.Left))
                    DoDragDrop(new DataObject(DataFormats.FileDrop, new[] { dragPath }),
                        DragDropEffects.Copy);
                break;
        }
    }

    /// <summary>
    /// Embeds each clip's image file as base64 in img.data, changing the page's board object in
    /// place, then asks where to save. Clips whose file no longer exists are exported without data.
    /// </summary>
    private void ExportBoard(JsonObject m)
    {
        if (m["data"] is not JsonObject board) return;
        // A shared board carries its pictures, so the image files travel too.
        if (board["clips"] is JsonArray clips)
            foreach (JsonNode? clip in clips)
            {
                if (clip?["img"] is JsonObject img && img["f"]?.GetValue<string>() is { } f)
                {
                    string src = HostForm.SafeImagePath(f);
                    if (File.Exists(src))
                        img["data"] = Convert.ToBase64String(File.ReadAllBytes(src));
                }
            }
        // Uses the page's suggested name, or Board.clipgrid if none is given.
        using var dlg = new SaveFileDialog
        {
            FileName = m["file"]?.GetValue<string>() ?? "Board.clipgrid",
            Filter = "ClipGrid board (*.clipgrid)|*.clipgrid",
            AddExtension = true,
            DefaultExt = "clipgrid",
        };
        _busy = true;
        try
        {
            // A cancelled dialog reports nothing to the page; a failed write is reported below.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The saved text is the whole board, including the base64 images. Any exception from
            // the dialog or the write is reported to the page as saveFailed.
            File.WriteAllText(dlg.FileName, board.ToJsonString(), new System.Text.UTF8Encoding(false));
            Emit(new JsonObject { ["type"] = "boardSaved" });
        }
        catch { Emit(new JsonObject { ["type"] = "saveFailed" }); }
        finally { _busy = false; }
    }

    private void PickBoard()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "ClipGrid board (*.clipgrid)|*.clipgrid|All files (*.*)|*.*",
        };
        _busy = true;
        try { if (dlg.ShowDialog(this) == DialogResult.OK) ImportBoard(dlg.FileName); }
        finally { _busy = false; }
    }

    internal void ImportBoard(string path)
    {
        // Every picture in a foreign board is decoded and stored under a fresh
        // local name; anything that will not decode is dropped.
        JsonObject? board = null;
        // Leaves board null for files of 400,000,000 bytes or more, unreadable files, and JSON
        // that is not an object. The page then receives a board message with null data.
        try { if (new FileInfo(path).Length < 400_000_000L) board = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
        catch { board = null; }
        if (board?["clips"] is JsonArray clips)
            foreach (JsonNode? clip in clips)
            {
                if (clip is not JsonObject cl || cl["img"] is not JsonObject img) continue;
                try
                {
                    byte[] b = Convert.FromBase64String(img["data"]?.GetValue<string>() ?? "");
                    // Decoding through Image.FromStream rejects bytes that are not an image. The
                    // decoded image is disposed at once, and the original bytes are what gets
                    // written.
                    using (MemoryStream ms = new(b)) using (Image.FromStream(ms)) { }
                    // Each picture gets a new random name with a .png extension, whatever format
                    // the bytes hold.
                    string f = Guid.NewGuid().ToString("N") + ".png";
                    File.WriteAllBytes(HostForm.SafeImagePath(f), b);
                    img["f"] = f;
                    // Removes the base64 data, so the imported clip holds only a file reference,
                    // like an image saved on this machine.
                    img.Remove("data");
                }
                catch { cl["img"] = null; }
            }
        // Shows the home view first. When this runs from the ready handler, the page is already
        // ready, so both messages post directly.
        _host.ShowPanel("tray", "home");
        Emit(new JsonObject { ["type"] = "board", ["data"] = board });
    }
}
