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
    }

    [Fact]
    public async Task ClipsComeBackAfterRestartWithoutPrivateOnes()
    {
        string data;
        using (var b = new Board())
        {
            data = b.Data;
            b.Clip("keep me");
            b.Clip("4111 1111 1111 1111");
            await b.Cards(2);
            string file = Path.Combine(data, "state.json");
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
        await b.Eval("(() => { document.querySelector('#select').click(); const c = document.querySelectorAll('#grid .card'); c[2].click(); c[0].click(); document.querySelector('#selbar .btn.primary').click(); })()");
        foreach (string t in new[] { "one", "three" })
        {
            b.Emit(new JsonObject { ["type"] = "hotkey", ["id"] = "next" });
            Assert.Equal(t, await Board.Until(() => Board.On(Clipboard.GetText), s => s == t));
        }
    }
}
