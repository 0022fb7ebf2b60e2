/*
 * Builds the shortcut text shown in the editor by asking ObviNixInput for modifier labels and US
 * key names, so the labels match the data the sender uses. Labels finds the Windows shortcut and,
 * when host overrides exist, a Mac one; Shortcut joins modifiers and key with "+". Pressed instead
 * plans the keystroke against the held layout and derives a layout label plus a US-layout hint.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PadWin;

/// <summary>What pressing a key in the editor will do, as the editable faces show it.</summary>
public sealed record PressedKey(PlanKind Kind, int Modifiers, string? KeyLabel, string? UsKey, KeyStroke Stroke, Notice? Notice);

/// <summary>Labels computed from the same shortcut data the sender uses.</summary>
public static class ShortcutText
{
    /// <summary>
    /// The call's result is read as a string with no check, so it is expected to always return one.
    /// </summary>
    public static string Modifiers(int stored) => ObviNixInput.Call("modifiers.label", new { modifiers = stored, host = Host.Windows }).GetString()!;
    public static string LiteralModifiers(int literal) => Modifiers(StoredForLiteral(literal));

    /// <summary>
    /// Keeps the low three bits and moves bit 8 to bit 16, for example literal 9 (1 | 8) gives 1 |
    /// 16 = 17.
    /// </summary>
    public static int StoredForLiteral(int literal) => (literal & 7) | ((literal & 8) != 0 ? 16 : 0);

    public static string Key(KeySpec key, Func<string, string?> namedLabel)
    {
        // Space, newline and tab get their named label, or the plain word; any other character is
        // uppercased.
        if (key.Char is { Length: > 0 } c)
            return c switch { " " => namedLabel("space") ?? "space", "\n" or "\r" => namedLabel("return") ?? "return", "\t" => namedLabel("tab") ?? "tab", _ => c.ToUpperInvariant() };
        if (!string.IsNullOrEmpty(key.Named)) return namedLabel(key.Named) ?? key.Named;
        // A HID code tries the US character first, then a named key; a key with none of char, name
        // or a resolvable HID yields an empty string.
        if (key.Hid is { } hid)
        {
            var us = ObviNixInput.Call("keys.usKeyForHid", new { hid, extended = false });
            if (us.ValueKind == JsonValueKind.String) return us.GetString()!.ToUpperInvariant();
            var named = ObviNixInput.Call("keys.namedKeyForHid", new { hid });
            if (named.ValueKind == JsonValueKind.String) return namedLabel(named.GetString()!) ?? named.GetString()!;
        }
        return "";
    }

    /// <summary>
    /// The Mac label is concatenated with no "+" between modifiers and key, unlike Shortcut.
    /// </summary>
    public static string MacShortcut(KeySpec key, int stored, Func<string, string?> namedLabel) =>
        ObviNixInput.Call("modifiers.label", new { modifiers = stored, host = "mac" }).GetString()! + Key(key, namedLabel);

    /// <summary>Windows first, Mac second. Null means nothing is mapped to send.</summary>
    public static (string Windows, string? Mac)? Labels(JsonNode? shortcut, Func<string, string?> namedLabel)
    {
        // Null is returned when no Windows shortcut can be read.
        if (ProfileActions.ShortcutOf(shortcut, Host.Windows) is not (var key, var stored)) return null;
        var windows = Shortcut(key, stored, namedLabel);
        // The Mac label is only built when the shortcut carries host overrides.
        if (ProfileActions.HasHostOverrides(shortcut) && ProfileActions.ShortcutOf(shortcut, "mac") is (var mk, var ms))
            return (windows, MacShortcut(mk, ms, namedLabel));
        return (windows, null);
    }

    public static string Shortcut(KeySpec key, int stored, Func<string, string?> namedLabel)
    {
        var modifiers = Modifiers(stored);
        var label = Key(key, namedLabel);
        // With no modifiers the result is just the key label, without a leading "+".
        return modifiers.Length > 0 ? $"{modifiers}+{label}" : label;
    }

    /// <summary>The editable faces while a key is held.</summary>
    public static PressedKey Pressed(KeySpec key, int stored, IKeyLayout layout)
    {
        ShortcutPlan plan = ShortcutPlanner.Plan(key, ModifierBits.FromProfile(stored), layout, "tap");
        // Plans that are not a plain key carry only their kind and notice, with no labels.
        if (plan.Kind != PlanKind.Key) return new(plan.Kind, 0, null, null, default, plan.Notice);
        string? label = null;
        //A letter key whose layout prints no letter is shown by its virtual key.
        var translated = layout.Translate(plan.Key.Vk, plan.Key.Scan, false, false);
        // The layout's text is used only when its first character is printable and not whitespace.
        if (translated is { Length: > 0 } && !char.IsControl(translated[0]) && !char.IsWhiteSpace(translated[0])) label = translated.ToUpperInvariant();
        // For virtual keys 0x41 to 0x5A, a label that is missing or not an ASCII letter is
        // replaced by the letter of the virtual key itself.
        if (plan.Key.Vk is >= 0x41 and <= 0x5A && (label is null || !char.IsAsciiLetter(label[0]))) label = ((char)plan.Key.Vk).ToString();

        // Extended keys and unlabeled keys get no US hint.
        var us = label is null || plan.Key.Extended ? null : UsCharacterAt(plan.Key.Scan);
        // The hint is dropped when it matches the label ignoring case, so it only appears when the
        // layouts differ.
        us = us is not null && string.Equals(us, label, StringComparison.OrdinalIgnoreCase) ? null : us;
        return new(PlanKind.Key, plan.Modifiers, label, us?.ToUpperInvariant(), plan.Key, null);
    }

    /// <summary>The character a key prints on the US layout, whatever layout we are holding.</summary>
    static string? UsCharacterAt(ushort scan)
    {
        // Stops at the first HID whose scan code matches, returning its US character or null
        // without trying later HIDs.
        foreach (var hid in KeyTables.CharacterHids)
        {
            if (KeyTables.HidToScan(hid) != scan) continue;
            var us = ObviNixInput.Call("keys.usKeyForHid", new { hid, extended = false });
            return us.ValueKind == JsonValueKind.String ? us.GetString() : null;
        }
        return null;
    }
}
