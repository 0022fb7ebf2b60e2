using System.Text.Json;

namespace PadWin;

/// <summary>A preset file: the decoded profiles plus the entries that were skipped on import.</summary>
public sealed record PresetFile(IReadOnlyList<Profile> Profiles, IReadOnlyList<string> Skipped);

/// <summary>Versioned JSON presets. Parsing and validation happen in the shared core, so this client and the
/// host apply the same rules.</summary>
public static class PresetFormat
{
    /// <summary>Parse a preset file through the core. Each profile is decoded on its own and a bad one is
    /// reported as skipped rather than failing the whole file.</summary>
    public static PresetFile Parse(string json, string id)
    {
        // The core returns both lists in one result; a missing "profiles" or "skipped" property
        // throws here instead of yielding an empty file.
        JsonElement result = ObviNixInput.Call("presets.parseFile", new { id, json });
        return new PresetFile(
            ProfileSet.Profiles(result.GetProperty("profiles")),
            result.GetProperty("skipped").EnumerateArray().Select(s => s.GetString()!).ToList());
    }
}
