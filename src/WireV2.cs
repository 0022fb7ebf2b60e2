using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PadWin;

/// <summary>The V2 codec, which lives in the shared core: every packet body is decoded and validated there,
/// so C# hand-builds no packets.</summary>
public static class WireV2
{
    /// <summary>
    /// The payload is decoded as UTF-8 before the core sees it; invalid bytes become replacement
    /// characters rather than an error.
    /// </summary>
    public static JsonElement Decode(string type, ReadOnlySpan<byte> payload) =>
        ObviNixInput.Call("wire.decode", new { type, json =
            Encoding.UTF8.GetString(payload) });

    /// <summary>Canonicalise a typed body through the core: the single door the server sender uses, so a
    /// bad field is a core error here and never a malformed packet.</summary>
    public static JsonElement Canonical(string type, object body) =>
        ObviNixInput.Call("wire.decode", new { type, json = body });

    /// <summary>
    /// Asked of the core so the snapshot test follows the same rules as decoding.
    /// </summary>
    public static bool IsSnapshotRequest(ReadOnlySpan<byte> payload) =>
        ObviNixInput.Call("wire.isSnapshotRequest",
            new { json = Encoding.UTF8.GetString(payload) }).GetBoolean();

    /// <summary>The current notices as a canonical serverNotices packet; a notice without params sends an
    /// empty set.</summary>
    public static JsonElement Notices(IEnumerable<Notice> notices) =>
        Canonical("serverNotices", notices.Select(n =>
            new { code = n.Code, @params = n.Params ?? new Dictionary<string, string>() }).ToList());

    /// <summary>
    /// These lists come from the core on each call, so this client and the host read the same sets.
    /// </summary>
    public static IReadOnlyList<string> CapabilityNames() =>
        ObviNixInput.Call<List<string>>("wire.capabilities", null);

    public static IReadOnlyList<string> NoticeCodes() =>
        ObviNixInput.Call<List<string>>("wire.noticeCodes", null);

    public static IReadOnlyDictionary<string, int> MessageTypes() =>
        ObviNixInput.Call<Dictionary<string, int>>("wire.messageTypes", null);
}

public sealed record Notice(string Code, Dictionary<string, string>? Params = null)
{
    /// <summary>
    /// A non-string parameter value is kept as its raw JSON text, so a number 5 becomes "5" and a
    /// nested object keeps its braces.
    /// </summary>
    public static Notice FromJson(JsonElement n)
    {
        // An absent or non-object "params" gives an empty dictionary, never null, so readers need
        // no null check.
        var p = new Dictionary<string, string>();
        if (n.TryGetProperty("params", out var po) && po.ValueKind == JsonValueKind.Object)
            foreach (var prop in po.EnumerateObject())
                p[prop.Name] = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString()! : prop.Value.GetRawText();
        // "code" is required; a notice without it throws.
        return new Notice(n.GetProperty("code").GetString()!, p);
    }
}

/// <summary>Notice codes, read from the core constants on each access so they stay identical across
/// clients.</summary>
public static class NoticeCode
{
    /// <summary>
    /// Each access calls the core again, so cache the value when comparing in a loop.
    /// </summary>
    public static string CaptureWindowClosed => CoreConstants.Text("noticeCaptureWindowClosed");
    public static string CaptureFellBack => CoreConstants.Text("noticeCaptureFellBack");
    public static string CaptureFailed => CoreConstants.Text("noticeCaptureFailed");
    public static string KeyUnavailable => CoreConstants.Text("noticeKeyUnavailable");
    public static string GestureFallback => CoreConstants.Text("noticeGestureFallback");
    public static string DisplayAsleep => CoreConstants.Text("noticeDisplayAsleep");
    public static string ComputerLocked => CoreConstants.Text("noticeComputerLocked");
}

/// <summary>
/// Kind defaults to "display" when the source is not named otherwise.
/// </summary>
public sealed class SourceRef
{
    public string Kind { get; set; } = "display";
    public string? Name { get; set; }
}

/// <summary>Text sent to the host, which decides how to paste it. For dictation corrections the host removes
/// replaceBefore UTF-16 units before typing; empty text with replaceBefore non-zero is the same correction
/// without typing. A replaceBefore beyond the int range is clamped to int.MaxValue.</summary>
public sealed record TextMessage(string Text, int ReplaceBefore)
{
    public static TextMessage Decode(ReadOnlySpan<byte> payload)
    {
        var m = WireV2.Decode("text", payload);
        // Read as Int64 so a large count does not throw; 3000000000 is clamped to 2147483647.
        var r = m.GetProperty("replaceBefore").GetInt64();
        return new TextMessage(m.GetProperty("text").GetString()!, (int)Math.Min(r, int.MaxValue));
    }
}

/// <summary>A shortcut as a keyboard event: the key, the modifier mask, the phase ("down", "up" or "tap")
/// and a repeat flag.</summary>
public sealed record KeyShortcutMessage(KeySpec Key, int Modifiers, string Phase = "tap", bool Repeat = false)
{
    /// <summary>
    /// A tap is a single press and release with no repeat.
    /// </summary>
    public static KeyShortcutMessage Tap(KeySpec key, int modifiers) =>
        new KeyShortcutMessage(key, modifiers, "tap", false);

    public static KeyShortcutMessage Decode(ReadOnlySpan<byte> payload) =>
        FromJson(WireV2.Decode("keyShortcut", payload));

    /// <summary>
    /// A missing modifiers value means 0, a non-string phase means "tap", and repeat is true only
    /// for a JSON true.
    /// </summary>
    public static KeyShortcutMessage FromJson(JsonElement m) =>
        new KeyShortcutMessage(
            KeySpec.FromJson(m.GetProperty("key")),
            m.TryGetProperty("modifiers", out var mods) ? mods.GetInt32() : 0,
            m.TryGetProperty("phase", out var ph) && ph.ValueKind == JsonValueKind.String ? ph.GetString()! : "tap",
            m.TryGetProperty("repeat", out var rep) && rep.ValueKind == JsonValueKind.True);

    /// <summary>The wire body; repeat is only sent when set.</summary>
    public object ToJson() =>
        new { key = Key.ToJson(), modifiers = Modifiers, phase = Phase, repeat = Repeat ? true : (bool?)null };
}

/// <summary>Viewer keyboard layout metadata: the host matches it to an installed layout or surfaces it as
/// the viewer's layout.</summary>
public sealed class LayoutInfoMessage
{
    /// <summary>
    /// Id and Name default to empty strings instead of null, so the host can match without a null
    /// check.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>shortId → labels.</summary>
    public Dictionary<string, string[]> Labels { get; set; } = new();
    public string? Short { get; set; }
    public string? Locale { get; set; }
}

/// <summary>Host statistics: the stats sheet shows what the host reports alongside the viewer's own
/// measurements.</summary>
public sealed class HostStatsMessage
{
    /// <summary>
    /// These defaults stand in when the host reports no value.
    /// </summary>
    public double Fps { get; set; }
    public int Dropped { get; set; }
    public string Encoder { get; set; } = "software";
    public string? EncoderName { get; set; }
    public string Link { get; set; } = "wifi";
    public double CaptureToSendMs { get; set; }
}
