namespace PadWin;

/// <summary>Resolution of a shortcut on the active layout: whether it was
/// found, its fallback types and its modifiers.</summary>
public readonly record struct ShortcutResolution(bool FoundOnLayout, string? FallbackTypes, int Modifiers);

/// <summary>The Undo/Redo shortcuts and the guard that checks a shortcut
/// against the active layout, all decided by the core.</summary>
public static class Shortcuts
{
    /// <summary>The Undo shortcut for Windows, as the core defines it.</summary>
    public static KeyShortcutMessage Undo() =>
        KeyShortcutMessage.FromJson(
            ObviNixInput.Call("shortcuts.undo", new { platform = Host.Windows }));

    /// <summary>The Redo shortcut for Windows, resolved by the core for the
    /// app key and the active profile.</summary>
    public static KeyShortcutMessage Redo(string? appKey, Profile? profile) =>
        KeyShortcutMessage.FromJson(
            ObviNixInput.Call("shortcuts.redo",
                new { appKey, platform = Host.Windows, profile = profile?.Json }));

    /// <summary>The guard: whether a shortcut may post on the active layout,
    /// by which path, and the notice to show, if any.</summary>
    public static GuardDecision Guard(KeyShortcutMessage message, ShortcutResolution resolution, string layoutName)
    {
        var r = ObviNixInput.Call("shortcuts.guard", new {
            message = message.ToJson(),
            resolution = new { resolution.FoundOnLayout, resolution.FallbackTypes, resolution.Modifiers },
            platform = Host.Windows,
            layoutName,
        });
        return new GuardDecision(
            Post: r.GetProperty("post").GetBoolean(),
            UseHid: r.GetProperty("useHid").GetBoolean(),
            Notice: r.TryGetProperty("notice", out var n) && n.ValueKind == System.Text.Json.JsonValueKind.Object
                ? Notice.FromJson(n) : null);
    }
}

/// <summary>Whether a shortcut may post, and by which path, and
/// what (if anything) to tell the user.</summary>
public sealed record GuardDecision(bool Post, bool UseHid, Notice? Notice);
