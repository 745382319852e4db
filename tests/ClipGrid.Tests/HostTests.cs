/*
 * Checks the host both as a separate mono process and through a Board in this process:
 * single-instance handover, login-item removal, clipboard writes and screenshot pickup. Start
 * gives each child an XDG_DATA_HOME and data folder under a home the test chooses. Clipboard and
 * host calls go through Board.On so they run on the shared UI thread.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace ClipGrid.Tests;

public class HostTests
{
    private static Process Start(string args, string home)
    {
        // HostForm's assembly is the program itself, run under mono with the given arguments.
        var info = new ProcessStartInfo("mono", $"\"{typeof(HostForm).Assembly.Location}\" {args}") { UseShellExecute = false };
        // A home of its own keeps the program's browser profile apart, so it can be cleared up.
        info.EnvironmentVariables["XDG_DATA_HOME"] = home;
        info.EnvironmentVariables["CLIPGRID_DATA"] = Path.Combine(home, "data");
        return Process.Start(info)!;
    }

    [Fact]
    public void SecondStartHandsOverToTheFirst()
    {
        string home = Board.NewFolder();
        using Process first = Start("--background", home);
        try
        {
            // A fixed wait gives the first instance time to come up before the second one starts.
            Thread.Sleep(5000);
            using Process second = Start("", home);
            Assert.True(second.WaitForExit(20000));
            Assert.Equal(0, second.ExitCode);
            // The second exits with 0 within 20 s while the first keeps running, which is how the
            // handover shows from outside.
            Assert.False(first.HasExited);
        }
        finally
        {
            first.Kill();
            // pkill -f matches the home path against whole command lines, ending any processes
            // still running with it.
            Process.Start("pkill", $"-f {home}")!.WaitForExit();
        }
    }

    [Fact]
    public void RemoveLoginItemDeletesTheRunValue()
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // The Run value is written in this process, so the child started below is what must remove
        // it.
        Login.Set(true);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Run)!)
            Assert.EndsWith("--background", (string)key.GetValue("ClipGrid")!);
        using Process p = Start("--remove-login-item", Path.GetTempPath());
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(0, p.ExitCode);
        using RegistryKey? after = Registry.CurrentUser.OpenSubKey(Run);
        // A missing Run key and a missing value both count as removed.
        Assert.Null(after?.GetValue("ClipGrid"));
    }

    [Fact]
    public async Task CopyLeavesExactlyThatOnTheClipboard()
    {
        using var b = new Board();
        // The picture goes where SafeImagePath puts pic.png, so the img message below can name it
        // by file name alone.
        using (var bmp = new Bitmap(8, 8)) bmp.Save(HostForm.SafeImagePath("pic.png"), ImageFormat.Png);
        bool Write(JsonObject m) => Board.On(() => b.Host.WriteClipboard(m));

        Assert.True(Write(new JsonObject { ["t"] = "first words" }));
        Assert.Equal("first words", Board.On(Clipboard.GetText));
        // A path with a space checks that file names pass through whole and in order.
        Assert.True(Write(new JsonObject { ["files"] = new JsonArray("/tmp/a.txt", "/tmp/b c.txt") }));
        Assert.Equal(["/tmp/a.txt", "/tmp/b c.txt"], Board.On(() => Clipboard.GetFileDropList().Cast<string>().ToArray()));
        // Mono can't hand a picture back to its own process, only tell that one is there.
        Assert.True(Write(new JsonObject { ["img"] = new JsonObject { ["f"] = "pic.png" } }));
        Assert.True(Board.On(Clipboard.ContainsImage));
        // A picture that is gone can't be copied, and the page hears so.
        await b.WaitFor("typeof chrome.webview", s => s == "object");
        await b.Eval("chrome.webview.postMessage(JSON.stringify({ cmd: 'copy', img: { f: 'gone.png' } }))");
        Assert.Equal("Could not copy", await b.WaitFor("document.querySelector('#note').textContent", s => s != ""));
    }

    [Fact]
    public async Task ScreenshotsArriveOnlyWhileOn()
    {
        using var b = new Board();
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
        string images = Path.Combine(b.Data, "images");
        void Shoot(string name)
        {
            using var bmp = new Bitmap(30, 20);
            bmp.Save(Path.Combine(dir, name + Guid.NewGuid().ToString("N") + ".png"), ImageFormat.Png);
        }

        Board.On(() => b.Host.SyncShots(true));
        Shoot("on-");
        Assert.Equal("1", await b.WaitFor("document.querySelectorAll('#grid .card img').length", s => s == "1"));
        Assert.Single(Directory.GetFiles(images));
        Board.On(() => b.Host.SyncShots(false));
        Shoot("off-");
        // A fixed wait, as the check is that no second picture arrives while screenshots are off.
        await Task.Delay(3000);
        Assert.Single(Directory.GetFiles(images));
    }
}
