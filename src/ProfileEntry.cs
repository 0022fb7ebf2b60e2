using System.Text.Json;
using System.Text.Json.Nodes;

namespace PadWin;

// One row in the profile manager, classified against the bundled presets.
public sealed record ProfileEntry(Profile Profile, ProfileOrigin Origin)
{
    /// <summary>
    /// The catch-all profile is identified only by its AppKey matching Profile.AnyApp.
    /// </summary>
    public bool IsEveryOtherApp => Profile.AppKey == Profile.AnyApp;

    public bool CanReset => Origin == ProfileOrigin.EditedPreset;
    public bool CanDelete => Origin == ProfileOrigin.Custom;

    // Rows in Settings order: apps by case-insensitive name, Every Other App
    // last. List decides origin and order, so the profile window keeps no
    // copy of the rules.
    public static IReadOnlyList<ProfileEntry> List(
        IReadOnlyList<Profile> inEffect, IReadOnlyList<Profile> user, Func<string, bool> hasPreset,
        StringComparer? order = null)
    {
        // Origin rule: a profile missing from the user set is BuiltIn; a user profile with a
        // preset is EditedPreset; otherwise it is Custom. Keys compare ordinally here.
        var userKeys = user.Select(p => p.AppKey).ToHashSet(StringComparer.Ordinal);
        // Names sort by current culture, ignoring case, unless the caller passes another comparer.
        order ??= StringComparer.CurrentCultureIgnoreCase;
        return inEffect.Select(p => new ProfileEntry(p,
                !userKeys.Contains(p.AppKey) ? ProfileOrigin.BuiltIn
                    : hasPreset(p.AppKey) ? ProfileOrigin.EditedPreset : ProfileOrigin.Custom))
            .OrderBy(e => e.IsEveryOtherApp ? 1 : 0)
            .ThenBy(e => e.Profile.Name, order)
            .ToList();
    }
}
