namespace PadWin.Tests;

public class SetupRulesTests
{
    [Fact]
    public void OverallLeavesUnknownOut()
    {
        var items = new[]
        {
            new SetupStatus(SetupItem.WindowsInk, CheckState.Unknown, SetupMessage.InkUnknown),
            new SetupStatus(SetupItem.AppleUsb, CheckState.Info, SetupMessage.AppleMissing),
        };
        Assert.Equal(CheckState.Info, SetupRules.Overall(items));
    }
}
