/*
 * Drives real Windows state. It runs the self-test with its console output captured and a shortcut
 * box on a shown form under a loaded French layout. It also reads key labels for the US layout and
 * writes the user's pen handwriting registry value. Each test that changes the console writer, a
 * loaded layout or the registry value puts it back in a finally block.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using CheckState = PadWin.CheckState;

namespace PadWin.Tests;

// The host's keyboard layouts, pointer devices and capture gates, as the self-test, the shortcut
// recorder, the key labels and the Setup window reach them.
public class HostInputTests
{
    const string French = "0000040C";
    static readonly nint Us = 0x04090409;

    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        var console = Console.Out;
        using var report = new StringWriter();
        Console.SetOut(report);
        // Capturing the console lets a failing run show the whole self-test report as the assert
        // message.
        try { Assert.True(SelfTest.Run([]) == 0, report.ToString()); }
        finally { Console.SetOut(console); }
    }

    [Fact]
    public void ShortcutBoxRecordsTheCharacterOfTheLayoutsKey()
    {
        var azerty = KeyboardLayouts.Load(French);
        try
        {
            using var form = new Form();
            var box = new ShortcutBox(_ => null, azerty) { Dock = DockStyle.Fill };
            form.Controls.Add(box);
            form.Show();
            box.Focus();
            // Ctrl + the key right of P (VK_OEM_1 on AZERTY, scan 0x1B): '$' there, ']' on US.
            var msg = Message.Create(box.Handle, 0x100, (nint)0xBA, (nint)(0x1B << 16 | 1));
            var args = new object[] { msg, Keys.Control | Keys.Oem1 };
            // ProcessCmdKey is not public, so reflection calls it the way the form would for a
            // command key.
            var handled = (bool)typeof(ShortcutBox).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(box, args)!;
            Assert.True(handled);
            Assert.Equal("$", box.Key?.Char);
            // Control alone is recorded as the modifier value 8.
            Assert.Equal(8, box.Modifiers);
        }
        finally { KeyboardLayouts.Unload(azerty); }
    }

    /// <summary>
    /// Each named key maps to the host's label for the layout; help has no label and gives null.
    /// </summary>
    [Theory]
    [InlineData("left", "Left")]
    [InlineData("keypad7", "Num 7")]
    [InlineData("keypadEnter", "Num Enter")]
    [InlineData("return", "Enter")]
    [InlineData("help", null)]
    public void NamedKeysTakeTheHostsKeyNames(string named, string? label) =>
        Assert.Equal(label, KeyNames.For(Us)(named));

    [Theory]
    [InlineData(0, CheckState.Ok)]
    [InlineData(1, CheckState.Attention)]
    public void WindowsInkCardFollowsTheUsersPenSetting(int enabled, CheckState state)
    {
        // The test writes the real user setting and restores it afterwards, deleting the value if
        // it wasn't there before. A value of 0 reads as Ok and 1 as Attention.
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Pen", value = "IsHandwritingDirectlyIntoTextFieldEnabled";
        using var pen = Registry.CurrentUser.CreateSubKey(key);
        var before = pen.GetValue(value);
        pen.SetValue(value, enabled, RegistryValueKind.DWord);
        try { Assert.Equal(state, SetupRules.WindowsInk(SetupProbes.HandwritingInTextFields()).State); }
        finally { if (before is null) pen.DeleteValue(value); else pen.SetValue(value, before); }
    }

    [Fact]
    public void UnknownLayoutDoesNotLoadAndSaysWhy()
    {
        // The self-test reports the Win32 error when the French layout won't load.
        Assert.Equal(0, KeyboardLayouts.Load("0000FFFF"));
        // Load answers 0 and leaves the Win32 last error set.
        Assert.NotEqual(0, Marshal.GetLastWin32Error());
    }
}
