using System.Text.Json;

namespace PadWin;

/// <summary>A key's keyboard identity: a literal character, a named key, a
/// USB HID usage id, or a character with a HID usage id.</summary>
public sealed record KeySpec(string? Char, string? Named, int? Hid)
{
    public static KeySpec FromChar(string c, int? hid = null) => new(c, null, hid);
    public static KeySpec FromNamed(string n) => new(null, n, null);
    public static KeySpec FromHid(int hid) => new(null, null, hid);

    public static KeySpec FromJson(JsonElement key)
    {
        string? c = null, n = null;
        int? h = null;
        // Members of the wrong JSON kind are ignored, leaving that part null rather than failing.
        if (key.TryGetProperty("char", out var cv) && cv.ValueKind == JsonValueKind.String) c = cv.GetString();
        if (key.TryGetProperty("named", out var nv) && nv.ValueKind == JsonValueKind.String) n = nv.GetString();
        // GetInt32 throws for numbers that are not integers or do not fit an int, such as 2.5 or
        // 3000000000.
        if (key.TryGetProperty("hid", out var hv) && hv.ValueKind == JsonValueKind.Number) h = hv.GetInt32();
        return new KeySpec(c, n, h);
    }

    /// <summary>The profile-file shape of this key: {"char"|"named"|"hid":...}.</summary>
    public object ToJson() => new { Char, Named, Hid };

    /// <summary>
    /// Char takes precedence over Named and Hid in the text, so a character with a HID id shows
    /// only as char:.
    /// </summary>
    public override string ToString() => Char is not null ? $"char:{Char}" : Named is not null ? $"named:{Named}" : $"hid:{Hid}";
}
