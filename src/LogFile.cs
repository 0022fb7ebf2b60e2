using System.Text;

namespace PadWin;

/// <summary>
/// The driver's trace file. The previous session's trace is moved aside before a new one is
/// started; see <see cref="KeepPrevious"/>.
/// </summary>
public static class LogFile
{
    /// <summary>
    /// UTF-8 with a byte order mark. Notepad detects the mark but not UTF-8 without one, so
    /// without it every non-ASCII character in the trace reads as mojibake.
    /// </summary>
    public static readonly Encoding Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

    /// <summary>
    /// AutoFlush keeps the trace complete up to the last line if the process ends abruptly.
    /// </summary>
    public static StreamWriter Create(string path) =>
        new(path, append: false, Encoding) { AutoFlush = true };

    /// <summary>Where the previous session's trace is kept, beside <paramref name="path"/>.</summary>
    public static string PreviousPath(string path) =>
        Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path) + ".old" + Path.GetExtension(path));

    /// <summary>
    /// Move the trace left by a previous session out of the way of this one.
    /// <para>A single <c>.old</c> copy keeps the log directory from growing without limit while
    /// still leaving the last session readable.</para>
    /// </summary>
    public static bool KeepPrevious(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            // Overwrite replaces the older .old copy, so at most one previous trace survives.
            File.Move(path, PreviousPath(path), overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false; // A log that can't be rotated is still worth writing over.
        }
    }
}
