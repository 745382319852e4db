/*
 * Drives the board end to end through Board: each test opens a host over a new or prepared data
 * folder, feeds it clips as host messages, and reads the page back by running scripts in it and
 * polling their answers. Tests about saved state open two boards on one folder in turn, disposing
 * the first before the second reads what it saved.
 */
namespace ClipGrid.Tests;

public class BoardTests
{
    [Fact]
    public async Task HostClipsShowOnTheBoard()
    {
        using var b = new Board();
        b.Clip("first");
        b.Clip("second");
        Assert.Equal("second|first", await b.Cards(2));
        // An outside link is refused, and the board stays as it is rather than loading again.
        await b.Eval("window.stay = 1; location.href = 'https://example.com/'");
        // A fixed wait, since the check is that nothing happens: a navigation or reload would
        // clear window.stay.
        await Task.Delay(1500);
        Assert.Equal("1", await b.Eval("window.stay"));
    }

    [Fact]
    public async Task ClipsComeBackAfterRestartWithoutPrivateOnes()
    {
        string data;
        using (var b = new Board())
        {
            data = b.Data;
            b.Clip("keep me");
            // A sixteen-digit run that the test expects to be kept out of the saved file.
            b.Clip("4111 1111 1111 1111");
            await b.Cards(2);
            string file = Path.Combine(data, "state.json");
            // state.json may be missing or behind the page, so it is reread for up to 15 s; a
            // missing file reads as empty.
            string state = await Board.Until(() => File.Exists(file) ? File.ReadAllText(file) : "",
                s => s.Contains("keep me"));
            Assert.Contains("keep me", state);
            Assert.DoesNotContain("4111", state);
        }
        using (var b = new Board(data)) Assert.Equal("keep me", await b.Cards(1));
    }

    [Fact]
    public async Task NextPastesPickedClipsInPickedOrder()
    {
        using var b = new Board();
        foreach (string t in new[] { "one", "two", "three" }) b.Clip(t);
        Assert.Equal("three|two|one", await b.Cards(3));
        // Enters select mode, picks the third card ('one') and then the first ('three'), and
        // confirms with the selection bar's primary button; the next hotkey pastes them in that
        // click order.
        await b.Eval("(() => { document.querySelector('#select').click(); const c = document.querySelectorAll('#grid .card'); c[2].click(); c[0].click(); document.querySelector('#selbar .btn.primary').click(); })()");
        foreach (string t in new[] { "one", "three" })
        {
            b.Emit(new JsonObject { ["type"] = "hotkey", ["id"] = "next" });
            Assert.Equal(t, await Board.Until(() => Board.On(Clipboard.GetText), s => s == t));
        }
    }

    [Fact]
    public async Task DamagedStateIsSetAsideAndItsBackupOffered()
    {
        string data = Board.NewFolder();
        Directory.CreateDirectory(data);
        // The main state is cut off mid-string so it can't parse, while the backup is whole.
        File.WriteAllText(Path.Combine(data, "state.json"), "{\"clips\":[{\"t\":\"half");
        File.WriteAllText(Path.Combine(data, "state.backup.json"), "{\"clips\":[{\"id\":1,\"t\":\"kept\"}]}");
        using var b = new Board(data);
        Assert.Equal("false", await b.WaitFor("document.querySelector('#restore').hidden", s => s == "false"));
        // The damaged file is kept aside under a state.damaged-* name, and exactly one is
        // expected.
        Assert.Single(Directory.GetFiles(data, "state.damaged-*.json"));
        await b.Eval("document.querySelector('#restoreYes').click()");
        Assert.Equal("kept", await b.Cards(1));
    }

    [Fact]
    public async Task ImportKeepsPicturesUnderNewNamesAndDropsTheRest()
    {
        using var b = new Board();
        string png;
        using (var bmp = new Bitmap(4, 4))
        using (var ms = new MemoryStream())
        {
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            png = Convert.ToBase64String(ms.ToArray());
        }
        string file = Path.Combine(b.Data, "shared.clipgrid");
        // a.png holds a real 4×4 PNG in base64, while b.png holds data the test expects to be
        // dropped along with its clip.
        File.WriteAllText(file, new JsonObject
        {
            ["clips"] = new JsonArray(
                new JsonObject { ["img"] = new JsonObject { ["f"] = "a.png", ["data"] = png } },
                new JsonObject { ["img"] = new JsonObject { ["f"] = "b.png", ["data"] = "bm90IGEgcGljdHVyZQ==" } },
                new JsonObject { ["t"] = "words" }),
        }.ToJsonString());
        Board.On(() => b.Panel.ImportBoard(file));
        Assert.Equal("1", await b.WaitFor("document.querySelectorAll('#grid .card img').length", s => s == "1"));
        Assert.Equal("words", await b.Eval("document.querySelector('#grid .card:not(:has(img)) .txt').textContent"));
        string saved = Assert.Single(Directory.GetFiles(Path.Combine(b.Data, "images")));
        // The kept picture is stored under a name other than the one it had in the file.
        Assert.NotEqual("a.png", Path.GetFileName(saved));
    }
}
