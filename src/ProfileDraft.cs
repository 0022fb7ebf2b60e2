using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PadWin;

/// <summary>
/// The editable copy of one profile. The profile window changes it, then writes the whole
/// profile back through ProfileStore.Upsert; the stored profile is never changed in place.
/// </summary>
public sealed class ProfileDraft
{
    /// <summary>
    /// One quick key: the key's own object inside its group, so an edit lands where it came from
    /// and keeps what the dialogs don't edit.
    /// </summary>
    public sealed record KeyRef(JsonObject Key)
    {
        public string Name => ProfileActions.Str(Key, "name") ?? "";
        public JsonObject? Action => Key["action"] as JsonObject;
    }

    private readonly JsonObject _json;

    public ProfileDraft(Profile profile) => _json = (JsonObject)JsonNode.Parse(profile.ToJson())!;

    /// <summary>The slot's own action, or null when the profile leaves it to the default.</summary>
    public JsonObject? Slot(string slot) => _json[ActionSlots.Section(slot)]?[slot] as JsonObject;

    /// <summary>Null takes the slot back to its default.</summary>
    public void SetSlot(string slot, JsonObject? action)
    {
        JsonObject section = Member(_json, ActionSlots.Section(slot));
        if (action is null) section.Remove(slot);
        else section[slot] = action;
    }

    public (KeySpec, int)? Fallback(string kind) => ProfileActions.ShortcutOf(_json["fallbacks"]?[kind]);

    public void SetFallback(string kind, KeySpec key, int modifiers)
    {
        JsonObject fallbacks = Member(_json, "fallbacks");
        fallbacks[kind] = ProfileActions.EditedShortcut(fallbacks[kind] as JsonObject, key, modifiers);
    }

    /// <summary>The quick-key groups' names, in order; the index is what KeyDialog's group is.</summary>
    public IReadOnlyList<string> Groups =>
        (_json["groups"] as JsonArray ?? []).Select(g => ProfileActions.Str(g!, "name") ?? "").ToList();

    public IReadOnlyList<KeyRef> Keys(int group) =>
        (_json["groups"]![group]?["keys"] as JsonArray ?? []).OfType<JsonObject>().Select(k => new KeyRef(k)).ToList();

    /// <summary>
    /// A new key (key null) or an edited one, into group <paramref name="group"/>, or into a new
    /// group named <paramref name="newGroup"/> when group is -1. A key given another group moves
    /// to its end.
    /// </summary>
    public void PutKey(KeyRef? key, int group, string newGroup, string name, JsonObject action,
        string? color, bool repeat)
    {
        JsonObject body = key?.Key ?? new JsonObject();
        body["name"] = name;
        body["action"] = action;
        if (color is null) body.Remove("color");
        else body["color"] = color;
        body["repeat"] = repeat;

        JsonArray groups = Member(_json, "groups", () => new JsonArray());
        if (group < 0)
        {
            groups.Add(new JsonObject { ["name"] = newGroup, ["keys"] = new JsonArray() });
            group = groups.Count - 1;
        }
        JsonArray target = Member((JsonObject)groups[group]!, "keys", () => new JsonArray());
        if (body.Parent == target) return;
        (body.Parent as JsonArray)?.Remove(body);
        target.Add(body);
    }

    /// <summary>
    /// Aim the copy at another app: its key and name, none of the source's aliases, and no
    /// preset, since the copy came from no preset of that app.
    /// </summary>
    public void Retarget(string appKey, string name)
    {
        _json["appKey"] = appKey;
        _json["name"] = name;
        _json["aliases"] = new JsonArray();
        _json.Remove("preset");
    }

    /// <summary>
    /// The profile to write, stamped now: the store refuses a write older than what it holds.
    /// </summary>
    public JsonElement ToJson()
    {
        _json["updatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        return JsonSerializer.SerializeToElement(_json);
    }

    private static JsonObject Member(JsonObject o, string name) => Member(o, name, () => new JsonObject());

    // The member, made when missing (or not of that kind), so an edit always has a place to go.
    private static T Member<T>(JsonObject o, string name, Func<T> make) where T : JsonNode
    {
        if (o[name] is T t) return t;
        t = make();
        o[name] = t;
        return t;
    }
}
