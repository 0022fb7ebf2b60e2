namespace PadWin;

/// Asks the core rather than listing modifier usages here — a second copy
/// is where a single wrong usage would live unnoticed.
public static class CoreKeys
{
    /// <summary>
    /// One core call per query, so this is not cached across calls.
    /// </summary>
    public static bool IsModifierHid(int hid) =>
        ObviNixInput.Call("keys.isModifierHid", new { hid }).GetBoolean();
}
