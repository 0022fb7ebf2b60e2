namespace PadWin;

/// <summary>
/// A keyboard layout's short form, derived from where its letters sit rather than from the name
/// Windows gives it.
///
/// Only the short forms whose letter placement differs are distinguishable here. AZERTY, QWERTZ,
/// Dvorak and Colemak each put a base letter where no other common layout keeps it.
/// </summary>
public static class LayoutShortForm
{
    public static string? Classify(Func<char, ushort> scanOf)
    {
        var a = scanOf('a');
        var z = scanOf('z');
        var y = scanOf('y');
        var q = scanOf('q');
        var w = scanOf('w');
        var e = scanOf('e');
        var f = scanOf('f');

        // A zero scan code means the letter has no key on this layout, so no short form is
        // claimed.
        if (a == 0 || z == 0 || q == 0) return null;

        if (a == 0x10 && z == 0x11 && q == 0x1E) return "AZERTY";
        if (y == 0x2C && z == 0x15 && q == 0x10) return "QWERTZ";
        // Dvorak keeps 'a' on the home row start but moves 'q' to the bottom row.
        if (a == 0x1E && q == 0x2D) return "Dvorak";

        // Colemak matches QWERTY on q and w, so it is told apart by 'f' sitting where QWERTY has
        // 'e'; it must be tested before QWERTY.
        if (q == 0x10 && w == 0x11 && f == 0x12) return "Colemak";

        // Every letter must sit in its QWERTY place, so unknown layouts return null rather than
        // QWERTY.
        if (q == 0x10 && w == 0x11 && e == 0x12 && y == 0x15 && z == 0x2C && a == 0x1E)
            return "QWERTY";

        return null;
    }
}
