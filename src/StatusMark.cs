using System.Drawing.Drawing2D;

namespace PadWin;

/// <summary>
/// A setup item's state as a coloured disc with a symbol (check, exclamation mark, cross, "i"),
/// so the states differ in shape as well as colour. Still checking, or not known: an empty ring.
/// </summary>
public class StatusMark : Control
{
    private CheckState _state;

    public StatusMark()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.Graphic;
    }

    public CheckState State
    {
        get => _state;
        set { _state = value; Invalidate(); }
    }

    /// <summary>The colour a state is shown in, also used to tint its card.</summary>
    public static Color ColorOf(CheckState s) => s switch
    {
        CheckState.Ok => Theme.Success,
        CheckState.Info => Theme.Accent,
        CheckState.Attention => Theme.Warning,
        CheckState.Problem => Theme.IsDark ? Color.FromArgb(0xFF, 0x99, 0xA4) : Color.FromArgb(0xC4, 0x2B, 0x1C),
        _ => Theme.TextTertiary,
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (SolidBrush back = new(BackColor))
            g.FillRectangle(back, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        float d = Math.Min(Width, Height) - 2;
        RectangleF disc = new(1, 1, d, d);
        Color color = ColorOf(State);
        // Points are fractions of the disc, so the symbol scales with it.
        PointF P(float x, float y) => new(disc.X + (x * d), disc.Y + (y * d));
        using Pen pen = new(Theme.OnAccent, Math.Max(1.5f, d / 10)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using SolidBrush dot = new(Theme.OnAccent);
        void Dot(float x, float y) { float r = d * 0.07f; PointF c = P(x, y); g.FillEllipse(dot, c.X - r, c.Y - r, 2 * r, 2 * r); }

        if (State is not (CheckState.Ok or CheckState.Info or CheckState.Attention or CheckState.Problem))
        {
            using Pen ring = new(color, Math.Max(1.5f, d / 12));
            disc.Inflate(-ring.Width / 2, -ring.Width / 2);
            g.DrawEllipse(ring, disc);
            return;
        }
        using (SolidBrush fill = new(color))
            g.FillEllipse(fill, disc);
        switch (State)
        {
            case CheckState.Ok:
                g.DrawLines(pen, [P(0.28f, 0.52f), P(0.44f, 0.67f), P(0.72f, 0.36f)]);
                break;
            case CheckState.Problem:
                g.DrawLine(pen, P(0.34f, 0.34f), P(0.66f, 0.66f));
                g.DrawLine(pen, P(0.66f, 0.34f), P(0.34f, 0.66f));
                break;
            case CheckState.Attention:
                g.DrawLine(pen, P(0.5f, 0.24f), P(0.5f, 0.56f));
                Dot(0.5f, 0.74f);
                break;
            default:
                Dot(0.5f, 0.28f);
                g.DrawLine(pen, P(0.5f, 0.45f), P(0.5f, 0.76f));
                break;
        }
    }
}
