/*
 * Checks how the trace log is moved aside and created, each test in its own new temp folder.
 */
namespace PadWin.Tests;

public class LogFileTests
{
    static string Dir()
    {
        var d = Path.Combine(Path.GetTempPath(), "padwin-log-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void KeepPreviousMovesTheTraceOverTheOldCopy()
    {
        var path = Path.Combine(Dir(), "trace.log");
        // With no trace yet there is nothing to keep, so KeepPrevious answers false. Once it runs,
        // the current trace replaces the older copy at trace.old.log and nothing is left at the
        // original path.
        Assert.False(LogFile.KeepPrevious(path));
        File.WriteAllText(path, "this session");
        File.WriteAllText(LogFile.PreviousPath(path), "older");
        Assert.True(LogFile.KeepPrevious(path));
        Assert.False(File.Exists(path));
        Assert.Equal("this session", File.ReadAllText(Path.Combine(Path.GetDirectoryName(path)!, "trace.old.log")));
    }

    [Fact]
    public void CreateWritesUtf8WithAMark()
    {
        var path = Path.Combine(Dir(), "trace.log");
        File.WriteAllText(path, "left over from before");
        using (var w = LogFile.Create(path)) w.Write("é");
        // Create replaces leftover content and writes a UTF-8 byte order mark before the text.
        Assert.Equal([0xEF, 0xBB, 0xBF, 0xC3, 0xA9], File.ReadAllBytes(path));
    }
}
