namespace PadWin;

/// <summary>
/// A Fluent on/off switch: its text on the left, wrapping as needed, and the switch at the right
/// edge (mirrored right to left). A click anywhere on it or Space flips it.
/// </summary>
public class ToggleSwitch : Control
{
    private bool _checked;

    public event EventHandler? CheckedChanged;

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        // Quick clicks flip it each time instead of becoming a double click.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        TabStop = true;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    /// <summary>On or off; CheckedChanged is raised whenever it changes, by the user or by code.</summary>
    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        Focus();
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space && e.Modifiers == Keys.None)
        {
            Checked = !Checked;
            e.Handled = true;
        }
        base.OnKeyUp(e);
    }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (SolidBrush back = new(BackColor))
            g.FillRectangle(back, ClientRectangle);

        bool rtl = RightToLeft == RightToLeft.Yes;
        int w = Theme.Px(this, 40), h = Theme.Px(this, 20), gap = Theme.Px(this, 10);
        Rectangle track = new(rtl ? 1 : Width - w - 1, (Height - h) / 2, w, h);

        Color accent = Enabled ? Theme.Accent : Theme.TextTertiary;
        Color off = Enabled ? Theme.TextSecondary : Theme.TextTertiary;
        if (Checked)
            Theme.FillRounded(g, track, h / 2, accent, accent);
        else
            Theme.FillRounded(g, track, h / 2, BackColor, off);

        // The knob sits at the end the switch points to: right for on, left for off.
        int knob = h - Theme.Px(this, 8);
        int inset = (h - knob) / 2;
        bool atRight = Checked != rtl;
        RectangleF dot = new(atRight ? track.Right - inset - knob : track.Left + inset, track.Top + inset, knob, knob);
        using (SolidBrush brush = new(Checked ? Theme.OnAccent : off))
        {
            System.Drawing.Drawing2D.SmoothingMode smoothing = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(brush, dot);
            g.SmoothingMode = smoothing;
        }

        if (Focused && ShowFocusCues)
        {
            Rectangle ring = track;
            ring.Inflate(2, 2);
            using Pen pen = new(Theme.TextPrimary);
            g.DrawRectangle(pen, ring);
        }

        Rectangle text = new(rtl ? w + gap : 0, 0, Width - w - gap, Height);
        TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
        if (rtl) flags |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
        TextRenderer.DrawText(g, Text, Font, text, Enabled ? Theme.TextPrimary : Theme.TextTertiary, flags);
    }
}
