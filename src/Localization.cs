using System.Globalization;
using System.Runtime.CompilerServices;

namespace PadWin;

/// <summary>
/// Language selection and the strings shown around the driver.
///
/// <para><c>Strings.resx</c> carries the English text. The satellite resource assemblies compiled
/// alongside the program hold the rest.</para>
///
/// <para>The logical culture, <see cref="CultureInfo.CurrentCulture"/>, is left alone; only the UI
/// culture follows the chosen language.</para>
/// </summary>
internal static class Localization
{
    /// <summary>The language chosen with <c>--lang</c>, or null when Windows is followed.</summary>
    public static CultureInfo? Override { get; private set; }

    /// <summary>Windows' user language, captured before an <c>--lang</c> override replaced it.</summary>
    public static CultureInfo WindowsLanguage { get; private set; } = CultureInfo.CurrentUICulture;

    public static void Init(string[] args)
    {
        // Captured again on each Init, before any override changes the UI culture.
        WindowsLanguage = CultureInfo.CurrentUICulture;
        var selected = args.FirstOrDefault(a => a.StartsWith("--lang=", StringComparison.Ordinal)) is { } arg
            ? arg["--lang=".Length..]
            : null;
        // A launch without --lang follows the last choice the UI wrote.
        if (string.IsNullOrWhiteSpace(selected))
            try { selected = File.Exists(LanguageFile) ? File.ReadAllText(LanguageFile).Trim() : null; } catch { }
        // Empty or whitespace, from either source, leaves Windows' language in force.
        if (string.IsNullOrWhiteSpace(selected)) return;
        try
        {
            // GetCultureInfo, not the constructor: it accepts the neutral tags (fr, en) that
            // Windows itself reports.
            var culture = CultureInfo.GetCultureInfo(selected);
            // Set only once the culture is known to exist, so an unknown name leaves Override
            // null.
            Override = culture;

            // Thread-wide, so the resx lookups here and elsewhere agree.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // The calling thread was started before the default changed, so it is set directly
            // too.
            CultureInfo.CurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
            Console.WriteLine($"Localization: unknown language '{selected}', following Windows");
        }
    }

    /// <summary>The language the UI remembers between launches.</summary>
    private static string LanguageFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PadWin", "language.txt");

    /// <summary>
    /// Record a choice for the next launch. An empty name follows Windows again. Quietly: an
    /// unwritable settings folder costs the remembered choice, not the app.
    /// </summary>
    public static void Save(string cultureName)
    {
        try
        {
            // Deleting the file makes the next launch follow Windows again.
            if (string.IsNullOrWhiteSpace(cultureName)) File.Delete(LanguageFile);
            else
            {
                // The settings folder may not exist on first save.
                Directory.CreateDirectory(Path.GetDirectoryName(LanguageFile)!);
                File.WriteAllText(LanguageFile, cultureName.Trim());
            }
        }
        catch { }
    }

    /// <summary>Formats a string with the current culture.</summary>
    public static string Format(string format, params object[] args) => string.Format(CultureInfo.CurrentCulture, format, args);

    /// <summary>
    /// The languages on offer: English, plus one for each resource assembly compiled beside the
    /// program, named in its own language so the menu reads the same whichever is active.
    /// </summary>
    public static IReadOnlyList<CultureInfo> Available()
    {
        // English is always offered, since it lives in the main assembly rather than a satellite
        // folder.
        var found = new List<CultureInfo> { CultureInfo.GetCultureInfo("en") };
        try
        {
            // Only folders holding a satellite assembly count, and a folder whose name is not a
            // culture is skipped.
            foreach (var dir in Directory.EnumerateDirectories(AppContext.BaseDirectory))
            {
                if (!File.Exists(Path.Combine(dir, "PadWin.resources.dll"))) continue;
                try { found.Add(CultureInfo.GetCultureInfo(Path.GetFileName(dir))); }
                catch (CultureNotFoundException) { }
            }
        }
        catch (IOException) { }
        // Duplicates by name are dropped, and the list is sorted by the name each language gives
        // itself.
        return found.DistinctBy(c => c.Name).OrderBy(c => MenuName(c), StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>A language's own name, sentence-cased.</summary>
    public static string MenuName(CultureInfo c)
    {
        var name = c.NativeName; // "English (United States)", "français (France)"
        if (name.Length is 0) return c.Name;
        // Native names such as "français" start lower-case; only the first letter is raised, with
        // the culture's own casing rules.
        return c.TextInfo.ToUpper(name[0]) + name[1..];
    }
}
