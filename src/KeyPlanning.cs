/*
 * Turns a button's key description into a plan for synthetic input: a virtual key with modifier
 * bits, literal text, or a reason it cannot be sent. Plan checks a named key first, then a
 * character, then a bare HID usage. Characters are looked up on the active layout. Those the
 * layout cannot place fall back to the key at their HID position, and only when Shortcuts.Guard
 * allows it. Both Stroke and Positional pair the virtual key with the layout's scan code and turn
 * an E0 prefix into the Extended flag.
 */
namespace PadWin;

/// A physical key.
public readonly record struct KeyStroke(ushort Vk, ushort Scan, bool Extended);

/// What one button press means: a key with modifiers, text, or the reason
/// neither is possible.
public readonly record struct ShortcutPlan(
    PlanKind Kind, KeyStroke Key, int Modifiers, string? Text, string? Reason, Notice? Notice = null)
{
    /// <summary>
    /// Key, modifiers and text stay at their defaults here, so readers must check Kind before using
    /// them.
    /// </summary>
    public static ShortcutPlan Unavailable(string reason, Notice? notice = null) =>
        new(PlanKind.Unavailable, default, 0, null, reason, notice);
}

/// One unit of a text press: a key stroke or a packet of text units.
public readonly record struct TextStep(TextStepKind Kind, KeyStroke Key, bool Shift, string? Units)
{
    public static TextStep Press(KeyStroke key, bool shift = false) => new(TextStepKind.Key, key, shift, null);

    public static TextStep Packet(string units) => new(TextStepKind.Packet, default, false, units);
}

public static class ShortcutPlanner
{
    /// <summary>
    /// Shift, Control and Option match the Shift, Ctrl and Alt bits of VkKeyScan's high byte, and
    /// AllModifiers keeps only the low four bits of the caller's mask.
    /// </summary>
    private const int Shift = 1, Control = 2, Option = 4, AllModifiers = 0xF;

    public static ShortcutPlan Plan(KeySpec key, int modifiers, IKeyLayout layout, string phase = "tap")
    {
        modifiers &= AllModifiers;
        if (!string.IsNullOrEmpty(key.Named))
        {
            // The key tables have no entry for keypadEquals, so it is planned as the character '='
            // with no HID to fall back on.
            if (key.Named == "keypadEquals")
                return PlanChar("=", null, modifiers, layout, phase);
            if (KeyTables.NamedToVk(key.Named) is not (ushort vk, bool extended))
                return ShortcutPlan.Unavailable($"unknown key '{key.Named}'");
            return new ShortcutPlan(PlanKind.Key, Stroke(vk, layout, extended), modifiers, null, null);
        }
        if (!string.IsNullOrEmpty(key.Char))
            return PlanChar(key.Char, key.Hid, modifiers, layout, phase);
        if (key.Hid is not int hid)
            return ShortcutPlan.Unavailable("empty key");
        return Positional(hid, modifiers, layout) ?? ShortcutPlan.Unavailable(
            $"no key for HID 0x{hid:X2}");
    }

