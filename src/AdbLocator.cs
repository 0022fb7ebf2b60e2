namespace PadWin;

/// `adb start-server`/`kill-server` are machine-global.
public static class AdbLocator
{
    /// <summary>
    /// Extract replaces this whole directory, so nothing else should be kept inside it.
    /// </summary>
    public static string DownloadDir(string localAppData) =>
        Path.Combine(localAppData, "PadWin", "adb");

    /// Us first, the SDK after, PATH last. Deliberately not PATH first: somebody's
    /// SDK installed next year should not change which server we talk to.
    public static IReadOnlyList<string> Candidates(string appDir, string localAppData, string path)
    {
        // A null PATH yields no entries; quotes and blanks around entries are dropped so "C:\x y\"
        // still combines into a usable path.
        var fromPath = (path ?? "")
            .Split(';')
            .Select(p => p.Trim().Trim('"'))
            .Where(p => p.Length > 0)
            .Select(p => Path.Combine(p, "adb.exe"));

        var list = new List<string>
        {
            Path.Combine(appDir, "adb", "adb.exe"),
            Path.Combine(appDir, "adb.exe"),
        };

        // Without a local app data folder the downloaded copy and the SDK copy cannot be located,
        // so only the app directory and PATH remain.
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            list.Add(Path.Combine(DownloadDir(localAppData), "adb.exe"));
            list.Add(Path.Combine(localAppData, "Android", "Sdk", "platform-tools", "adb.exe"));
        }

        // PATH entries that repeat an earlier candidate, ignoring case, are skipped so order is
        // decided by the first appearance.
        foreach (var p in fromPath)
            if (!list.Contains(p, StringComparer.OrdinalIgnoreCase)) list.Add(p);

        return list;
    }

    /// PadWin's ADB_MDNS=0 reaches only the server it starts, so a server a
    /// neighbour keeps alive decides for everyone.
    public static bool IsOwn(string adb, string appDir, string localAppData)
    {
        // GetFullPath resolves relative and dotted forms, and slashes are unified so "a\b" and
        // "a/b" compare equal.
        static string Norm(string p) => Path.GetFullPath(p).Replace('\\', '/');

        var full = Norm(adb);

        var own = new List<string>
        {
            Path.Combine(appDir, "adb", "adb.exe"),
            Path.Combine(appDir, "adb.exe"),
        };
        // The SDK copy is deliberately not listed here: only copies PadWin ships or downloads
        // count as its own.
        if (!string.IsNullOrWhiteSpace(localAppData))
            own.Add(Path.Combine(DownloadDir(localAppData), "adb.exe"));

        return own.Any(o => string.Equals(Norm(o), full, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null when no candidate exists; `exists` is injected so the order can be checked
    /// without touching disk.
    /// </summary>
    public static string? Resolve(IEnumerable<string> candidates, Func<string, bool> exists) =>
        candidates.FirstOrDefault(exists);
}
