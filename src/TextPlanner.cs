namespace PadWin;

/// <summary>
/// Plans how a tablet's committed text becomes host input. A carriage return, line feed or tab is a
/// key press rather than a typed character, because Return and Tab trigger the host field's default
/// button and focus movement.
/// </summary>
public static class TextPlanner
{
    /// <summary>Return, as applications read it.</summary>
    public static readonly KeyStroke Return = new(KeyTables.VK_RETURN, 0x1C, Extended: false);

    /// <summary>
    /// Tab, sent as the key so the host moves focus the way a real Tab would.
    /// </summary>
    public static readonly KeyStroke Tab = new(KeyTables.VK_TAB, 0x0F, Extended: false);

    /// <summary>
    /// Backspace, used to delete the characters a replacement overwrites before the caret.
    /// </summary>
    public static readonly KeyStroke Backspace = new(KeyTables.VK_BACK, 0x0E, Extended: false);

    /// <summary>
    /// The keystroke sequence that types <paramref name="text"/> while first deleting
    /// <paramref name="replaceBefore"/> characters before the caret.
    /// </summary>
    /// <remarks>
    /// The deletion comes first, before the replacement text is typed.
    /// </remarks>
    public static List<TextStep> Plan(string text, int replaceBefore, IKeyLayout layout, HostKeyState state)
    {
        var steps = new List<TextStep>();
        // While Ctrl, Alt or Win is held, a layout key would fire a shortcut, so every character
        // goes as a Unicode packet instead.
        var useKeys = !state.ShortcutModsHeld;
        // The clamp makes a negative count delete nothing and caps a runaway count at 10000
        // presses.
        for (var i = 0; i < Math.Clamp(replaceBefore, 0, 10000); i++)
            steps.Add(useKeys ? TextStep.Press(Backspace) : TextStep.Packet("\u0008"));
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // A surrogate pair has no layout key and must reach the host as one packet; split
            // halves would arrive as two unpaired characters.
            if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                steps.Add(TextStep.Packet(text.Substring(i, 2)));
                i++;
            }
            else if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
            {
                // A CRLF newline is one line break: Return once, not twice.
            }
            else if (ch is '\n' or '\r')
            {
                steps.Add(useKeys ? TextStep.Press(Return) : TextStep.Packet("\r"));
            }
            else if (ch == '\t')
            {
                steps.Add(useKeys ? TextStep.Press(Tab) : TextStep.Packet("\t"));
            }
            else
            {
                // Falls back to a Unicode packet when no plain key or Shift combination produces
                // the character on the host layout.
                steps.Add(useKeys && LayoutKey(ch, layout, state) is { } key ? key : TextStep.Packet(ch.ToString()));
            }
        }

        return steps;
    }

    /// <summary>
    /// The hardware key the host's own layout would produce <paramref name="c"/> with, or null when
    /// no key does. Keys come from <c>VkKeyScanW</c> rather than a built-in table, so the host letter
    /// that results is right whatever layout it is configured with.
    /// </summary>
    private static TextStep? LayoutKey(char c, IKeyLayout layout, HostKeyState state)
    {
        // Surrogates and control characters are never looked up; they have no ordinary key.
        if (char.IsSurrogate(c) || char.IsControl(c)) return null;
        var scan = layout.VkKeyScan(c);
        if (scan == -1) return null; // Only the Unicode fallback reaches this character.
        // Low byte of VkKeyScan is the virtual key, high byte the shift state: bit 0 Shift, higher
        // bits Ctrl, Alt or Kana.
        var vk = (ushort)(scan & 0xFF);
        var modifiers = (scan >> 8) & 0xFF;
        if ((modifiers & ~1) != 0) return null; // Ctrl+Alt or Kana: no ordinary key.
        var needsShift = (modifiers & 1) != 0;

        var scanned = layout.ScanFromVk(vk);
        // An E0 prefix in the scan code marks an extended key such as those on the navigation
        // block.
        var key = new KeyStroke(vk, (ushort)(scanned & 0xFF), (scanned & 0xFF00) == 0xE000);
        var glyph = c.ToString();
        // With Shift already down the key cannot be typed unshifted, so only the shifted
        // translation is accepted.
        if (state.ShiftHeld)
            return layout.Translate(vk, scanned, shift: true, state.CapsLock) == glyph ? TextStep.Press(key) : null;

        // The reported shift state is tried first, then the other, since Caps Lock can invert
        // which one yields the glyph.
        foreach (var shift in new[] { needsShift, !needsShift })
            if (layout.Translate(vk, scanned, shift, state.CapsLock) == glyph)
                return TextStep.Press(key, shift: shift);
        return null;
    }
}
