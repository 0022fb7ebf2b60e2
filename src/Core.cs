using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PadWin;

/// <summary>A profile's defaults bundle, with the gesture-delivery and pan-delivery
/// option strings the core names.</summary>
public sealed record ProfileDefaults(
    string Delivery, string Pan, string TwoFinger,
    bool ViewZoomLocked, bool FollowSystem,
    bool UndoCancelledStrokes, bool BarrelRollRotatesBrush, bool ButtonsWhileHovering,
    double RotateStepDegrees, double ZoomStep)
{
    /// <summary>
    /// Each option string is fetched from the core constants on every read, not cached, so
    /// comparisons track whatever the core names.
    /// </summary>
    public static string DeliveryNative => CoreConstants.Value("gestureDelivery", "native");
    public static string DeliveryShortcuts => CoreConstants.Value("gestureDelivery", "shortcuts");
    public static string DeliveryScroll => CoreConstants.Value("gestureDelivery", "scroll");
    public static string PanScroll => CoreConstants.Value("panDelivery", "scroll");
    public static string PanMiddleDrag => CoreConstants.Value("panDelivery", "middleDrag");
    public static string PanSpaceDrag => CoreConstants.Value("panDelivery", "spaceDrag");

    /// <summary>The core's default bundle, fetched once on first use.</summary>
    private static readonly Lazy<ProfileDefaults> _none = new(() =>
        ObviNixInput.Call<ProfileDefaults>("profile.defaults", new
        {
            profile = new
            {
                profileDefaultsSchema = 1,
                app = Profile.AnyApp,
                preset = "",
                updatedAt = CoreConstants.PresetUpdatedAt,
                bindings = Array.Empty<object>()
            }
        }));

    /// <summary>
    /// The first read makes the core call; if that call throws, Lazy caches the exception and every
    /// later read rethrows it.
    /// </summary>
    public static ProfileDefaults None => _none.Value;

    /// <summary>A profile's own bundle, or the default when it carries none.</summary>
    public static ProfileDefaults Of(Profile? profile) => profile?.Defaults ?? None;
}

/// <summary>The core's answer to one profile write.</summary>
public sealed record UpsertOutcome(
    UpsertResult Result, bool Changed, long Revision, JsonElement Message, string? Reason)
{
    /// <summary>
    /// Any result string other than "accepted" or "stale", including a missing or non-string one,
    /// maps to Invalid rather than throwing, so callers only see these three outcomes.
    /// </summary>
    internal static UpsertOutcome FromJson(JsonElement o) => new(
        o.GetProperty("result").GetString() switch
        {
            "accepted" => UpsertResult.Accepted,
            "stale" => UpsertResult.Stale,
            _ => UpsertResult.Invalid
        },
        o.GetProperty("changed").GetBoolean(),
        o.GetProperty("revision").GetInt64(),
        o.GetProperty("message"),
        o.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String
            ? reason.GetString() : null);
}

/// <summary>The core's answer to one profile delete. <see cref="RevealedPreset"/> is
/// null when the core names no preset.</summary>
public sealed record DeleteOutcome(
    bool Removed, long Revision, JsonElement Message, string? RevealedPreset,
    bool SendSnapshot)
{
    /// <summary>
    /// Only a JSON string counts as a revealed preset; an absent key, null or any other kind yields
    /// null, while removed, revision and sendSnapshot must be present or GetProperty throws.
    /// </summary>
    internal static DeleteOutcome FromJson(JsonElement o) => new(
        o.GetProperty("removed").GetBoolean(),
        o.GetProperty("revision").GetInt64(),
        o.GetProperty("message"),
        o.TryGetProperty("revealedPreset", out var revealed) && revealed.ValueKind == JsonValueKind.String
            ? revealed.GetString() : null,
        o.GetProperty("sendSnapshot").GetBoolean());
}

/// <summary>The result of a load: how many entries became profiles, the revision
/// after the load, and the message for each skipped entry.</summary>
public sealed record LoadReport(int Loaded, long Revision, IReadOnlyList<string> Skipped);

