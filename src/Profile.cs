using System.Text.Json;

namespace PadWin;

/// <summary>A controller profile. The JSON stays canonical; derived values
/// come from the input core.</summary>
public sealed class Profile
{
    public const int CurrentSchema = 1;

    public static string AnyApp => CoreConstants.EveryOtherAppKey;

    /// <summary>The profile object; <see cref="ToJson"/> serializes this.</summary>
    public JsonElement Json { get; }

    private Profile(JsonElement json) => Json = json;

    /// <summary>Wrap a JSON object the core produced. FromCore does not clone
    /// the element it is given.</summary>
    public static Profile FromCore(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("a profile is a JSON object", nameof(json));
        return new Profile(json);
    }

    /// <summary>Decode one profile file's text through the core
    /// (profile.decode). Throws ObviNixInputException with the core's error codes.</summary>
    public static Profile Parse(string json) =>
        new(ObviNixInput.Call("profile.decode", new { json }));

    /// <summary>The profile's own JSON text.</summary>
    public string ToJson() => Json.GetRawText();

    /// <summary>
    /// Missing or non-string members read as empty strings here, while Preset reads as null
    /// instead.
    /// </summary>
    public string AppKey => Str("appKey") ?? "";
    public string Name => Str("name") ?? "";
    public string? Preset => Str("preset");
    public string UpdatedAt => Str("updatedAt") ?? "";

    public IReadOnlyList<string> Aliases
    {
        get
        {
            // A missing or non-array "aliases" gives an empty list, and non-string entries are
            // dropped rather than failing.
            if (!Json.TryGetProperty("aliases", out var a) || a.ValueKind != JsonValueKind.Array) return [];
            return a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!).ToList();
        }
    }

    public JsonElement? Fallbacks
    {
        get
        {
            if (!Json.TryGetProperty("fallbacks", out var f) || f.ValueKind != JsonValueKind.Object) return null;
            return f;
        }
    }

    private ProfileDefaults? _defaults;

    /// <summary>The effective defaults as the core computes them from the
    /// profile's own JSON, fetched once per profile.</summary>
    public ProfileDefaults Defaults => _defaults ??=
        ObviNixInput.Call<ProfileDefaults>("profile.defaults", new { json = Json });

    /// <summary>Whether the profile applies to an app key, aliases included,
    /// as decided by the core.</summary>
    public bool AppliesTo(string appKey) =>
        ObviNixInput.Call("profile.appliesTo", new { json = Json, appKey }).GetBoolean();

    /// <summary>Compatibility check, non-throwing: null when the profile is
    /// valid, otherwise the core's error string.</summary>
    public string? Validate(bool strict = false)
    {
        // Only the core's reply shape is checked here; a reply without "valid" or "error" throws
        // rather than returning null.
        var status = ObviNixInput.Call("profile.validate", new { json = Json, strict });
        return status.GetProperty("valid").GetBoolean()
            ? null
            : status.GetProperty("error").GetString();
    }

    public override string ToString() => $"{Name} ({AppKey})";

    private string? Str(string n) =>
        Json.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
