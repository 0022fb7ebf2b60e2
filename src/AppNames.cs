using System.Text.RegularExpressions;

namespace PadWin;

/// Short display names for applications, built from the executable name and
/// the version info's product name and file description.
public static class AppNames
{
    private const int MaxChars = 28;
    private const int MaxWords = 3;

    /// Known executables first, then the product name, then the file
    /// description, then the executable itself.
    public static string ShortName(string productName, string fileDescription, string executableName)
    {
        // Example: " gimp-3.0.exe" becomes "gimp-3.0", then stripping ExeVersion gives "gimp" and
        // returns "GIMP".
        var exe = executableName.Trim();
        if (exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe = exe[..^4];

        if (KnownExecutables.TryGetValue(exe, out var known)) return known;

        // GIMP 3.0 ships as gimp-3.0.exe: strip the version and look it up again.
        var stripped = ExeVersion.Replace(exe, "");
        // An exe made only of digits strips to empty and is not looked up.
        if (stripped.Length > 0 && KnownExecutables.TryGetValue(stripped, out known)) return known;

        var product = Clean(productName);
        var description = Clean(fileDescription);
        if (IsGeneric(product)) product = "";

        // A product name of at most 28 characters and 3 words wins over the description.
        if (IsShort(product)) return product;

        // A description with its trailing kind of application removed is
        // often the name itself.
        var brief = DescriptionTail.Replace(description, "").Trim();
        // A description that is just a file name is not taken as a display name.
        if (IsShort(brief) && !brief.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return brief;

        if (exe.Length > 0) return exe;
        // Reached only with an empty exe; may still return a long name or "".
        return product.Length > 0 ? product : description;
    }

    /// Tail strips are applied repeatedly, up to three times: names nest
    /// ("Adobe Photoshop 2024 v25.9 (64-bit)" exists).
    private static string Clean(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";

        var s = Marks.Replace(raw, " ");
        s = Regex.Replace(s, @"\s+", " ").Trim();

        // The segment before a hard separator is the name: "GIMP: Image
        // Manipulation and Editing Program".
        foreach (var cut in new[] { " - ", " – ", " — ", ": " })
        {
            var at = s.IndexOf(cut, StringComparison.Ordinal);
            // Each separator is tried in turn, so the name ends at the earliest of them once all
            // have been applied.
            if (at > 0) s = s[..at].Trim();
        }

        // Example: "Photoshop 2024 v25.9 (64-bit)" loses "(64-bit)", then "v25.9", and on the
        // second pass "2024".
        for (var guard = 0; guard < 3; guard++)
        {
            var before = s;
            s = BitnessOrArch.Replace(s, "").Trim();
            s = TrailingVersion.Replace(s, "").Trim();
            if (s == before) break;
        }

        foreach (var prefix in VendorPrefixes)
            if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && s.Length > prefix.Length)
                s = s[prefix.Length..].Trim();

        return s;
    }

    /// A window can report its host's generic product name when the hosted
    /// application failed to register one.
    private static bool IsGeneric(string s)
    {
        if (s.Length == 0) return true;
        foreach (var g in GenericProducts)
            if (s.Contains(g, StringComparison.OrdinalIgnoreCase))
            {
                // "windows" counts as generic only as the whole name, so "Windows Terminal" is
                // kept.
                if (g != "windows" || s.Equals("windows", StringComparison.OrdinalIgnoreCase)) return true;
            }
        return false;
    }

    private static bool IsShort(string s) =>
        s.Length > 0 && s.Length <= MaxChars && s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= MaxWords;

    private static readonly Dictionary<string, string> KnownExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["msedge"] = "Microsoft Edge",
        ["chrome"] = "Google Chrome",
        ["firefox"] = "Firefox",
        ["gimp"] = "GIMP",
        ["explorer"] = "File Explorer",
        ["mspaint"] = "Paint",
        ["notepad"] = "Notepad",
        ["winword"] = "Word",
        ["excel"] = "Excel",
        ["powerpnt"] = "PowerPoint",
        ["onenote"] = "OneNote",
        ["clipstudiopaint"] = "Clip Studio Paint",
        ["paintdotnet"] = "Paint.NET",
    };

    private static readonly string[] GenericProducts =
        ["operating system", "microsoft office", "microsoft 365", "office 365", "adobe creative cloud", "windows"];

    /// Publisher prefixes stripped from the front of a name.
    private static readonly string[] VendorPrefixes =
    {
        "Adobe ",
    };

    private static readonly Regex DescriptionTail = new(
        @"\s+(?:(?:digital|graphics|image|photo|painting|drawing|vector|raster|3d|web)\s+)*(?:application|app|program|editor|executable|launcher|browser)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Marks = new(@"\s*(?:®|™|©|\(R\)|\(TM\)|\(C\))\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex BitnessOrArch = new(@"\s*(?:\(?(?:32|64)[- ]?bit\)?|\(?x64\)?|\(?x86\)?|\(?arm64\)?)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex TrailingVersion = new(@"\s+(?:v?\d+(?:\.\d+)+|(?:19|20)\d\d)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The separator is optional, so a trailing digit run such as "app2" also loses "2".
    /// </summary>
    private static readonly Regex ExeVersion = new(@"[-_ ]?v?\d+(?:\.\d+)*$", RegexOptions.CultureInvariant);
}
