namespace PadWin;

/// <summary>The modifier bitfield shape.</summary>
public static class ModifierBits
{
    public const int Shift = 1 << 0;
    public const int Control = 1 << 1;
    public const int Option = 1 << 2;
    public const int Command = 1 << 3;
    public const int PlatformKey = 1 << 4;
    /// <summary>
    /// PlatformKey is left out of the literal mask; it marks a stored modifier that the core
    /// resolves per platform. For example Shift|Control is 3.
    /// </summary>
    public const int LiteralMask = Shift | Control | Option | Command;

    /// <summary>The modifier set a profile stores, resolved for Windows by
    /// the core.</summary>
    public static int FromProfile(int stored) =>
        ObviNixInput.Call("modifiers.resolve", new { stored, platform = Host.Windows }).GetInt32();

    /// <summary>Whether a literal modifier set reaches an app as keyboard
    /// shortcuts on Windows — the core's rule.</summary>
    public static bool MakesShortcuts(int literal) =>
        ObviNixInput.Call("modifiers.makesShortcuts", new { literal, platform = Host.Windows }).GetBoolean();
}
