namespace PadWin;

/// <summary>
/// Display and key helpers shared by notices and profile handling.
/// </summary>
public static class ProfileNames
{
    // The name shown for a resolved app: the Windows name, else the profile's, else its key.
    public static string ForNotice(string? windowsName, Profile? profile, string appKey) =>
        !string.IsNullOrWhiteSpace(windowsName) ? windowsName.Trim()
        : profile != null && profile.AppKey != Profile.AnyApp && profile.Name.Trim().Length > 0
            ? profile.Name.Trim() : appKey;

    // Every key a profile claims: its own, then its aliases.
    public static IReadOnlyList<string> CoveredKeys(Profile p) =>
        new[] { p.AppKey }.Concat(p.Aliases).Where(k => k.Length > 0).Distinct(StringComparer.Ordinal).ToList();

    // The same keys with .exe targets first.
    public static IReadOnlyList<string> WindowsKeysFirst(Profile p) =>
        CoveredKeys(p).OrderBy(k => k.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? 0 : 1).ToList();
}
