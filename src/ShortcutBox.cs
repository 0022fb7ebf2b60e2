/*
 * Captures a key press with its modifiers as a KeySpec plus modifier bits, and draws it as a
 * rounded, focusable field. Key-down messages arrive through ProcessCmdKey and go to Record, which
 * ignores lone modifiers and resolves the key, first as a named key and then through the layout
 * given at construction. Record then stores the result and raises Changed. Display text comes from
 * ShortcutText.Shortcut with the supplied label function and is mirrored into the accessible
 * description.
 */
using System.Runtime.InteropServices;

namespace PadWin;

// Records a shortcut by pressing it.
internal sealed class ShortcutBox : Control
{
    private const int ModShift = 1;
    private const int ModAlt = 4;
    private const int ModControl = 8;
    private const int ModWin = 16;

    public event EventHandler? Changed;

    private KeySpec? _key;
    private int _modifiers;

    private readonly Func<string, string?> _namedLabel;
    private readonly nint _hkl;

    [DllImport("user32.dll", EntryPoint = "GetKeyState")] private static extern short GetKeyState(int vk);

    public ShortcutBox(Func<string, string?> namedLabel, nint hkl)
    {
        _namedLabel = namedLabel;
        _hkl = hkl;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.IBeam;
        AccessibleRole = AccessibleRole.Text;
        AccessibleName = Strings.KeyEditor_ShortcutBox;
    }

    /// <summary>
    /// Setting Key or Modifiers redraws the box and updates the accessible description, but does
    /// not raise Changed.
    /// </summary>
    public KeySpec? Key
    {
        get => _key;
        set { _key = value; ShowValue(); }
    }

    public int Modifiers
    {
        get => _modifiers;
        set { _modifiers = value; ShowValue(); }
    }

    private void ShowValue()
    {
        AccessibleDescription = Label();
        Invalidate();
    }

    public string Label() => _key is null ? "" : ShortcutText.Shortcut(_key, _modifiers, _namedLabel);

    protected override void OnClick(EventArgs e)
    {
        Focus();
        base.OnClick(e);
    }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    // Tab stays free for leaving the field.
    protected override bool IsInputKey(Keys k) => (k & Keys.KeyCode) is not Keys.Tab || base.IsInputKey(k);

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        Keys code = keyData & Keys.KeyCode;
        // Only WM_KEYDOWN (0x100) and WM_SYSKEYDOWN (0x104) are recorded, so keys pressed with Alt
        // are captured too. Tab and input that arrives while unfocused take the normal route.
        if (!Focused || code is Keys.Tab || msg.Msg is not (0x100 or 0x104))
            return base.ProcessCmdKey(ref msg, keyData);

        // Bits 16-24 of lParam hold the scan code and the extended-key flag. Returning true keeps
        // the key from reaching the form.
        Record(code, keyData, (int)((long)msg.LParam >> 16 & 0x1FF));
        return true;
    }

    private void Record(Keys code, Keys keyData, int scanAndExt)
    {
        if (code is >= Keys.ShiftKey and <= Keys.Menu or >= Keys.LWin and <= Keys.RWin or >= Keys.LShiftKey and <= Keys.RMenu)
            return; // a modifier by itself is not a stroke: the next key is

        int modifiers = 0;
        if ((keyData & Keys.Shift) != 0) modifiers |= ModShift;
        if ((keyData & Keys.Control) != 0) modifiers |= ModControl;
        if ((keyData & Keys.Alt) != 0) modifiers |= ModAlt;
        // Keys carries no Win flag, so both Win keys are polled; a negative GetKeyState result
        // means the key is down.
        if (GetKeyState(KeyTables.VK_LWIN) < 0 || GetKeyState(KeyTables.VK_RWIN) < 0) modifiers |= ModWin;

        ushort vk = (ushort)code;
        string? named = NamedFor(vk);
        // A named key takes priority over a layout character. A key that yields neither is
        // ignored, and the previous value stays.
        KeySpec? key = named is not null ? KeySpec.FromNamed(named) : CharFor(vk, (ushort)(scanAndExt & 0xFF));
        if (key is null) return;

        _key = key;
        _modifiers = modifiers;
        ShowValue();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static string? NamedFor(ushort vk)
    {
        // The map from virtual key to name is built once, on first use, and is shared by every
        // box. TryAdd keeps the first name listed for each virtual key.
        if (_namedByVk is null)
        {
            Dictionary<ushort, string> map = [];
            foreach (string named in ProfileActions.NamedKeys())
            {
                if (named is "keypadEnter") continue;
                if (KeyTables.NamedToVk(named) is var (keyVk, _)) map.TryAdd(keyVk, named);
            }
            _namedByVk = map;
        }
        return _namedByVk.GetValueOrDefault(vk);
    }

    private static Dictionary<ushort, string>? _namedByVk;

    private KeySpec? CharFor(ushort vk, ushort scan)
    {
        string? text = new Win32KeyLayout(_hkl).Translate(vk, scan, false, false);
        // Printable output of one or two characters is lowercased before lookup; control
        // characters, and empty or longer output, fall through.
        if (text is { Length: 1 or 2 } && !char.IsControl(text[0]))
            return ProfileActions.KeyForChar(text.ToLowerInvariant());

        // Otherwise the HID code of the key at this position stands in.
        foreach (int hid in KeyTables.CharacterHids)
            if (KeyTables.HidToScan(hid) == scan) return KeySpec.FromHid(hid);
        return null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The parent's background fills the corners left outside the rounded card.
        using (SolidBrush behind = new(Parent?.BackColor ?? Theme.Bg))
            g.FillRectangle(behind, ClientRectangle);
        Theme.FillRounded(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Theme.Px(this, 6), Theme.Card,
            Focused ? Theme.Accent : Theme.Stroke);

        // While empty, the box shows a prompt that changes with focus, drawn in the tertiary
        // color.
        string text = _key is null ? (Focused ? Strings.KeyEditor_PressKeys : Strings.KeyEditor_ClickToRecord) : Label();
        Color color = _key is null ? Theme.TextTertiary : Theme.TextPrimary;

        using StringFormat format = new()
        {
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
        };
        if (RightToLeft == RightToLeft.Yes) format.FormatFlags |= StringFormatFlags.DirectionRightToLeft;

        using SolidBrush brush = new(color);
        // The text is inset by 10 scaled pixels on each side and kept to one line, with an
        // ellipsis when it is too long.
        g.DrawString(text, Font, brush, new RectangleF(Theme.Px(this, 10), 0, Width - Theme.Px(this, 20), Height), format);
    }
}
