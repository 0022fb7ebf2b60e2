using System.Globalization;

namespace PadWin;

/// <summary>Small builders shared by the windows, so labels and inputs look alike everywhere.</summary>
public static class Fluent
{
    /// <summary>A label that wraps at width and grows to the height its text needs.</summary>
    public static Label Text(string text, Font font, Color color, int width, Color back) => new()
    {
        Text = text,
        Font = font,
        ForeColor = color,
        BackColor = back,
        AutoSize = true,
        MaximumSize = new Size(width, 0),
        Margin = new Padding(0),
    };

    /// <summary>A text box in the theme's card colours with a flat border.</summary>
    public static void StyleInput(TextBox box)
    {
        box.BorderStyle = BorderStyle.FixedSingle;
        box.BackColor = Theme.Card;
        box.ForeColor = Theme.TextPrimary;
    }

    /// <summary>Lays the form out right to left when the UI language is written that way.</summary>
    public static void ApplyDirection(Form form)
    {
        if (!CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft) return;
        form.RightToLeft = RightToLeft.Yes;
        form.RightToLeftLayout = true;
    }
}
