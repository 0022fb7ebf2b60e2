namespace PadWin;

/// <summary>What this host tells a tablet about itself.</summary>
public static class HostInfo
{
    /// <summary>What the host serves, in the core's order (wire.capabilities lists the same).</summary>
    public static IReadOnlyList<string> Capabilities { get; } = ["video", "pen", "touch", "keys", "text", "profiles", "notices"];
}