/// <summary>The profile store held by the core.</summary>
public sealed class ProfileSet : CoreObject
{
    /// <summary>
    /// Without a library the store is created with null arguments; with one, only the library's
    /// core handle is passed.
    /// </summary>
    public ProfileSet(PresetLibrary? presets = null)
        : base("profileStore.new", presets is null ? null : new { library = presets.CoreHandle })
    {
    }

    public long Revision => Invoke("profileStore.revision").GetInt64();

    /// <summary>Loads profiles from settings-file text.</summary>
    public LoadReport LoadJson(string json)
    {
        // The text goes to the core whole; entries it cannot use are reported in Skipped instead
        // of failing the load.
        var o = Invoke("profileStore.loadJson", new { text = json });
        // Each skipped message is assumed to be a string; a non-string entry would come through as
        // null despite the null-forgiving operator.
        return new LoadReport(o.GetProperty("loaded").GetInt32(),
            o.GetProperty("revision").GetInt64(),
            o.GetProperty("skipped").EnumerateArray().Select(s => s.GetString()!).ToList());
    }

    /// <summary>The store's profiles as settings-file text.</summary>
    public string SaveJson() => Invoke("profileStore.saveJson").GetString()!;

    /// <summary>
    /// Each read is a fresh core call and a new list, so two reads can differ if the store changed
    /// in between.
    /// </summary>
    public IReadOnlyList<Profile> User =>
        Profiles(Invoke("profileStore.userProfiles"));

    /// <summary>The core's whole snapshot message.</summary>
    public JsonElement SnapshotMessage() => Invoke("profileStore.snapshot");

    /// <summary>The profile rows of that same snapshot.</summary>
    public IReadOnlyList<Profile> Snapshot() =>
        Profiles(SnapshotMessage().GetProperty("profiles"));

    /// <summary>The profile that answers for an app, or null.</summary>
    public Profile? ForApp(string appKey)
    {
        // Any non-object reply, such as JSON null, means no profile answers for the app.
        var el = Invoke("profileStore.resolve", new { app = appKey });
        return el.ValueKind == JsonValueKind.Object ? Profile.FromCore(el) : null;
    }

    /// <summary>Writes one profile document.</summary>
    public UpsertOutcome Upsert(JsonElement profile) =>
        UpsertOutcome.FromJson(Invoke("profileStore.upsert", new { profile }));

    /// <summary>Writes a stored row back through its JSON.</summary>
    public UpsertOutcome Upsert(Profile profile) => Upsert(profile.Json);

    /// <summary>
    /// The delete outcome carries the new revision, which callers can compare with Revision to spot
    /// later writes.
    /// </summary>
    public DeleteOutcome Delete(string appKey) =>
        DeleteOutcome.FromJson(Invoke("profileStore.delete", new { app = appKey }));

    /// <summary>
    /// Throws if the element is not an array; an empty array gives an empty list.
    /// </summary>
    internal static IReadOnlyList<Profile> Profiles(JsonElement array) =>
        array.EnumerateArray().Select(Profile.FromCore).ToList();
}

/// <summary>The preset catalog held by the core.</summary>
public sealed class PresetLibrary : CoreObject
{
    /// <summary>
    /// Presets are sent as their stored JSON in enumeration order, so the sequence is read once
    /// here.
    /// </summary>
    public PresetLibrary(IEnumerable<Profile> presets)
        : base("presets.new", new { presets = presets.Select(p => p.Json).ToList() })
    {
    }

    public static IReadOnlyList<Profile> BuiltIn() =>
        ProfileSet.Profiles(ObviNixInput.Call("presets.builtin"));

    /// <summary>The preset an app key names, or null.</summary>
    public static string? Lookup(string appKey)
    {
        // Any non-string reply means the app key names no preset.
        var el = ObviNixInput.Call("presets.lookup", new { app = appKey });
        return el.ValueKind == JsonValueKind.String ? el.GetString() : null;
    }
}
