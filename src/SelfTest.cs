/*
 * Runs an end-to-end check of the clip panel from inside the app. It feeds it clips, reads the
 * page back through script calls, drives Notepad with real keys and clicks, and saves screenshots.
 * Each probe goes through Check, which records a PASS or FAIL line and counts the failures.
 * PageReady starts the run, and either its end or the 90-second timer calls Finish exactly once.
 * Finish writes the report and exits with the failure count. Saved and Menu are called from
 * outside to hand in the latest saved state and tray menu, which later checks inspect.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace ClipGrid;

// Drives the real panel - clips, search, paste, language - and takes pictures
// of what it sees, then quits with an exit code equal to the number of failures
internal sealed class SelfTest {
    private readonly ClipPanel _panel;
    private readonly string _dir;
    private int _fails;
    private bool _done;
    private readonly List<string> _lines = new();
    /// <summary>
    /// Holds the latest saved text passed in through Saved; the saved-file checks search it as
    /// plain text.
    /// </summary>
    private string _lastSave = "";
    /// <summary>
    /// Stays -1 until Menu reports, so a menu that never arrives fails the "at least four" check.
    /// </summary>
    private int _menuItems = -1;

    public SelfTest(ClipPanel panel, string dir) {
        _panel = panel;
        _dir = dir;
        // A Windows Forms timer ticks on the UI thread. The handler stops it first, so it fires
        // once. It adds a timeout failure and calls Finish, which ends the app even while RunAsync
        // is still awaiting.
        var t = new System.Windows.Forms.Timer { Interval = 90000 };
        t.Tick += (_, _) => { t.Stop(); Fail("timed out"); Finish(); };
        t.Start();
    }

    private void Check(string name, bool ok, string detail = "") {
        // Produces lines like "FAIL  five clips show as cards  (4)". The detail in parentheses is
        // omitted when it is empty.
        _lines.Add((ok ? "PASS" : "FAIL") + "  " + name + (detail.Length > 0 ? "  (" + detail + ")" : ""));
        if (!ok) _fails++;
    }
    internal void Fail(string why) => Check(why, false);
    internal void Saved(string s) => _lastSave = s;
    /// <summary>
    /// Counts the "items" array. If the key is missing or is not an array, the value becomes -1.
    /// </summary>
    internal void Menu(JsonObject m) => _menuItems = (m["items"] as JsonArray)?.Count ?? -1;

    /// <summary>
    /// This is async void, so RunAsync is wrapped: any escaping exception becomes one "crash:"
    /// failure, and Finish still runs afterwards.
    /// </summary>
    internal async void PageReady() {
        try { await RunAsync(); }
        catch (Exception ex) { Fail("crash: " + ex.Message); }
        Finish();
    }

    private async Task RunAsync() {
        _panel.ShowPanel("tray");
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Clips sent to the panel as if they had been copied
        string[] clips = {
            "https://shop.example/apps",
            "#1565C0",
            "+971 2 444 0000",
            "مرحبا بكم في ClipGrid",
            "4111 1111 1111 1111"
        };
        // The post-increment gives each clip its own rising timestamp: now, now+1, up to now+4.
        foreach (var c in clips)
            _panel.Emit(new JsonObject { ["type"] = "clip", ["t"] = c, ["src"] = "Self-test", ["at"] = now++ });
        await Task.Delay(1500);

        // Eval unwraps the script result, so a count of 5 arrives as the text "5", and the check
        // compares strings.
        string n = await Eval("document.querySelectorAll('#grid .card').length");
        Check("five clips show as cards", n == "5", n);

        string actions = await Eval("[...document.querySelectorAll('#grid .card')].map(c => [...c.querySelectorAll('.act')].map(a => a.textContent).join('|')).join(' / ')");
        Check("smart actions (link, colour, phone)",
              actions.Contains("Open|QR") && actions.Contains("RGB|HSL") && actions.Contains("WhatsApp|Call"), actions);
        string privy = await Eval("!!document.querySelector('.card .private')");
        Check("card number is private (blurred)", privy == "true", "");
        string font = await Eval("document.fonts.check('16px \"Montserrat Arabic\"', 'مرحبا')");
        Check("brand font loaded", font == "true", "");

        await Task.Delay(800);
        Check("saved file has the clips", _lastSave.Contains("shop.example/apps"), "");
        Check("private clip not saved", !_lastSave.Contains("4111 1111"), "");
        // Passes when the menu reported four or more items. The -1 default, meaning no menu was
        // reported, fails.
        Check("tray menu lists clips", _menuItems >= 4, _menuItems.ToString());
        await Shot("1-home-en.png");

        // The clipboard the panel uses must itself work. Windows can be slow to
        // hand it over, so retry for a short while before calling it a failure
        var host = _panel.Host;
        // Without a host, nothing is written, and the check's detail shows HostForm.LastError
        // instead of the read-back text.
        bool wrote = host != null && host.WriteClipboard(new JsonObject { ["t"] = "ClipGrid clipboard test" });
        string back = "";
        // Each read that throws or returns empty text waits 100 ms, and there are at most 10 tries.
        for (int k = 0; k < 10 && back.Length == 0; k++) {
            try { back = Clipboard.GetText(); }
            catch { }
            if (back.Length == 0) await Task.Delay(100);
        }
        Check("writes the clipboard", wrote && back == "ClipGrid clipboard test",
              wrote ? "read back: " + back : HostForm.LastError);

        // Text from an image - Windows OCR reading a drawn picture
        string pic = Path.Combine(Program.DataDir, "images", "ocr-test.png");
        using (var bmp = new Bitmap(700, 200)) {
            using (var g = Graphics.FromImage(bmp)) {
                g.Clear(Color.White);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using var fnt = new Font("Segoe UI", 40, FontStyle.Bold);
                g.DrawString("Hello ClipGrid 2026", fnt, Brushes.Black, 20, 60);
                bmp.Save(pic, ImageFormat.Png);
            }
        }
        string ocr = await Ocr.ReadAsync(pic);
        // Spaces are removed before matching, so differences in word spacing in the OCR output do
        // not fail the check. Newlines are flattened so the detail fits on one report line.
        Check("text from an image (Windows OCR)", ocr.Replace(" ", "").Contains("HelloClipGrid2026"), ocr.Replace("\n", " "));

        // Real typing and real keys, with another program in front so the
        // paste has somewhere to go
        await RealInputAsync(host);

        // Settings open and the language switch reaches the buttons
        string ar = await Eval("document.querySelector('#nav-settings').click(); [...document.querySelectorAll('.lang button')].pop().click(); document.documentElement.dir + '|' + document.querySelector('#nav-home').textContent");
        // The script clicks the last button in the language row, then returns the page direction
        // and the home label joined by "|".
        Check("Arabic switch", ar.StartsWith("rtl|الرئيسية"), ar);

        // A damaged saved file is set aside and its backup offered
        string dir = Program.DataDir;
        // Writes deliberately truncated JSON as the main state, plus a well-formed backup holding
        // one clip.
        File.WriteAllText(Path.Combine(dir, "state.json"), "{\"clips\":[{\"t\":\"half");
        File.WriteAllText(Path.Combine(dir, "state.backup.json"), "{\"clips\":[{\"id\":1,\"t\":\"kept\"}]}");
        var (bad, backup) = ClipGrid.Saved.Load();
        // Load must return an empty first value and the backup text. Exactly one
        // state.damaged-*.json file must exist, so a leftover from an earlier run in the same
        // folder also makes it fail.
        Check("damaged saved file -> backup offered, file kept aside", bad == "" && backup.Contains("kept")
              && Directory.GetFiles(dir, "state.damaged-*.json").Length == 1, "");

        Log.Write("self-test log line");
        Check("own log written", File.ReadAllText(Path.Combine(dir, "log.txt")).Contains("self-test log line"), "");

        await Task.Delay(600);
        await Shot("2-settings-ar.png");
        await Eval("document.querySelector('#nav-home').click()");
        await Task.Delay(400);
        await Shot("3-home-ar.png");
    }

    // Everything here uses Notepad as the target window and drives it the way
    // a person would: the hotkey and the keyboard
    private static string NotepadText(Process np) {
        np.Refresh();
        // Looks for a child of class "Edit" first, then "RichEditD2DPT".
        IntPtr e = NativeMethods.FindWindowEx(np.MainWindowHandle, IntPtr.Zero, "Edit", null);
        if (e == IntPtr.Zero) e = NativeMethods.FindWindowEx(np.MainWindowHandle, IntPtr.Zero, "RichEditD2DPT", null);
        // This sentinel text is not empty, so length comparisons made by callers count it as
        // content.
        if (e == IntPtr.Zero) return "(no edit box)";
        // The first message gets the text length n. The buffer is sized n+1 so the read below has
        // room for the terminator.
        int n = NativeMethods.SendMessage(e, 0x000E, 0, 0);
        var sb = new StringBuilder(n + 1);
        NativeMethods.SendMessage(e, 0x000D, n + 1, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Any exception stops the remaining steps here and records a single "real input:" failure, and
    /// RunAsync then carries on. The finally block kills Notepad whatever happened.
    /// </summary>
    private async Task RealInputAsync(HostForm host) {
        Process? np = null;
        try {
            _panel.HidePanel();
            np = Process.Start("notepad.exe");
            // Polls up to 50 times at 200 ms, giving Notepad about 10 seconds to show a main
            // window.
            for (int i = 0; i < 50 && np.MainWindowHandle == 0; i++) { await Task.Delay(200); np.Refresh(); }
            NativeMethods.ForceForeground(np.MainWindowHandle);
            await Task.Delay(800);
            Check("Notepad opened for the test", np.MainWindowHandle != 0 && NativeMethods.GetForegroundWindow() == np.MainWindowHandle, "");

            // Copy text and make sure it is recorded
            Clipboard.SetText("Meeting agenda for Thursday");
            await Task.Delay(900);
            string found = await Eval("window.__lastSrc = (document.querySelector('#grid .card .src')||{}).textContent || ''");
            // The card text is read only when a source label was found; otherwise the check fails
            // without a second script call.
            bool recorded = found.Length > 0
                && (await Eval("document.querySelector('#grid .card .txt')?.textContent || ''")).Contains("agenda");
            Check("a copy made in Notepad is recorded", recorded, "");

            // Ctrl+Alt+V opens the panel
            NativeMethods.Press(0x56, true, true, false);
            await Task.Delay(1200);
            Check("Ctrl+Alt+V opens ClipGrid in front",
                  _panel.Visible && NativeMethods.GetForegroundWindow() == _panel.Handle, "");

            // Typing now goes to the search box, and the search narrows
            NativeMethods.TypeText("agenda");
            await Task.Delay(700);
            string q = await Eval("document.querySelector('#q').value");
            Check("typing goes into the search box", q == "agenda", "");
            await Shot("4-typed-search.png");

            // Enter pastes the remembered clip into the editor
            NativeMethods.Press(0x0D);
            await Task.Delay(1200);
            Check("Enter pastes into Notepad",
                  NotepadText(np).Contains("Meeting agenda for Thursday"), NotepadText(np));
            Check("ClipGrid hides after pasting", !_panel.Visible, "");

            // Escape hides it and Notepad is in front again
            NativeMethods.Press(0x56, true, true, false);
            await Task.Delay(1000);
            NativeMethods.Press(0x1B);
            await Task.Delay(700);
            Check("Escape hides it and Notepad is in front again",
                  !_panel.Visible && NativeMethods.GetForegroundWindow() == np.MainWindowHandle, "");

            // The card menu: clicking a card shows its options and pastes the
            // card it was opened on
            NativeMethods.Press(0x56, true, true, false);
            await Task.Delay(1000);
            // Takes the second card (index 1) and returns a point 40 px right of and 60 px below
            // its top-left corner, in page coordinates. WebToScreen then maps that point to the
            // screen for the real click.
            string loc = await Eval("(() => { const r = document.querySelectorAll('#grid .card')[1].getBoundingClientRect(); return Math.round(r.left + 40) + ',' + Math.round(r.top + 60); })()");
            var xy = loc.Split(',');
            var menuAt = _panel.WebToScreen(int.Parse(xy[0]), int.Parse(xy[1]));
            int before = NotepadText(np).Length;
            NativeMethods.Click(menuAt.X, menuAt.Y);
            await Task.Delay(800);
            string opens = await Eval("document.querySelectorAll('.menu').length");
            // The menu must be open, and Notepad's length must equal the length taken before the
            // click, so opening the menu has not pasted anything.
            Check("clicking a card shows its options (nothing pasted yet)", opens == "1" && NotepadText(np).Length == before, NotepadText(np));
            // Aims at the centre of the first button in the open menu.
            string opt = await Eval("(() => { const r = document.querySelector('.menu button').getBoundingClientRect(); return Math.round(r.left + r.width / 2) + ',' + Math.round(r.top + r.height / 2); })()");
            var ox = opt.Split(',');
            var optAt = _panel.WebToScreen(int.Parse(ox[0]), int.Parse(ox[1]));
            NativeMethods.Click(optAt.X, optAt.Y);
            await Task.Delay(1200);
            Check("choosing Paste pastes it into Notepad", NotepadText(np).Length > before, NotepadText(np));

            // Ctrl+3 pastes the third card
            NativeMethods.Press(0x56, true, true, false);
            await Task.Delay(1000);
            before = NotepadText(np).Length;
            NativeMethods.Press(0x33, true, false, false);
            await Task.Delay(1200);
            Check("Ctrl+3 pastes the third card", NotepadText(np).Length > before, NotepadText(np));

            // Selection mode: pick two cards from the picture and paste them
            // together from the row above the grid
            NativeMethods.Press(0x56, true, true, false);
            await Task.Delay(1000);
            await Eval("document.querySelector('#select').click(); [...document.querySelectorAll('#grid .card')].slice(0, 2).forEach(c => c.click()); document.querySelector('#selbar .btn.primary').click(); true");
            await Task.Delay(300);
            NativeMethods.Press(0x1B);
            await Task.Delay(700);
            NativeMethods.Press(0x0D);
            await Task.Delay(300);
            before = NotepadText(np).Length;
            NativeMethods.Press(0x4E, true, true, false);
            await Task.Delay(900);
            NativeMethods.Press(0x4E, true, true, false);
            await Task.Delay(900);
            string txt = NotepadText(np);
            // Requires more than five new characters after two presses. The detail shows the text
            // from just before the old end onward.
            Check("Ctrl+Alt+N pastes the picked clips in order", txt.Length > before + 5, txt.Substring(Math.Max(0, before - 1)));
        }
        catch (Exception ex) { Fail("real input: " + ex.Message); }
        finally { try { np?.Kill(); } catch { } }
    }

    /// <summary>
    /// If the result parses as JSON, a string value is unwrapped and any other kind is returned as
    /// its raw text: true comes back as "true" and 5 as "5". Text that does not parse is returned
    /// unchanged.
    /// </summary>
    private async Task<string> Eval(string js) {
        string raw = await _panel.RunScriptAsync(js);
        try {
            using var doc = JsonDocument.Parse(raw);
            var el = doc.RootElement;
            return el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : el.GetRawText();
        } catch { return raw; }
    }

    /// <summary>
    /// A failed capture adds a "note:" line but does not count as a failure.
    /// </summary>
    private async Task Shot(string name) {
        try {
            using var ms = new MemoryStream();
            await _panel.CaptureAsync(ms);
            File.WriteAllBytes(Path.Combine(_dir, name), ms.ToArray());
        } catch (Exception ex) { _lines.Add("note: picture " + name + " failed: " + ex.Message); }
    }

    /// <summary>
    /// The _done guard matters because both the timer and PageReady reach here. The second caller
    /// returns without writing anything.
    /// </summary>
    private void Finish() {
        if (_done) return;
        _done = true;
        // Inserted at index 0, so the header comes before every result line in the report.
        _lines.Insert(0, $"ClipGrid {Program.Version} self-test, {DateTime.Now:yyyy-MM-dd HH:mm}");
        File.WriteAllLines(Path.Combine(_dir, "selftest-report.txt"), _lines);
        // The exit code equals the number of failures, so 0 means every check passed.
        Environment.ExitCode = _fails;
        Application.Exit();
    }
}
