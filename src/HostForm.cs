/*
 * Runs as a hidden window that listens for clipboard updates, global hotkeys and foreground-window
 * changes. It turns each clipboard update into a JSON clip message sent through ClipPanel.Emit.
 * Its internal methods write the clipboard, paste into the remembered app, apply settings, rebuild
 * the tray menu and watch the screenshots folder. _lastApp is set by the foreground hook and by
 * ShowPanel, and is read by HideAndReturn and PasteIntoLastAppAsync. _ownSequence is set by
 * WriteClipboard so that Record skips the update that write causes. All native registrations are
 * made in OnHandleCreated and undone in OnHandleDestroyed.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace ClipGrid;

/// <summary>
/// The hidden main window: records the clipboard, owns the hotkeys and the tray icon, and pastes
/// into the app the user came from.
/// </summary>
internal sealed class HostForm : Form
{
    /// <summary>
    /// The shortcut at index i is registered under hotkey id i + 1, and WndProc maps an id back
    /// with id - 1. Both shortcuts add Control to their modifiers, which is why the log prefixes
    /// "Ctrl+" to the label. 0x56 and 0x4E are the virtual-key codes for V and N, and the last
    /// argument marks a Next shortcut.
    /// </summary>
    internal static readonly Shortcut[] Shortcuts =
    [
        new("open", "Alt+V",
            NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT | NativeMethods.MOD_NOREPEAT, 0x56, false),
        new("next", "Alt+N",
            NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT | NativeMethods.MOD_NOREPEAT, 0x4E, true),
    ];

    /// <summary>
    /// Set by WriteClipboard when a write fails. A later success leaves it unchanged.
    /// </summary>
    internal static string LastError = "";

    private static readonly int _ownPid = Process.GetCurrentProcess().Id;

    /// <summary>
    /// ApplySettings replaces this whole object. Until the first apply it is empty, so "login"
    /// reads as false.
    /// </summary>
    internal JsonObject Settings = new();

    private readonly ClipPanel _panel;
    private readonly NotifyIcon? _tray;
    // Kept in a field: native code calls it for as long as the hook lives.
    private readonly NativeMethods.WinEventProc _onForeground;
    private IntPtr _hook;
    private IntPtr _lastApp;
    /// <summary>
    /// Null until the first write. After a write it holds the clipboard sequence number that write
    /// produced, so Record can skip that one update. A null never equals a number.
    /// </summary>
    private uint? _ownSequence;
    /// <summary>
    /// Holds process names, matched without regard to case against the foreground app's name.
    /// ApplySettings swaps in a new set.
    /// </summary>
    private HashSet<string> _ignore = new(StringComparer.OrdinalIgnoreCase);
    private FileSystemWatcher? _shots;

    public HostForm(string[] args, string? selfTestRoot)
    {
        ShowInTaskbar = false;
        // Only the window handle from the hook callback is used.
        _onForeground = (_, _, hwnd, _, _, _, _) => NoteApp(hwnd);
        _panel = new ClipPanel(this, selfTestRoot);
        // The first show only builds the panel's handle, so the page loads before it is needed.
        _panel.Show();
        // In self-test mode no tray icon is made and _tray stays null, so SetMenu does nothing and
        // Quit skips the icon.
        if (selfTestRoot == null)
        {
            _tray = new NotifyIcon
            {
                Icon = _panel.Icon ?? SystemIcons.Application, Text = "ClipGrid",
                ContextMenuStrip = new ContextMenuStrip(), Visible = true,
            };
            _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowPanel("tray", null); };
            // An empty object gives a menu with only Open and Quit.
            SetMenu(new JsonObject());
        }
    }

    protected override void SetVisibleCore(bool value)
    {
        // The host only needs its handle for messages; it is never shown.
        if (!IsHandleCreated) CreateHandle();
        // Creating the handle triggers OnHandleCreated and its registrations. Passing false keeps
        // the form hidden even when Visible is set.
        base.SetVisibleCore(false);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        NativeMethods.AddClipboardFormatListener(Handle);
        // A hotkey already held by another program is logged and left unregistered; the rest still
        // register. For example, a failure on index 0 logs "Ctrl+Alt+V".
        for (int i = 0; i < Shortcuts.Length; i++)
            if (!NativeMethods.RegisterHotKey(Handle, i + 1, Shortcuts[i].Mods, Shortcuts[i].Key))
                Log.Write("hotkey taken: Ctrl+" + Shortcuts[i].Label);
        // The out-of-context hook covers every process and thread (the two zeros). It calls
        // _onForeground whenever any window comes to the front.
        _hook = NativeMethods.SetWinEventHook(NativeMethods.EVENT_SYSTEM_FOREGROUND,
            NativeMethods.EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, _onForeground, 0, 0,
            NativeMethods.WINEVENT_OUTOFCONTEXT);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        NativeMethods.RemoveClipboardFormatListener(Handle);
        // Unregisters the same ids 1 to Shortcuts.Length that OnHandleCreated used.
        // SyncShots(false) disposes any folder watcher.
        for (int i = 0; i < Shortcuts.Length; i++) NativeMethods.UnregisterHotKey(Handle, i + 1);
        if (_hook != 0) NativeMethods.UnhookWinEvent(_hook);
        _hook = IntPtr.Zero;
        SyncShots(false);
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m)
    {
        // For WM_HOTKEY, WParam carries the registered id. Ids outside 1 to Shortcuts.Length are
        // ignored. The message still reaches base.WndProc in every case.
        if (m.Msg == NativeMethods.WM_CLIPBOARDUPDATE) Record();
        else if (m.Msg == NativeMethods.WM_HOTKEY && (int)m.WParam is int id
            && id >= 1 && id <= Shortcuts.Length)
        {
            Shortcut s = Shortcuts[id - 1];
            // A Next shortcut pastes without showing the board; the page knows what comes next.
            if (s.Next) _panel.Emit(new JsonObject { ["type"] = "hotkey", ["id"] = s.Id });
            else ShowPanel("hotkey", null);
        }
        base.WndProc(ref m);
    }

    // Remembers the app in front, unless it is ClipGrid itself or the taskbar, where a paste
    // has nowhere to go.
    private void NoteApp(IntPtr hwnd)
    {
        // A zero handle keeps the previously noted app.
        if (hwnd == 0) return;
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == _ownPid) return;
        var cls = new StringBuilder(64);
        NativeMethods.GetClassName(hwnd, cls, cls.Capacity);
        // The class name is read into a 64-character buffer and compared against the taskbar and
        // tray-overflow window classes.
        if (cls.ToString() is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "NotifyIconOverflowWindow") return;
        _lastApp = hwnd;
    }

    private static string AppName(IntPtr hwnd)
    {
        try
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            // A window whose process has ended, or cannot be read, gives an empty name rather than
            // an exception.
            return pid == 0 ? "" : Process.GetProcessById((int)pid).ProcessName;
        }
        catch
        {
            return "";
        }
    }

    private void Record()
    {
        // Our own writes, concealed content (password managers) and ignored apps are skipped.
        if (NativeMethods.GetClipboardSequenceNumber() == _ownSequence) return;
        // The source is the window in front when the update is handled, not necessarily the app
        // that wrote the clipboard.
        string src = AppName(NativeMethods.GetForegroundWindow());
        if (_ignore.Contains(src)) return;
        try
        {
            // Clipboard calls can throw while another app holds the clipboard. Any failure is
            // logged and that update is lost.
            if (Clipboard.ContainsData("ExcludeClipboardContentFromMonitorProcessing")) return;
            var clip = new JsonObject();
            // Only one format is kept, checked in this order: file list, then image, then text.
            // Clipboard content with none of these is not recorded.
            if (Clipboard.ContainsFileDropList())
                clip["files"] = new JsonArray([.. Clipboard.GetFileDropList().Cast<string>().Select(f => (JsonNode?)f)]);
            else if (Clipboard.ContainsImage())
            {
                using Image img = Clipboard.GetImage()!;
                clip["img"] = new JsonObject { ["f"] = SaveImage(img) };
            }
            else if (Clipboard.ContainsText()) clip["t"] = Clipboard.GetText();
            else return;
            EmitClip(clip, src);
        }
        catch (Exception ex)
        {
            Log.Write("record: " + ex.Message);
        }
    }

    private void EmitClip(JsonObject clip, string src)
    {
        clip["type"] = "clip";
        clip["src"] = src;
        // Time in milliseconds since the Unix epoch, UTC.
        clip["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _panel.Emit(clip);
    }

    private static string SaveImage(Image img)
    {
        // The name is 32 hex digits plus .png. Only the bare name is returned; SafeImagePath
        // rebuilds the full path. Nothing here creates the images folder.
        string f = Guid.NewGuid().ToString("N") + ".png";
        img.Save(SafeImagePath(f), ImageFormat.Png);
        return f;
    }

    /// <summary>
    /// Path.GetFileName drops any directory part. For example, "..\x.png" resolves to images\x.png
    /// under Program.DataDir.
    /// </summary>
    internal static string SafeImagePath(string f) =>
        Path.Combine(Program.DataDir, "images", Path.GetFileName(f));

    internal void ShowPanel(string reason, string? view)
    {
        // Noting the foreground window here captures the user's app even if the hook missed the
        // change.
        NoteApp(NativeMethods.GetForegroundWindow());
        _panel.ShowPanel(reason, view);
    }

    internal void HideAndReturn()
    {
        _panel.HidePanel();
        // With no app noted, only the panel hides.
        if (_lastApp != 0) NativeMethods.ForceForeground(_lastApp);
    }

    internal async Task PasteIntoLastAppAsync(bool stay)
    {
        // With stay true the panel remains shown while the paste is sent. With _lastApp at zero,
        // the keys go to whatever window is in front.
        if (!stay) _panel.HidePanel();
        if (_lastApp != 0) NativeMethods.ForceForeground(_lastApp);
        // The app needs a moment in front before it takes the keys.
        await Task.Delay(150);
        NativeMethods.SendPaste();
    }

    internal bool WriteClipboard(JsonObject m)
    {
        try
        {
            var data = new DataObject();
            // Text wins over image, and image over files. A value of the wrong JSON type throws,
            // which leads to false and a LastError message.
            if (m["t"] is JsonNode t) data.SetText(t.GetValue<string>());
            else if (m["img"]?["f"] is JsonNode f)
            {
                // A copy, so the file is not kept open and can still be deleted.
                using Image img = Image.FromFile(SafeImagePath(f.GetValue<string>()));
                data.SetImage(new Bitmap(img));
            }
            else if (m["files"] is JsonArray files)
            {
                var list = new StringCollection();
                foreach (JsonNode? file in files) list.Add(file?.GetValue<string>());
                data.SetFileDropList(list);
            }
            else throw new ArgumentException("nothing to copy");
            // Another app may hold the clipboard for a moment.
            for (int i = 0; ; i++)
            {
                // The call is tried up to 11 times, 50 ms apart. The failure at i = 10 escapes the
                // filter and reaches the outer catch, after about 500 ms of waiting.
                try { Clipboard.SetDataObject(data, true); break; }
                catch (ExternalException) when (i < 10) { Thread.Sleep(50); }
            }
            // Recorded after the write so that the WM_CLIPBOARDUPDATE it triggers matches in
            // Record and is skipped.
            _ownSequence = NativeMethods.GetClipboardSequenceNumber();
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    internal void ApplySettings(JsonObject m)
    {
        bool login = m["login"]?.GetValue<bool>() ?? false;
        // Login.Set runs only when the value differs from the previous settings. A missing key
        // counts as false on both sides.
        if (login != (Settings["login"]?.GetValue<bool>() ?? false)) Login.Set(login);
        Settings = m;
        _panel.Theme = m["theme"]?.GetValue<string>() ?? "system";
        _panel.ApplyTheme();
        // A missing list gives an empty set. Null entries become empty strings.
        _ignore = new((m["ignore"] as JsonArray ?? []).Select(a => a?.GetValue<string>() ?? ""),
            StringComparer.OrdinalIgnoreCase);
    }

    internal void SetMenu(JsonObject m)
    {
        if (_tray == null) return;
        ToolStripItemCollection items = _tray.ContextMenuStrip.Items;
        items.Clear();
        foreach (JsonNode? item in m["items"] as JsonArray ?? [])
        {
            JsonNode? id = item?["id"];
            items.Add(item?["label"]?.GetValue<string>() ?? "", null,
                (_, _) => _panel.Emit(new JsonObject { ["type"] = "menu", ["id"] = id?.DeepClone() }));
        }
        // With two items, the menu reads: item, item, separator, Open, Quit. With none, it has
        // just Open and Quit.
        if (items.Count > 0) items.Add(new ToolStripSeparator());
        items.Add("Open", null, (_, _) => ShowPanel("tray", null));
        items.Add("Quit", null, (_, _) => Quit());
    }

    internal void SyncShots(bool on)
    {
        // Any existing watcher is dropped first, so calling SyncShots(true) twice never leaves two
        // watchers running.
        _shots?.Dispose();
        _shots = null;
        if (!on) return;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
        Directory.CreateDirectory(dir);
        _shots = new FileSystemWatcher(dir, "*.png");
        _shots.Created += (_, e) => AddShot(e.FullPath);
        _shots.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Makes up to 20 attempts with a 250 ms wait before each, so it gives up after about 5 s.
    /// Every read error, including a locked or half-written file, just leads to the next try.
    /// </summary>
    private async void AddShot(string path)
    {
        // The screenshot tool may still be writing the file when it appears.
        for (int i = 0; i < 20; i++)
        {
            await Task.Delay(250);
            try
            {
                string f;
                // The screenshot is copied under a new name into the images folder; the original
                // file is left where it is.
                using (Image img = Image.FromFile(path)) f = SaveImage(img);
                EmitClip(new JsonObject { ["img"] = new JsonObject { ["f"] = f } }, "Screenshots");
                return;
            }
            catch (Exception)
            {
            }
        }
        Log.Write("screenshot not read: " + path);
    }

    internal static string[] RunningApps()
    {
        // Only processes with a main window count. Names are sorted and compared without regard to
        // case, so "notepad" and "Notepad" give a single entry.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Process p in Process.GetProcesses())
            try { if (p.MainWindowHandle != 0) names.Add(p.ProcessName); } catch { /* gone or denied */ }
        return [.. names];
    }

    internal void Quit()
    {
        // Hiding the icon before exit keeps it from lingering in the notification area.
        if (_tray != null) _tray.Visible = false;
        Application.Exit();
    }
}
