using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClipGrid.Tests;

/// <summary>
/// The program's host and board on the UI thread, as Program.Main joins them, over a
/// data folder of the test's.
/// </summary>
sealed class Board : IDisposable
{
    public readonly string Data;
    public readonly HostForm Host;
    public readonly ClipPanel Panel;

    // Mono's WinForms serves one UI thread per process, so every board in the tests shares it.
    private static readonly Control Ui = StartUi();

    private static Control StartUi()
    {
        Control? ui = null;
        using var made = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ui = new Control();
            _ = ui.Handle;
            made.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        made.Wait();
        return ui!;
    }

    public Board(string? data = null)
    {
        Data = data ?? NewFolder();
        Environment.SetEnvironmentVariable("CLIPGRID_DATA", Data);
        Environment.SetEnvironmentVariable("CLIPGRID_FRESH_WEB", "1");
        Host = On(() =>
        {
            var host = new HostForm([], null);
            host.Show();
            return host;
        });
        // The host keeps its board to itself; a hidden form is not among the open ones.
        Panel = (ClipPanel)typeof(HostForm).GetField("_panel", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Host)!;
    }

    public static string NewFolder() => Path.Combine(Path.GetTempPath(), "cg-" + Guid.NewGuid().ToString("N"));

    public static T On<T>(Func<T> f) => (T)Ui.Invoke(f);

    public static void On(Action a) => Ui.Invoke(a);

    public void Emit(JsonObject m) => Panel.Emit(m);

    // The page's answer to a script, unwrapped from JSON as SelfTest reads it.
    public async Task<string> Eval(string js)
    {
        string raw = await On(() => Panel.RunScriptAsync(js));
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString()! : doc.RootElement.GetRawText();
        }
        catch (JsonException)
        {
            return raw;
        }
    }

    // Polls until the page is there and the script gives the expected answer; returns the last one.
    public async Task<string> WaitFor(string js, Func<string, bool> ok, int ms = 30000)
    {
        string got = "";
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; await Task.Delay(200))
            if ((got = await Eval(js)) != "null" && ok(got)) break;
        return got;
    }

    // The cards' texts, newest first, once there are this many.
    public Task<string> Cards(int n) => WaitFor(
        "[...document.querySelectorAll('#grid .card .txt')].map(c => c.textContent).join('|')",
        s => s.Length > 0 && s.Split('|').Length == n);

    public static async Task<T> Until<T>(Func<T> read, Func<T, bool> ok, int ms = 15000)
    {
        T got = read();
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); !ok(got) && sw.ElapsedMilliseconds < ms; got = read())
            await Task.Delay(200);
        return got;
    }

    public void Clip(string t) =>
        Emit(new JsonObject { ["type"] = "clip", ["t"] = t, ["src"] = "Test", ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });

    // As Quit does, less the end of the message loop that the next board needs.
    public void Dispose() => On(() =>
    {
        Panel.Dispose();
        Host.Dispose();
    });
}
