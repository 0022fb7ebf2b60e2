/*
 * Checks key pacing and key translation. KeyPacer runs with an injected clock and sleep, and
 * KeySpec parses from JSON; the HID-to-virtual-key, HID-to-scan-code and named-key tables are
 * checked too. The sleep delegate advances the fake clock, so the recorded sleeps show exactly how
 * long the pacer waited.
 */
using System.Text.Json;

namespace PadWin.Tests;

public class KeyTests
{
    [Fact]
    public void PressWaitsOutTheGapAfterTheLastRelease()
    {
        long now = 1000;
        var sleeps = new List<int>();
        var pacer = new KeyPacer(() => now, ms => { sleeps.Add(ms); now += ms; });
        pacer.Tap(() => { }, () => { });
        now += 9;
        pacer.Press(() => { });
        // Trace: the tap sleeps HoldMs between down and up, so the release lands at 1000 + HoldMs.
        // Nine more milliseconds pass, and the press then sleeps 1, so a press waits until ten
        // milliseconds after the last release.
        Assert.Equal([KeyPacer.HoldMs, 1], sleeps);
    }

    /// <summary>
    /// A member of the wrong JSON kind is ignored rather than failing. A numeric char and an array
    /// named leave only hid, and a string hid leaves hid empty.
    /// </summary>
    [Theory]
    [InlineData("""{"char":"a","hid":4}""", "char:a")]
    [InlineData("""{"named":"f1","hid":58}""", "named:f1")]
    [InlineData("""{"char":5,"named":["x"],"hid":4}""", "hid:4")]
    [InlineData("""{"hid":"4"}""", "hid:")]
    public void FromJsonIgnoresMembersOfTheWrongKind(string json, string expected) =>
        Assert.Equal(expected, KeySpec.FromJson(JsonDocument.Parse(json).RootElement).ToString());

    /// <summary>
    /// HidToVk answers 0 for a HID with no virtual key, as the last row shows.
    /// </summary>
    [Theory]
    [InlineData(0x1D, 0x5A)]
    [InlineData(0x1E, 0x31)]
    [InlineData(0x27, 0x30)]
    [InlineData(0x45, 0x7B)]
    [InlineData(0x59, 0x61)]
    [InlineData(0x73, 0x87)]
    [InlineData(0x80, 0xAF)]
    [InlineData(0x32, 0)]
    public void HidToVk(int hid, int vk) => Assert.Equal(vk, KeyTables.HidToVk(hid));

    /// <summary>
    /// Extended scan codes carry 0xE0 in the high byte, and a HID with no scan code gives 0.
    /// </summary>
    [Theory]
    [InlineData(0x05, 0x30)]
    [InlineData(0x27, 0x0B)]
    [InlineData(0x43, 0x44)]
    [InlineData(0x61, 0x49)]
    [InlineData(0x73, 0x76)]
    [InlineData(0x4F, 0xE04D)]
    [InlineData(0x48, 0)]
    public void HidToScan(int hid, int scan) => Assert.Equal(scan, KeyTables.HidToScan(hid));

    /// <summary>
    /// Names out of range, such as f25 or keypad12, give null. keypadEnter shares return's virtual
    /// key but is flagged extended.
    /// </summary>
    [Theory]
    [InlineData("f24", 0x87, false)]
    [InlineData("f25", -1, false)]
    [InlineData("keypad5", 0x65, false)]
    [InlineData("keypad12", -1, false)]
    [InlineData("keypadEnter", 0x0D, true)]
    [InlineData("return", 0x0D, false)]
    [InlineData("Escape", -1, false)]
    public void NamedToVk(string named, int vk, bool extended) =>
        Assert.Equal(vk < 0 ? null : ((ushort)vk, extended), KeyTables.NamedToVk(named));

    [Theory]
    [InlineData(0x2C, true)]
    [InlineData(0xAE, true)]
    [InlineData(0x0D, false)]
    public void IsExtendedVk(int vk, bool expected) => Assert.Equal(expected, KeyTables.IsExtendedVk((ushort)vk));

    [Fact]
    public void CharacterHidsAreLettersDigitsPunctuationAndThreeExtras()
    {
        // Expected holds HIDs 0x04 to 0x27, then 0x2D to 0x38, then three extra codes, in that
        // order.
        var expected = Enumerable.Range(0x04, 0x27 - 0x04 + 1).Concat(Enumerable.Range(0x2D, 0x38 - 0x2D + 1)).Concat([0x64, 0x87, 0x89]);
        Assert.Equal(expected, KeyTables.CharacterHids);
    }
}