    private static ShortcutPlan PlanChar(string text, int? hid, int modifiers, IKeyLayout layout, string phase)
    {
        if (text.Length == 1)
        {
            char ch = text[0];
            if (ch is '\n' or '\r') return new ShortcutPlan(PlanKind.Key, Stroke(KeyTables.VK_RETURN, layout), modifiers, null, null);
            if (ch == '\t') return new ShortcutPlan(PlanKind.Key, Stroke(KeyTables.VK_TAB, layout), modifiers, null, null);
            // The low byte is the virtual key and the high byte the shift state, and -1 means the
            // layout has no key for the character; for example, 0x0141 is virtual key 0x41 with
            // Shift.
            short info = layout.VkKeyScan(ch);
            if (info != -1)
            {
                ushort vk = (ushort)(info & 0xFF);
                int shiftState = (info >> 8) & 0xFF;
                // Ctrl plus Alt marks an AltGr character. Without shortcut modifiers it is sent as
                // text with no modifiers; otherwise it falls through to the HID fallback below.
                if ((shiftState & 6) == 6)
                {
                    if (!ModifierBits.MakesShortcuts(modifiers))
                        return new ShortcutPlan(PlanKind.Text, default, 0, text, null);
                }
                else
                {
                    int extra = 0;
                    if ((shiftState & 1) != 0) extra |= Shift;
                    if ((shiftState & 2) != 0) extra |= Control;
                    if ((shiftState & 4) != 0) extra |= Option;
                    return new ShortcutPlan(PlanKind.Key, Stroke(vk, layout), modifiers | extra, null, null);
                }
            }
            else if (char.IsAsciiLetter(ch))
            {
                // VK codes for letters equal their uppercase ASCII codes, so 'q' gives 0x51 and
                // 'Q' gives 0x51 plus Shift.
                ushort vk = (ushort)char.ToUpperInvariant(ch);
                int extra = char.IsAsciiLetterUpper(ch) ? Shift : 0;
                return new ShortcutPlan(PlanKind.Key, Stroke(vk, layout), modifiers | extra, null, null);
            }
        }

        // Reached for multi-character text, AltGr characters with shortcut modifiers and
        // characters that are not on the layout. The key at the HID position is returned only if
        // the guard both posts and uses the HID.
        var resolved = hid is int h ? Positional(h, modifiers, layout) : null;
        string? shortcutCharacter = resolved is { } positional ? ShortcutCharacter(positional.Key, modifiers, layout) : null;
        var guard = Shortcuts.Guard(new(KeySpec.FromChar(text, hid), modifiers, phase, false),
            new(false, shortcutCharacter, modifiers), layout.Name);
        if (guard.Post && guard.UseHid && resolved is { } p)
            return p;
        return ShortcutPlan.Unavailable(
            resolved is not null && !guard.Post
                ? $"'{text}' is not on the {layout.Name} layout, and its US key would close a window"
                : $"'{text}' is not on the {layout.Name} layout",
            guard.Notice);
    }

    private static string? ShortcutCharacter(KeyStroke key, int modifiers, IKeyLayout layout)
    {
        // Letters map to lowercase directly, with 0x41 + 32 giving 'a'; other keys ask the layout
        // what they type with the press's Shift bit.
        if (key.Vk is >= 'A' and <= 'Z')
            return ((char)(key.Vk + 32)).ToString();
        return layout.Translate(key.Vk, key.Scan, (modifiers & Shift) != 0, false);
    }

    private static ShortcutPlan? Positional(int hid, int modifiers, IKeyLayout layout)
    {
        // The layout picks the virtual key at this scan position. The fixed HID table is used only
        // when there is no scan or the layout reports none, and in that case the scan is then
        // taken from that virtual key.
        ushort scan = KeyTables.HidToScan(hid);
        ushort vk = scan != 0 ? layout.VkFromScan(scan) : (ushort)0;
        if (vk == 0) vk = KeyTables.HidToVk(hid);
        if (vk == 0) return null;
        if (scan == 0) scan = layout.ScanFromVk(vk);
        bool extended = (scan & 0xFF00) == 0xE000 || (scan == 0 && KeyTables.IsExtendedVk(vk));
        return new ShortcutPlan(PlanKind.Key, new(vk, (ushort)(scan & 0xFF), extended), modifiers, null, null);
    }

    /// The active layout's scan for a virtual key; E0 scans and unscanned
    /// extended keys are marked extended.
    private static KeyStroke Stroke(ushort vk, IKeyLayout layout, bool forceExtended = false)
    {
        // forceExtended marks the key extended even when the layout's scan lacks the E0 prefix, as
        // Plan does for keypadEnter.
        ushort scan = layout.ScanFromVk(vk);
        bool extended = forceExtended || (scan & 0xFF00) == 0xE000 ||
                        (scan == 0 && KeyTables.IsExtendedVk(vk));
        return new(vk, (ushort)(scan & 0xFF), extended);
    }
}
