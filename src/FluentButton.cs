namespace PadWin;

/// <summary>
/// A Fluent push button: rounded, a card-coloured face with a thin outline, or the accent colour
/// when Primary. Selected marks the chosen segment of a segmented row.
/// </summary>
public class FluentButton : Button
{
    private bool _primary;
    private bool _selected;
    private bool _hover;
    private bool _pressed;

    public FluentButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>The window's main action, filled with the accent colour.</summary>
    public bool Primary
    {
        get => _primary;
        set { _primary = value; Invalidate(); }
    }

    /// <summary>The chosen one of several buttons: an accent outline on an accent-tinted face.</summary>
    public bool Selected
    {
        get => _selected;
        set { _selected = value; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The corners outside the rounded face show the parent.
        using (SolidBrush behind = new(Parent?.BackColor ?? Theme.Bg))
            g.FillRectangle(behind, ClientRectangle);

        Color face, text, stroke;
        if (!Enabled)
        {
            face = Primary ? Theme.Blend(Theme.Bg, Theme.TextTertiary, 0.35f) : Theme.Card;
            text = Primary ? Theme.Bg : Theme.TextTertiary;
            stroke = Primary ? face : Theme.Stroke;
        }
        else if (Primary)
        {
            face = _pressed ? Theme.Blend(Theme.Accent, Theme.Bg, 0.2f) : _hover ? Theme.AccentHover : Theme.Accent;
            text = Theme.OnAccent;
            stroke = face;
        }
        else
        {
            face = Selected ? Theme.AccentSoft : Theme.Card;
            if (_pressed) face = Theme.Blend(face, Theme.Stroke, 0.6f);
            else if (_hover) face = Theme.Blend(face, Theme.Stroke, 0.35f);
            text = Theme.TextPrimary;
            stroke = Selected ? Theme.Accent : Theme.Stroke;
        }

        RectangleF r = new(0.5f, 0.5f, Width - 1, Height - 1);
        Theme.FillRounded(g, r, Theme.Px(this, 4), face, stroke);
        // A second ring inside the outline marks keyboard focus.
        if (Focused && ShowFocusCues)
        {
            r.Inflate(-2, -2);
            Theme.FillRounded(g, r, Theme.Px(this, 3), face, Primary ? Theme.OnAccent : Theme.TextPrimary);
        }

        TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak;
        if (RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
        int pad = Theme.Px(this, 8);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(pad, 0, Width - (2 * pad), Height), text, flags);
    }
}
