using System.Diagnostics;

namespace ClipGrid;

static class Browser
{
    // Hands a web, mail or phone link to the shell's default app.
    internal static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write("open failed: " + ex.Message);
        }
    }
}
