/*
 * Reads constants and vocabularies from the core through ObviNixInput. Each set is fetched with a
 * single call on first need and then held for the life of the process. A name the core lacks makes
 * the lookup throw ObviNixInputException with its own code, so a mismatch shows up at first use
 * instead of as a default value. The typed properties at the end are thin wrappers over Text and
 * Number, and they look the value up in the cached JSON on every access.
 */
using System.Linq;
using System.Text.Json;

namespace PadWin;

/// Constants and vocabularies as the core defines them.
public static class CoreConstants
{
    /// One call per process rather than one per constant.
    private static readonly Lazy<JsonElement> _constants =
        new(() => ObviNixInput.Call("constants", null));

    /// <summary>
    /// GetString throws InvalidOperationException when the named value is not a JSON string.
    /// </summary>
    public static string Text(string name) => Get(name).GetString()!;

    /// <summary>
    /// GetInt32 throws when the value is not a number or does not fit in an int.
    /// </summary>
    public static int Number(string name) => Get(name).GetInt32();

    /// Names as the core spells them.
    public static IEnumerable<string> Names => _constants.Value.EnumerateObject().Select(p => p.Name);

    /// <summary>
    /// The first call triggers the core call. If that call fails, the Lazy rethrows the same
    /// exception on every later access.
    /// </summary>
    private static JsonElement Get(string name)
    {
        if (!_constants.Value.TryGetProperty(name, out var value))
            throw new ObviNixInputException("constants", "unknownConstant",
                "the core has no constant " + name);
        return value;
    }

    /// <summary>
    /// This is held separately from the constants, so asking for a vocabulary does not fetch the
    /// constants.
    /// </summary>
    private static readonly Lazy<Dictionary<string, List<string>>> _vocabularies =
        new(() => ObviNixInput.Call<Dictionary<string, List<string>>>("profile.vocabularies", null));

    /// The values a field may take, by vocabulary name.
    public static IReadOnlyList<string> Vocabulary(string vocabulary)
    {
        if (!_vocabularies.Value.TryGetValue(vocabulary, out var names))
            throw new ObviNixInputException("profile.vocabularies", "unknownVocabulary",
                "the core has no vocabulary " + vocabulary);
        return names;
    }

    /// The named value, checked against its vocabulary.
    public static string Value(string vocabulary, string name)
    {
        // Contains compares strings exactly, so the case must match. On success the input comes
        // back unchanged.
        if (!Vocabulary(vocabulary).Contains(name))
            throw new ObviNixInputException("profile.vocabularies", "unknownValue",
                vocabulary + " has no value " + name);
        return name;
    }

    public static string PresetUpdatedAt => Text("presetUpdatedAt");

    public static string MigratedUpdatedAt => Text("migratedUpdatedAt");

    public static string EveryOtherAppKey => Text("everyOtherAppKey");

    /// <summary>
    /// These are modifier usages as numbers from the core, not hard-coded values.
    /// </summary>
    public static int HidLeftControl => Number("hidLeftControl");
    public static int HidLeftShift => Number("hidLeftShift");
    public static int HidLeftOption => Number("hidLeftOption");
    public static int HidLeftCommand => Number("hidLeftCommand");
    public static int HidRightControl => Number("hidRightControl");
    public static int HidRightShift => Number("hidRightShift");
    public static int HidRightOption => Number("hidRightOption");
    public static int HidRightCommand => Number("hidRightCommand");
}
