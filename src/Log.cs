/*
 * Appends each message as one timestamped, version-tagged line to log.txt in the data directory,
 * starting the file over past 256,000 bytes and ignoring all failures.
 */
namespace ClipGrid;

static class Log
{
    internal static void Write(string line)
    {
        try
        {
            string path = Path.Combine(Program.DataDir, "log.txt");
            if (File.Exists(path) && new FileInfo(path).Length > 256_000)
            {
                File.Delete(path);
            }
            File.AppendAllText(path,
                $"{DateTimeOffset.Now:o} {Program.Version} {line.Replace('\n', ' ')[..Math.Min(line.Length, 2000)]}\n");
        }
        catch
        {
        }
    }
}
