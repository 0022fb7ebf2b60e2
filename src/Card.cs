namespace PadWin;

/// <summary>A Fluent card: a panel drawn as a rounded rectangle in its BackColor with a thin outline.</summary>
public class Card : Panel
{
    public Card()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The corners outside the rounded shape show the parent.
        using (SolidBrush behind = new(Parent?.BackColor ?? Theme.Bg))
            e.Graphics.FillRectangle(behind, ClientRectangle);
        Theme.FillRounded(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Theme.Px(this, 8), BackColor, Theme.Stroke);
    }
}
