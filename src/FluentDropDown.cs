/*
 * Paints a focusable field showing the chosen option's text and a chevron. On a click or an
 * opening key it builds a fresh ContextMenuStrip of the options under itself, and each item sets
 * SelectedValue when picked. Only the value string is stored, and the shown Option is looked up in
 * Options at each use, so replacing Options keeps the choice. Every path that changes the choice
 * goes through the SelectedValue setter, which repaints and raises SelectionChanged. ListRenderer
 * paints that menu in the theme's colours.
 */
namespace PadWin;

/// <summary>
/// A Fluent drop-down: shows the chosen option and, on a click, Space, Enter, F4 or Alt+Down,
/// offers the list of options to pick from. Up and Down step through the options in place.
/// </summary>
public class FluentDropDown : Control
{
    /// <summary>One entry: the value the code reads and the text the user sees.</summary>
    public sealed record Option(string Value, string Text);

    private IReadOnlyList<Option> _options = [];
    /// <summary>
    /// May hold a value that no option has; the field then shows the raw value.
    /// </summary>
    private string? _selected;
    private ContextMenuStrip? _menu;

    /// <summary>Raised whenever SelectedValue changes, by the user's pick or by code.</summary>
    public event EventHandler? SelectionChanged;

    public FluentDropDown()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.ComboBox;
    }

    public IReadOnlyList<Option> Options
    {
        get => _options;
        set { _options = value; Invalidate(); }
    }

    /// <summary>The chosen option's value, or null when none is.</summary>
    public string? SelectedValue
    {
        get => _selected;
        set
        {
            // Setting the same value again raises nothing, so a handler that sets it back does not
            // loop.
            if (_selected == value) return;
            _selected = value;
            AccessibleDescription = Selected?.Text;
            Invalidate();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private Option? Selected => _options.FirstOrDefault(o => o.Value == _selected);

    protected override void OnClick(EventArgs e)
    {
        Focus();
        ShowList();
        base.OnClick(e);
    }

    /// <summary>
    /// Up and Down would otherwise move focus between controls; masking with KeyCode counts them
    /// with modifiers held too.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Alt+Down is tested here first, so it opens the list instead of stepping.
        if (e.KeyCode is Keys.Space or Keys.Enter or Keys.F4 || (e.KeyCode == Keys.Down && e.Alt))
        {
            ShowList();
            e.Handled = true;
        }
        else if (e.KeyCode is Keys.Up or Keys.Down && _options.Count > 0)
        {
            int i = _options.ToList().FindIndex(o => o.Value == _selected);
            // With options A, B, C and B chosen (i = 1), Down gives 2, which is C, and Down again
            // clamps at 2. A value matching no option gives i = -1, and either arrow then picks A.
            i = i < 0 ? 0 : Math.Clamp(i + (e.KeyCode == Keys.Down ? 1 : -1), 0, _options.Count - 1);
            SelectedValue = _options[i].Value;
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    /// <summary>Opens the options under the control, the chosen one highlighted.</summary>
    private void ShowList()
    {
        _menu?.Dispose();
        _menu = new ContextMenuStrip
        {
            Renderer = new ListRenderer(),
            ShowImageMargin = false,
            ShowCheckMargin = false,
            Font = Font,
            RightToLeft = RightToLeft,
            MinimumSize = new Size(Width, 0),
        };
        foreach (Option o in _options)
        {
            ToolStripMenuItem item = new(o.Text)
            {
                Checked = o.Value == _selected,
                Padding = new Padding(Theme.Px(this, 4), Theme.Px(this, 4), 0, Theme.Px(this, 4)),
            };
            // Each iteration's o is its own variable, so each item sets its own value.
            item.Click += (_, _) => SelectedValue = o.Value;
            _menu.Items.Add(item);
        }
        _menu.Show(this, new Point(0, Height));
        // Highlighting the chosen item after Show starts keyboard navigation on it; every item
        // added above is a ToolStripMenuItem, so the cast holds.
        foreach (ToolStripMenuItem item in _menu.Items)
            if (item.Checked) item.Select();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _menu?.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (SolidBrush behind = new(Parent?.BackColor ?? Theme.Bg))
            g.FillRectangle(behind, ClientRectangle);
        Theme.FillRounded(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Theme.Px(this, 4), Theme.Card,
            Focused ? Theme.Accent : Theme.Stroke);

        bool rtl = RightToLeft == RightToLeft.Yes;
        int pad = Theme.Px(this, 10), chevron = Theme.Px(this, 10);

        // The chevron, drawn as two strokes so it needs no icon font.
        float cx = rtl ? pad + (chevron / 2f) : Width - pad - (chevron / 2f), cy = Height / 2f;
        // A V of three points. With chevron 10, half is 5 and drop is 2.5, so the stroke runs from
        // (cx-5, cy-2.5) down to (cx, cy+2.5) and back up to (cx+5, cy-2.5).
        float half = chevron / 2f, drop = chevron / 4f;
        using (Pen pen = new(Theme.TextSecondary, Theme.Px(this, 3) / 2f))
        {
            System.Drawing.Drawing2D.SmoothingMode smoothing = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawLines(pen, [new PointF(cx - half, cy - drop), new PointF(cx, cy + drop), new PointF(cx + half, cy - drop)]);
            g.SmoothingMode = smoothing;
        }

        // If pad and chevron are both 10 and Width is 200, the text gets 160. Left to right it
        // spans 10 to 170 and the chevron 180 to 190; right to left it spans 30 to 190 and the
        // chevron 10 to 20, leaving pad at each side and between them.
        Rectangle text = new(rtl ? (2 * pad) + chevron : pad, 0, Width - (3 * pad) - chevron, Height);
        TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
            | TextFormatFlags.NoPrefix;
        if (rtl) flags |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
        TextRenderer.DrawText(g, Selected?.Text ?? _selected ?? "", Font, text,
            Enabled ? Theme.TextPrimary : Theme.TextTertiary, flags);
    }

    /// <summary>The option list in the theme's card colours, the chosen option marked with an accent bar.</summary>
    private sealed class ListRenderer : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using SolidBrush brush = new(Theme.Card);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using Pen pen = new(Theme.Stroke);
            e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            Rectangle r = new(Point.Empty, e.Item.Size);
            r.Inflate(-2, 0);
            // A hovered item takes the grey hover face even when it is checked; a checked item
            // that is not hovered takes AccentSoft.
            if (e.Item.Selected || ((ToolStripMenuItem)e.Item).Checked)
                Theme.FillRounded(e.Graphics, r, 4, e.Item.Selected ? Theme.Blend(Theme.Card, Theme.Stroke, 0.7f) : Theme.AccentSoft);
            if (((ToolStripMenuItem)e.Item).Checked)
            {
                int barH = r.Height / 2;
                // A bar 3 wide and half the item's height, centred vertically. Right to left,
                // Right - 5 makes it end 2 inside the right edge, mirroring Left + 2.
                float x = e.Item.RightToLeft == RightToLeft.Yes ? r.Right - 5 : r.Left + 2;
                Theme.FillRounded(e.Graphics, new RectangleF(x, r.Top + ((r.Height - barH) / 2f), 3, barH), 1, Theme.Accent);
            }
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = Theme.TextPrimary;
            base.OnRenderItemText(e);
        }
    }
}
