/*
 * Checks the short display names taken from an app's product, description and exe, and the profile
 * key lists used for matching and notices.
 */
using System.Text.Json;

namespace PadWin.Tests;

public class NamesTests
{
    /// <summary>
    /// Rows show a known exe name winning over the product and description. Version text, trademark
    /// marks and trailing phrases are cut from product names, and a generic product gives way to
    /// the start of the description. Other rows fall back to the exe stem or the whole product.
    /// </summary>
    [Theory]
    [InlineData("", "", " gimp-3.0.exe", "GIMP")]
    [InlineData("Whatever", "", "MSEdge.EXE", "Microsoft Edge")]
    [InlineData("Adobe Photoshop 2024 v25.9 (64-bit)", "", "Photoshop.exe", "Photoshop")]
    [InlineData("Krita® - digital painting", "", "krita.exe", "Krita")]
    [InlineData("Microsoft® Windows® Operating System", "Sketch Pad Painting Application", "sp.exe", "Sketch Pad")]
    [InlineData("Windows Terminal", "", "WindowsTerminal.exe", "Windows Terminal")]
    [InlineData("Windows", "Inkpot: for artists", "ip.exe", "Inkpot")]
    [InlineData("Four Words Long Name", "tool2.exe", "tool2.exe", "tool2")]
    [InlineData("A Product Name Of Four", "", "", "A Product Name Of Four")]
    public void ShortNamePrefersKnownExeThenProductThenDescription(string product, string description, string exe, string expected) =>
        Assert.Equal(expected, AppNames.ShortName(product, description, exe));

    static Profile P(string json) => Profile.FromCore(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void CoveredKeysOwnFirstAndWindowsKeysFirstPutsExesAhead()
    {
        // Empty and non-string aliases are dropped, and the key comes first. Exe names keep their
        // case and order, and WindowsKeysFirst moves the non-exe key behind them.
        var p = P("""{"appKey":"com.x","aliases":["x.exe","com.x","",3,"y.EXE"]}""");
        Assert.Equal(["com.x", "x.exe", "y.EXE"], ProfileNames.CoveredKeys(p));
        Assert.Equal(["x.exe", "y.EXE", "com.x"], ProfileNames.WindowsKeysFirst(p));
    }

    [Theory]
    [InlineData(" Krita ", "Krita")]
    [InlineData("  ", "krita.exe")]
    public void NoticeNameIsTheWindowsNameElseTheKey(string windowsName, string expected) =>
        Assert.Equal(expected, ProfileNames.ForNotice(windowsName, null, "krita.exe"));
}
