/*
 * Asks which app a duplicated profile should target: a running app picked from an owner-drawn list
 * with icons, or an exe typed by hand. The two inputs clear each other, so at most one is active.
 * Target is worked out fresh from whichever input is set each time it is read. Problem turns a
 * missing target into the blocking message, and both inputs recheck it through RefreshProblem on
 * every change.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PadWin;

// Create another profile with the same bindings, aimed at a different app:
// a running Windows app by its main exe, or any exe by hand.
internal sealed class DuplicateDialog : EditDialog
{
    public (string AppKey, string Name)? Target
    {
        get
        {
            // A typed exe is checked first. Its key comes from WindowsApps.AppKeyFor and its name
            // from the file name, so "C:\Tools\foo.exe" gives "foo". When the file name comes out
            // empty, the key stands in as the name.
            string exe = _exe.Text.Trim();
            if (exe.Length > 0)
            {
                string key = WindowsApps.AppKeyFor(exe);
                string name = Path.GetFileNameWithoutExtension(exe);
                return (key, name.Length > 0 ? name : key);
            }
            // Rows were added in _running order, so the selected index reads straight into
            // _running. The bound check stops -1 or a stray index from throwing.
            if (_apps.SelectedIndex >= 0 && _apps.SelectedIndex < _running.Count)
            {
                var app = _running[_apps.SelectedIndex];
                return (WindowsApps.AppKeyFor(app.BundleId), app.Name);
            }
            return null;
        }
    }

    private readonly IReadOnlyList<WindowsApps.AppInfo> _running;
    private readonly Dictionary<string, Image> _icons;
    private readonly ListBox _apps = new();
    private readonly TextBox _exe = new();

    public DuplicateDialog(string profileName, IReadOnlyList<WindowsApps.AppInfo> running,
        Dictionary<string, Image> icons, float textScale)
        : base(Localization.Format(Strings.Duplicate_Title, profileName),
            Strings.Duplicate_Button, textScale)
    {
        _running = running;
        _icons = icons;
        Caption(Strings.Duplicate_PickApp);
        _apps.DrawMode = DrawMode.OwnerDrawFixed;
        _apps.ItemHeight = RowHeight + Theme.Px(this, 4);
        _apps.BorderStyle = BorderStyle.FixedSingle;
        _apps.BackColor = Theme.Card;
        _apps.ForeColor = Theme.TextPrimary;
        _apps.Font = BodyFont;
        _apps.IntegralHeight = false;
        // Shows between three and seven rows, whatever the app count: ten running apps still give
        // seven, and none give three.
        _apps.Size = new Size(Inner, _apps.ItemHeight * Math.Clamp(running.Count, 3, 7) + 2);
        _apps.Margin = new Padding(0, Theme.Px(this, 6), 0, 0);
        _apps.AccessibleName = Strings.Duplicate_PickApp;
        foreach (var app in running)
            _apps.Items.Add(app.Name + " (" + WindowsApps.AppKeyFor(app.BundleId) + ")");
        _apps.DrawItem += DrawApp;
        _apps.SelectedIndexChanged += (_, _) =>
        {
            // Picking an app clears a typed exe; whichever came last wins.
            if (_apps.SelectedIndex >= 0) _exe.Text = "";
            RefreshProblem();
        };
        Stack.Controls.Add(_apps);
        if (running.Count == 0)
            Caption(Strings.Duplicate_NoRunningApps);

        Caption(Strings.Duplicate_OrType);
        Fluent.StyleInput(_exe);
        _exe.Font = BodyFont; _exe.Width = Inner;
        _exe.Margin = new Padding(0, Theme.Px(this, 4), 0, 0);
        _exe.PlaceholderText = "example.exe";
        _exe.AccessibleName = Strings.Duplicate_OrType;
        _exe.TextChanged += (_, _) =>
        {
            // ...and typing an exe always wins the other way.
            if (_exe.Text.Length > 0) _apps.ClearSelected();
            RefreshProblem();
        };
        Stack.Controls.Add(_exe);
        Finish();
    }

    /// <summary>
    /// Paints one row in order: background, then the app's icon if one is cached under its key,
    /// then the label, then the focus rectangle.
    /// </summary>
    private void DrawApp(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        // Selected rows blend the card colour toward the accent, more strongly in the dark theme
        // (0.35 against 0.18).
        using (var back = new SolidBrush((e.State & DrawItemState.Selected) == 0 ? Theme.Card
            : Theme.Blend(Theme.Card, Theme.Accent, Theme.IsDark ? 0.35f : 0.18f)))
            e.Graphics.FillRectangle(back, e.Bounds);
        var app = _running[e.Index];
        int s = Theme.Px(this, 20), pad = Theme.Px(this, 8);
        int x = e.Bounds.X + pad;
        if (_icons.TryGetValue(WindowsApps.AppKeyFor(app.BundleId), out var icon))
            e.Graphics.DrawImage(icon, new Rectangle(x, e.Bounds.Y + (e.Bounds.Height - s) / 2, s, s));
        // The text start moves past the icon slot even when no icon was found, so labels line up
        // across rows.
        x += s + pad;
        TextRenderer.DrawText(e.Graphics, _apps.Items[e.Index].ToString(), BodyFont,
            new Rectangle(x, e.Bounds.Y, e.Bounds.Right - x - pad, e.Bounds.Height),
            Theme.TextPrimary, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
    }

    protected override string? Problem() =>
        Target is null ? Strings.Duplicate_NeedApp : null;
}
