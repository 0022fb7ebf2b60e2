namespace PadWin;

public static class Host
{
    public const string Windows = "windows";
}

/// <summary>What one step of a panning drag does.</summary>
public enum PanDragStepKind
{
    /// <summary>
    /// Key and button changes are separate steps, so their order stays explicit.
    /// </summary>
    MoveTo,
    Press,
    Release,
    SpaceDown,
    SpaceUp,
}
