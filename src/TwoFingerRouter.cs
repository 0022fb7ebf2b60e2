using System.Text.Json;

namespace PadWin;

/// <summary>One command from the shared two-finger mode router: exactly one kind per command. The wire
/// adaptation (scroll points, smooth inversion, sign) stays with the caller because each host knows its
/// delivery. <c>shortcut</c> carries the V2 key message; fallbackUnavailable carries the gesture kind whose
/// key fallback could not be applied.</summary>
public sealed record TwoFingerOutput(
    string Kind,
    string? Phase = null,
    double Dx = 0,
    double Dy = 0,
    KeyShortcutMessage? Shortcut = null,
    string? FallbackKind = null,
    string? Via = null)
{
    /// <summary>
    /// Properties are tested in a fixed order and the first match wins, so an object carrying
    /// several kinds is read as the earliest one listed.
    /// </summary>
    internal static TwoFingerOutput FromJson(JsonElement o)
    {
        // A phase that is not a string is tolerated (null) so one corrupt token does not swallow the command.
        var phase = o.TryGetProperty("phase", out var ph) && ph.ValueKind == JsonValueKind.String
            ? ph.GetString()
            : null;
        // Only the presence of "shortcut" is checked; the key message itself is read from
        // "message", and a missing one throws.
        if (o.TryGetProperty("shortcut", out _))
        {
            return new TwoFingerOutput("shortcut",
                Shortcut: KeyShortcutMessage.FromJson(o.GetProperty("message")));
        }
        if (o.TryGetProperty("zoomScroll", out var zs))
        {
            // A zoom scroll has no horizontal part, so Dx is always zero and the amount goes in
            // Dy.
            return new TwoFingerOutput("zoomScroll", phase, 0, zs.GetDouble());
        }
        if (o.TryGetProperty("scroll", out var sc))
        {
            // The scroll and pan values are two-element arrays read as [dx, dy]; a shorter array
            // throws.
            return new TwoFingerOutput("scroll", phase, sc[0].GetDouble(), sc[1].GetDouble());
        }
        if (o.TryGetProperty("panDrag", out var pd))
        {
            // A pan without "via" keeps Via null.
            var via = o.TryGetProperty("via", out var v) ? v.GetString() : null;
            return new TwoFingerOutput("panDrag", phase, pd[0].GetDouble(), pd[1].GetDouble(), Via: via);
        }
        if (o.TryGetProperty("fallbackUnavailable", out var fu))
        {
            return new TwoFingerOutput("fallbackUnavailable", FallbackKind: fu.GetString());
        }
        // These kinds carry no payload beyond the phase, which is kept so begin and end pairs can
        // still be matched.
        foreach (var kind in new[] { "magnify", "rotate", "gestureBegin", "gestureEnd" })
        {
            if (o.TryGetProperty(kind, out _))
            {
                return new TwoFingerOutput(kind, phase);
            }
        }
        // An unrecognised object still yields a command rather than throwing, so newer core kinds
        // do not break the caller.
        return new TwoFingerOutput("unknown", phase);
    }
}

/// <summary>A managed-instance facade over the shared two-finger router. It belongs to a host session, so it
/// wraps a core instance of its own.</summary>
public sealed class TwoFingerRouter : CoreObject
{
    public TwoFingerRouter() : base("twoFingerRouter.new") { }

    /// <summary>Decide what to do with one gesture message. <paramref name="delivery"/> is the host's delivery
    /// choice, <paramref name="fallbacks"/> are the user's own key actions for the fallback chain, and
    /// <paramref name="pan"/> is the Pan command's fallback. The request always names the host as "windows".</summary>
    public IReadOnlyList<TwoFingerOutput> Handle(JsonElement message, string? delivery,
        JsonElement? fallbacks, double panScale = 1.0, string? pan = null)
    {
        // panScale defaults to 1.0, so an unscaled pan passes through unchanged.
        var response = Invoke("twoFingerRouter.handle", new
        {
            message,
            delivery,
            pan,
            fallbacks,
            panScale,
            host = Host.Windows
        });
        // Each output becomes one command in the core's order; callers should deliver them in that
        // order.
        return Outputs(response);
    }

    /// <summary>The signals were lost: ask the router for the outputs that end the current gesture.</summary>
    public IReadOnlyList<TwoFingerOutput> Finish(string phase = "cancelled") =>
        Outputs(Invoke("twoFingerRouter.finish", new { phase }));

    /// <summary>
    /// The core response must be a JSON array; any other value kind throws.
    /// </summary>
    private static IReadOnlyList<TwoFingerOutput> Outputs(JsonElement array) =>
        array.EnumerateArray().Select(TwoFingerOutput.FromJson).ToList();
}
