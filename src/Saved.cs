/*
 * Reads the saved state JSON at startup with its backup, keeping the backup in step with the last
 * state file that parsed.
 */
using System.Text.Json.Nodes;

namespace ClipGrid;

static class Saved
{
    // Returns the saved state and its backup; a valid state file refreshes the backup,
    // a damaged one is moved aside under a timestamped name.
    static internal (string State, string Backup) Load()
    {
        string dir = Program.DataDir;
        string file = Path.Combine(dir, "state.json");
        string backup = Path.Combine(dir, "state.backup.json");
        string stateText = "";
        try
        {
            if (File.Exists(file))
            {
                stateText = File.ReadAllText(file);
            }
        }
        catch
        {
        }
        bool valid = false;
        try
        {
            // Only non-empty text whose top level is a JSON object counts; "[]" or a bare number
            // is treated as damaged and moved aside.
            valid = stateText.Length > 0
                && JsonNode.Parse(stateText) is JsonObject;
        }
        catch
        {
        }
        try
        {
            if (valid)
            {
                File.Copy(file, backup, true);
            }
            else if (File.Exists(file))
            {
                // Names use Unix seconds and overwrite, so two damaged files in one second leave
                // only the later.
                File.Move(file, Path.Combine(dir,
                    $"state.damaged-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.json"), true);
            }
        }
        catch
        {
        }
        string backupText = "";
        try
        {
            if (File.Exists(backup))
            {
                backupText = File.ReadAllText(backup);
            }
        }
        catch
        {
        }
        // The backup is read after the copy above, so with a valid state both values hold the same
        // text.
        return (valid ? stateText : "", backupText);
    }
}
