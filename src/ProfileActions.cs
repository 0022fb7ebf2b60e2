/*
 * Builds and reads the JSON action objects that profiles bind to gesture and pen slots. Builders
 * write a "type" drawn from CoreConstants plus that type's payload. Readers return null rather
 * than throw on malformed input. Shortcuts may carry per-host variants under "hosts"; those are
 * resolved, tested and edited by the engine through ObviNixInput.Call, and each returned
 * JsonElement is re-parsed into a mutable JsonNode. ShortcutAction, EditedShortcut and ShortcutOf
 * chain together when a shortcut is edited.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PadWin;

// The action slots a profile binds: touch gestures and pen inputs, each
// section keyed by slot name.
public static class ActionSlots
{
    public static readonly string[] Gestures = { "tap2", "tap3", "tap4", "fingerPen1", "fingerPen2", "fingerPen3" };
    public static readonly string[] Pen = { "doubleTap", "squeeze", "lowerButton", "upperButton", "eraserEnd" };

    // Which table a slot lives in. Throwing beats silently creating an
    // unfireable key.
    public static string Section(string slot) =>
        Pen.Contains(slot) ? "pen" : Gestures.Contains(slot) ? "gestures"
            : throw new ArgumentException("unknown action slot " + slot, nameof(slot));

    /// <summary>
    /// Asks the engine for the slot's default action. The cast throws if the engine returns
    /// anything but a JSON object.
    /// </summary>
    public static JsonObject Default(string slot) =>
        (JsonObject)JsonNode.Parse(ObviNixInput.Call("actions.default", new { slot }).GetRawText())!;
}

public static class ProfileActions
{
    /// <summary>
    /// Type names are read from CoreConstants on every access, so builders and the Type comparisons
    /// share one source.
    /// </summary>
    public static string TypeShortcut => CoreConstants.Value("actionType", "shortcut");
    public static string TypeText => CoreConstants.Value("actionType", "text");
    public static string TypeClick => CoreConstants.Value("actionType", "click");
    public static string TypeHold => CoreConstants.Value("actionType", "hold");
    public static string TypePad => CoreConstants.Value("actionType", "pad");
    public static string TypeNone => CoreConstants.Value("actionType", "none");
    public static JsonObject Shortcut(KeySpec key, int modifiers) => new()
    {
        ["type"] = TypeShortcut, ["shortcut"] = ShortcutNode(key, modifiers)
    };

    public static JsonObject Text(string text) => new() { ["type"] = TypeText, ["text"] = text };
    public static JsonObject Click(string button) => new() { ["type"] = TypeClick, ["button"] = button };
    public static JsonObject Hold(int modifiers) => new() { ["type"] = TypeHold, ["modifiers"] = modifiers };
    public static JsonObject Pad(string pad) => new() { ["type"] = TypePad, ["pad"] = pad };
    public static JsonObject None() => new() { ["type"] = TypeNone };

    /// <summary>
    /// Writes only the KeySpec parts that are set: a key with a char and a HID code yields
    /// {"char","hid"} and no "named".
    /// </summary>
    public static JsonObject ShortcutNode(KeySpec key, int modifiers)
    {
        var spec = new JsonObject();
        if (key.Char is { } c) spec["char"] = c;
        if (key.Named is { } n) spec["named"] = n;
        if (key.Hid is { } h) spec["hid"] = h;
        return new JsonObject { ["key"] = spec, ["modifiers"] = modifiers };
    }

    // `action` is untyped engine input: a stray element or a number must
    // read as "no action", not throw and blank the whole dialog.
    public static string? Type(JsonNode action) =>
        action is JsonObject && action["type"]?.GetValueKind() == JsonValueKind.String
            ? action["type"]!.GetValue<string>() : null;

    // A saved shortcut has two spellings: bare `{key, modifiers}` and the same
    // payload wrapped as `{type:"shortcut", shortcut:{...}}`.
    public static JsonObject? ShortcutNodeOf(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // The wrapped form is tried first. A bare object qualifies only if it holds "key", and
        // either way the result needs an object-valued "key".
        var wrapped = o["shortcut"] as JsonObject ?? (o.ContainsKey("key") ? o : null);
        return wrapped?["key"] is JsonObject ? wrapped : null;
    }

    // Per-host variants are resolved by the engine; the Windows one by default.
    public static (KeySpec, int)? ShortcutOf(JsonNode? node, string host = Host.Windows)
    {
        var o = ShortcutNodeOf(node);
        if (o is null) return null;
        // The engine is called only when host variants exist; a plain shortcut is read as is.
        // Missing or non-integer modifiers read as 0.
        if (o.ContainsKey("hosts"))
            o = (JsonObject)JsonNode.Parse(ObviNixInput.Call("shortcuts.forHost", new
            {
                shortcut = JsonSerializer.SerializeToElement(o), host
            }).GetRawText())!;
        if (o["key"] is not JsonObject key) return null;
        int modifiers = o["modifiers"] is JsonValue v && v.TryGetValue(out int m) ? m : 0;
        return (KeySpec.FromJson(JsonSerializer.SerializeToElement(key)), modifiers);
    }

    public static bool HasHostOverrides(JsonNode? node)
    {
        var shortcut = ShortcutNodeOf(node);
        // Short-circuits, so the engine is asked only about shortcuts that contain "hosts".
        return shortcut is not null && shortcut.ContainsKey("hosts")
            && ObviNixInput.Call("shortcuts.hasHostOverrides",
                new { shortcut = JsonSerializer.SerializeToElement(shortcut) }).GetBoolean();
    }

    public static JsonObject EditedShortcut(JsonObject? original, KeySpec key, int modifiers)
    {
        var simple = ShortcutNode(key, modifiers);
        if (original is null) return simple;
        var windows = ShortcutOf(original);
        // If the Windows variant already matches the new key and modifiers, a copy of the original
        // is returned untouched, keeping other hosts' overrides. Otherwise the engine merges the
        // plain replacement in for Windows.
        if (windows is { } w && w.Item1 == key && w.Item2 == modifiers) return (JsonObject)original.DeepClone();
        var shortcut = ObviNixInput.Call("shortcuts.withHostEdit", new
        {
            shortcut = JsonSerializer.SerializeToElement(original),
            replacement = JsonSerializer.SerializeToElement(simple), host = Host.Windows
        });
        return (JsonObject)JsonNode.Parse(shortcut.GetRawText())!;
    }

    public static JsonObject ShortcutAction(JsonObject? original, KeySpec key, int modifiers)
    {
        // A null or non-shortcut original is replaced outright. A shortcut original is cloned so
        // its other members survive, and only "shortcut" is rewritten.
        if (Type(original!) != TypeShortcut) return Shortcut(key, modifiers);
        var action = (JsonObject)original!.DeepClone();
        action["shortcut"] = EditedShortcut(original["shortcut"] as JsonObject, key, modifiers);
        return action;
    }

    public static string? Str(JsonNode action, string member) =>
        action is JsonObject o && o[member] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>
    /// Wrong kinds give null, not an exception: {"modifiers":"8"} reads as no integer.
    /// </summary>
    public static int? Int(JsonNode action, string member) =>
        action is JsonObject o && o[member] is JsonValue v && v.TryGetValue(out int n) ? n : null;

    // A character with no US key gets no HID code.
    public static KeySpec? KeyForChar(string character)
    {
        // The engine answers with an object holding "hid" when a US key types the character; any
        // other answer leaves the HID null.
        var key = ObviNixInput.Call("keys.usKey", new { character });
        return KeySpec.FromChar(character,
            key.ValueKind == JsonValueKind.Object ? key.GetProperty("hid").GetInt32() : null);
    }

    public static IReadOnlyList<string> NamedKeys() =>
        ObviNixInput.Call<List<string>>("keys.names", null);
}
