using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClipGrid;

static class Saved
{
    // Returns the saved state and its backup; a valid state file refreshes the backup,
    // a damaged one is moved aside under a timestamped name.
    static internal (string Region, string Desktop) Load()
    {
        string dir = Program.DataDir;
        string region = Path.Combine(dir, "state.json");
        string backup = Path.Combine(dir, "state.backup.json");
        string keep = "";
        try
        {
            if (File.Exists(region))
            {
                keep = File.ReadAllText(region);
            }
        }
        catch
        {
        }
        // Only non-empty text that parses to a JSON object counts as valid. An array, a bare value
        // or a parse error all fail.
        bool valid = false;
        try
        {
            valid = keep.Length > 0
                && JsonNode.Parse(keep) is JsonObject;
        }
        catch
        {
        }
        try
        {
            if (valid)
            {
                File.Copy(region, backup, true);
            }
            else if (File.Exists(region))
            {
                // The name carries whole seconds, so two damaged files set aside within one second
                // overwrite each other.
                File.Move(region, Path.Combine(dir,
                    $"state.damaged-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.json"), true);
            }
        }
        catch
        {
        }
        string desktop = "";
        try
        {
            if (File.Exists(backup))
            {
                // The backup is read after the copy, so for a valid state both returned texts
                // match.
                desktop = File.ReadAllText(backup);
            }
        }
        catch
        {
        }
        return (valid ? keep : "", desktop);
    }
}
