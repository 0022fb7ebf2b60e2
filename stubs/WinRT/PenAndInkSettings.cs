// Stands in for WinRT's Windows.UI.Input.Inking.PenAndInkSettings on the Windows host. The user's
// "write in text fields with the pen" choice is kept in this host's registry:
// HKCU\Software\Microsoft\Windows\CurrentVersion\Pen, DWORD IsHandwritingDirectlyIntoTextFieldEnabled
// (0 off, anything else on); a user who never changed it has it on.
using Microsoft.Win32;

namespace Windows.UI.Input.Inking;

public sealed class PenAndInkSettings
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Pen";
    const string Value = "IsHandwritingDirectlyIntoTextFieldEnabled";

    PenAndInkSettings() { }

    public static PenAndInkSettings GetDefault() => new();

    public bool IsHandwritingDirectlyIntoTextFieldEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            return key?.GetValue(Value) is not int v || v != 0;
        }
    }
}
