/*
 * Edits a shortcut by typing it into a ShortcutBox, with four modifier switches kept in two-way
 * sync with the box. Sync copies the box's modifiers onto the switches under the _syncing guard. A
 * switch change rebuilds the modifiers through FromSwitches. Key and Modifiers expose the result,
 * and Problem blocks saving until a key exists.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PadWin;

// Enter a shortcut directly instead of walking the capture flow. The
// toggles adjust the captured key's modifiers, so "Ctrl+C" and "Cmd+C" can
// both be shown and remain distinct outputs.
internal sealed class ShortcutDialog : EditDialog
{
    /// <summary>
    /// ControlBits (10) is a mask wider than ControlBit alone. The Control switch shows on for any
    /// bit in it, and FromSwitches keeps whichever of those bits the box already had.
    /// </summary>
    private const int ShiftBit = 1, OptionBit = 4, ControlBit = 8, CommandBit = 16, ControlBits = 10;

    public KeySpec? Key => _box.Key;
    public int Modifiers => _box.Modifiers;

    private readonly ShortcutBox _box;
    private readonly ToggleSwitch[] _mods;
    private bool _syncing;

    public ShortcutDialog(string title, (KeySpec, int)? current,
        Func<string, string> namedLabel, nint hkl, float textScale)
        : base(title, Strings.Common_Save, textScale)
    {
        Caption(Strings.KeyEditor_ShortcutHint);
        _box = new ShortcutBox(namedLabel, hkl)
        {
            Font = BodyFont,
            Size = new(Inner, RowHeight),
            Margin = new Padding(0, Theme.Px(this, 8), 0, 0)
        };
        if (current is { } c)
            (_box.Key, _box.Modifiers) = (c.Item1, c.Item2);
        Stack.Controls.Add(_box);

        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true, BackColor = Theme.Bg, MaximumSize = new(Inner, 0),
            Margin = new Padding(0, Theme.Px(this, 6), 0, 0)
        };
        // Sync and FromSwitches index _mods by position, so this order (Control, Option, Shift,
        // Command) must stay as is.
        _mods = new[] { ControlBit, OptionBit,
            ShiftBit, CommandBit }.Select(m =>
        {
            var label = ShortcutText.Modifiers(m);
            var pill = new ToggleSwitch
            {
                Text = label, Font = BodyFont, AccessibleName = label,
                Size = new(Theme.Px(this, 60) + TextRenderer.MeasureText(label, BodyFont).Width, RowHeight),
                Margin = new Padding(0, 0, Theme.Px(this, 10), 0),
                AccessibleRole = AccessibleRole.CheckButton
            };
            row.Controls.Add(pill);
            return pill;
        }).ToArray();
        Sync();
        _box.Changed += (_, _) => { Sync(); RefreshProblem(); };
        foreach (var t in _mods)
            t.CheckedChanged += (_, _) =>
            {
                // Skips changes made by Sync itself, so switch updates never write back into the
                // box.
                if (_syncing) return;
                _box.Modifiers = FromSwitches();
                RefreshProblem();
            };
        Stack.Controls.Add(row);
        Finish();
        // Otherwise the stack's first child (the caption) holds keyboard focus,
        // so the dialog opens silent to screen readers and the capture hint never
        // speaks.
        ActiveControl = _box;
    }

    private void Sync()
    {
        _syncing = true;
        int m = _box.Modifiers;
        _mods[0].Checked = (m & ControlBits) != 0;
        _mods[1].Checked = (m & OptionBit) != 0;
        _mods[2].Checked = (m & ShiftBit) != 0;
        _mods[3].Checked = (m & CommandBit) != 0;
        _syncing = false;
    }

    private int FromSwitches()
    {
        // Box 9 (Control+Shift) masks to 8, so Control on keeps 8 and Shift adds 1, giving 9. Box
        // 1 with Control turned on masks to 0, so ControlBit is used: 8|1 = 9.
        int modifiers = _box.Modifiers & ControlBits;
        return (_mods[0].Checked ? modifiers != 0 ? modifiers : ControlBit : 0)
            | (_mods[1].Checked ? OptionBit : 0)
            | (_mods[2].Checked ? ShiftBit : 0)
            | (_mods[3].Checked ? CommandBit : 0);
    }

    /// <summary>
    /// Saving is blocked until a key exists; modifiers alone never count.
    /// </summary>
    protected override string? Problem() =>
        _box.Key == null ? Strings.KeyEditor_NeedKey : null;
}
