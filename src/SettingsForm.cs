/*
 * Builds one settings window whose rows are all rebuilt by Populate when it opens, when the theme
 * changes, when the server reports a state change, or after a button changes a setting. Populate
 * disposes the old rows and adds new ones, top to bottom, to a single auto-sizing vertical flow
 * panel. It does this through small row builders, each of which appends its control to that panel.
 * Switches and buttons write straight to the server controller or the startup entry. After each
 * rebuild the window is sized to its content, capped to the screen, and the rest scrolls. Theme
 * and server subscriptions end when the window closes.
 */
namespace PadWin;

using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The settings: one window with every preference grouped into rows of label + switch,
/// so they are discoverable and take effect immediately.
/// </summary>
public sealed class SettingsForm : Form {
    /// <summary>
    /// Holds the single instance. A disposed window counts as none, so closing and reopening
    /// creates a new form.
    /// </summary>
    private static SettingsForm? _open;

    /// <summary>
    /// Opens the settings window, or brings the one already open to the front.
    /// </summary>
    public static void Open(ServerController server) {
        // This is true only when a window exists and is not disposed. Null falls through to
        // creating one.
        if (_open is { IsDisposed: false }) {
            _open.Activate();
            return;
        }
        _open = new SettingsForm(server);
        _open.Show();
    }

    private readonly ServerController _server;
    private readonly FlowLayoutPanel _stack;
    /// <summary>
    /// These fonts are fixed when the form is constructed, so every rebuild uses the text scale
    /// read at that moment.
    /// </summary>
    private readonly Font _body = Theme.Scaled(Theme.Body, Theme.TextScale);
    private readonly Font _caption = Theme.Scaled(Theme.Caption, Theme.TextScale);
    private readonly Font _subtitle = Theme.Scaled(Theme.Subtitle, Theme.TextScale);

    // Every row spans the whole inner width, so rows start at the same x and align.
    private int Inner => Theme.Px(this, 440);

    private SettingsForm(ServerController server) {
        _server = server;
        Text = Strings.UI_78c1018821b7;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Sizes are scaled explicitly through Theme.Px rather than by the framework's automatic
        // scaling.
        AutoScaleMode = AutoScaleMode.None;
        Font = _body;
        BackColor = Theme.Bg;
        ForeColor = Theme.TextPrimary;
        // KeyPreview routes key presses to the form's OnKeyDown even when a child control has
        // focus, which is how Escape works everywhere.
        KeyPreview = true;
        AutoScroll = true;

        int pad = Theme.Px(this, 24);
        _stack = new FlowLayoutPanel {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location = new Point(pad, pad),
            BackColor = Theme.Bg,
        };
        Controls.Add(_stack);
        // Keeps the scroll area equal to the stack height plus top and bottom padding. For
        // example, a stack 600 high with padding 24 gives 648.
        _stack.SizeChanged += (_, _) => AutoScrollMinSize = new Size(0, _stack.Height + (2 * Theme.Px(this, 24)));

        Theme.Changed += OnTheme;
        // Unsubscribing on close stops the static Theme event and the server from calling into a
        // closed form or keeping it alive.
        FormClosed += (_, _) => {
            Theme.Changed -= OnTheme;
            _server.OnStateChanged -= OnServer;
        };
        _server.OnStateChanged += OnServer;
        Populate();
    }

    private void OnTheme() {
        try {
            // BeginInvoke runs the rebuild on the form's UI thread. The catch drops the call if
            // the form has no usable handle.
            BeginInvoke(() => {
                BackColor = Theme.Bg;
                Theme.ApplyChrome(this, false);
                Populate();
            });
        } catch { }
    }

    private void OnServer() {
        if (!IsDisposed) {
            // State changes can arrive after the window closes, hence the disposal check and the
            // catch around queuing the rebuild.
            try { BeginInvoke(Populate); } catch { }
        }
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        Theme.ApplyChrome(this, false);
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Escape) { Close(); }
        base.OnKeyDown(e);
    }

    private void Populate() {
        // Layout is suspended so the stack arranges itself once, at ResumeLayout, rather than
        // after every added row.
        _stack.SuspendLayout();
        // The old rows are disposed, not only removed, so their handles don't build up per rebuild.
        foreach (Control row in _stack.Controls.Cast<Control>().ToList())
            row.Dispose();
        _stack.Controls.Clear();

        // ── General ─────────────────────────────────────────────────────────
        Section(Strings.UI_c910d474dcd7);
        // The switch starts from the registry state, and each flip writes it back at once.
        ToggleSwitch startup = Toggle(Strings.UI_e44b6e5c479d, StartupLauncher.IsEnabled);
        startup.CheckedChanged += (_, _) => StartupLauncher.SetEnabled(startup.Checked);
        Hint(Strings.UI_77b694836252);

        ToggleSwitch pairing = Toggle(Strings.UI_160b3f975597, _server.RequirePairingCode);
        pairing.CheckedChanged += (_, _) => _server.RequirePairingCode = pairing.Checked;
        Hint(Strings.UI_fbf6c684f230);

        // The button appears only when something is paired. A count of exactly 1 picks the
        // singular string, and any other count picks the plural.
        if (_server.PairedCount > 0) {
            FluentButton forget = Button(Localization.Format(_server.PairedCount == 1 ? Strings.UI_3a8c4d843be2 : Strings.UI_eefef6fed256, _server.PairedCount), false);
            // Rebuilding after forgetting makes the button reflect the server's new count.
            forget.Click += (_, _) => { _server.ForgetPairedDevices(); Populate(); };
        }

        // ── Quality: a Fluent segmented control, the three levels side by side ──
        Section(Strings.UI_a951c5945635);
        // Equal minimum and maximum widths pin the segment row to exactly the inner width.
        FlowLayoutPanel qrow = new() {
            AutoSize = true,
            MaximumSize = new Size(Inner, 0),
            MinimumSize = new Size(Inner, 0),
            BackColor = Theme.Bg,
            Margin = new Padding(0),
        };
        (ServerController.Quality Q, string Name)[] levels = {
            (ServerController.Quality.Retina, Strings.Tray_QualityRetina),
            (ServerController.Quality.Balanced, Strings.Tray_QualityBalanced),
            (ServerController.Quality.Performance, Strings.UI_442aded87a55)
        };
        int gap = Theme.Px(this, 6);
        // Three equal columns, unless a translated name will not fit at this text scale: then the
        // control wraps into one segment per row rather than clipping the text.
        int bw = (Inner - (2 * gap)) / 3;
        // Worked example, with Px returning its argument: Inner 440 and gap 6 give bw = (440 - 12)
        // / 3 = 142. A name measuring 130 needs 130 + 24 = 154 > 142, so wrap is set and all three
        // segments go full width.
        bool wrap = levels.Any(q => TextRenderer.MeasureText(q.Name, _caption).Width + Theme.Px(this, 24) > bw);
        foreach ((ServerController.Quality q, string name) in levels) {
            // In wrap mode each segment is Inner wide, so the flow panel puts one per row.
            int w = wrap ? Inner : bw;
            int minH = Theme.Px(this, 32);
            int textCap = w - Theme.Px(this, 16);
            Size textSize = TextRenderer.MeasureText(
                name,
                _caption,
                new Size(textCap, 0),
                TextFormatFlags.WordBreak);
            // The segment height is at least minH and otherwise grows with the word-wrapped text
            // height plus padding.
            int h = Math.Max(minH, textSize.Height + Theme.Px(this, 12));
            // The right margin is gap except on the last segment and in wrap mode, so three
            // columns total 3 × bw + 2 × gap, which never exceeds Inner.
            FluentButton b = new() {
                Text = name,
                Selected = _server.CurrentQuality == q,
                Size = new Size(w, h),
                Font = _caption,
                Margin = new Padding(0, 0, wrap || q == levels[^1].Q ? 0 : gap, gap),
            };
            // Each click captures its own loop level, sets it, and rebuilds so the selected
            // segment moves.
            b.Click += (_, _) => { _server.SetQuality(q); Populate(); };
            qrow.Controls.Add(b);
        }
        _stack.Controls.Add(qrow);
        Hint(Strings.UI_705b1c1fec9e);

        // ── iPad over USB: the Apple driver is a hard dependency, so it is worked out up front ──
        Section("iPad over USB");
        if (_server.AppleUsbServiceReady) {
            Line("\uE73E", "Ready. Plug the iPad in and PadPad connects over the cable automatically.", Theme.Success);
        } else {
            Line("\uE946", ApplePrereq.SettingsLine, Theme.TextSecondary);
            // Button returns the added control, so the click handler is attached inline.
            Button(ApplePrereq.SettingsButton, true).Click += (_, _) => ApplePrereq.OpenStore();
            Hint(Strings.UI_6f35cd608eba);
        }

        // ── Diagnostics ─────────────────────────────────────────────────────
        Section(Strings.UI_268f14bbfe11);
        Button(Strings.UI_4862da00cc97, false).Click += (_, _) => {
            try {
                // UseShellExecute makes the shell open the folder under the user's application
                // data rather than treat it as a program. Failure is silently ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PadWin")) { UseShellExecute = true });
            } catch { }
        };
        // When a round-trip time is known it goes into the text, and otherwise a second string
        // without it is used. In both cases the display names are comma-joined.
        if (_server.RttMillis is { } rtt) {
            Hint(Localization.Format(Strings.UI_6576c06f8467, rtt, string.Join(", ", _server.DisplayNames)));
        } else {
            Hint(Localization.Format(Strings.UI_402ec34d7757, string.Join(", ", _server.DisplayNames)));
        }

        // ── About ───────────────────────────────────────────────────────────
        Section("About");
        string ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";
        Hint(Localization.Format(Strings.UI_6a40a84bec31, ver));
        Label help = Link(Strings.UI_2330946947ad);
        help.Click += (_, _) => {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SetupProbes.SetupGuide) { UseShellExecute = true }); } catch { }
        };

        // Layout resumes before measuring, so PreferredSize includes the new rows.
        _stack.ResumeLayout();
        int pad = Theme.Px(this, 24);
        Size content = _stack.PreferredSize;
        int natural = content.Height + (2 * pad);
        // Cap the window to the screen and scroll the rest, so no row is clipped on a small laptop.
        int max = Math.Max(Theme.Px(this, 240), Screen.FromControl(this).WorkingArea.Height - Theme.Px(this, 64));
        bool needsScroll = natural > max;
        // The scroll-bar width is added only when scrolling, so the bar does not cover the right
        // edge of the rows.
        ClientSize = new Size(Inner + (2 * pad) + (needsScroll ? SystemInformation.VerticalScrollBarWidth : 0),
                              Math.Min(natural, max));
        // Forcing layout refreshes the stack height before it is used for the scroll extent.
        _stack.PerformLayout();
        AutoScrollMinSize = new Size(0, Math.Max(natural, _stack.Height + (2 * pad)));
    }

    // ---- Rows -------------------------------------------------------------

    private void Section(string title) {
        // The first section has no top margin, so the content starts flush with the window
        // padding. Later sections get 18 scaled above them.
        Label l = new() {
            Text = title,
            Font = _subtitle,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Margin = new Padding(0, _stack.Controls.Count == 0 ? 0 : Theme.Px(this, 18), 0, Theme.Px(this, 8)),
            BackColor = Theme.Bg,
        };
        _stack.Controls.Add(l);
    }

    private void Hint(string text) {
        // A maximum width of Inner with zero height lets the auto-sized label wrap at the inner
        // width and grow downward.
        Label l = new() {
            Text = text,
            Font = _caption,
            ForeColor = Theme.TextSecondary,
            AutoSize = true,
            MaximumSize = new Size(Inner, 0),
            Margin = new Padding(0, Theme.Px(this, 2), 0, Theme.Px(this, 6)),
            BackColor = Theme.Bg,
        };
        _stack.Controls.Add(l);
    }

    /// <summary>A full width switch row, the switch at the right edge like a native one.</summary>
    private ToggleSwitch Toggle(string text, bool on) {
        ToggleSwitch t = new() {
            Text = text,
            Checked = on,
            Font = _body,
            Size = new Size(Inner, Theme.Px(this, 28)),
            Margin = new Padding(0, Theme.Px(this, 4), 0, 0),
        };
        // The row grows to fit text wrapped in Inner minus 50, which leaves room for the switch at
        // the right.
        t.Height = Math.Max(t.Height, TextRenderer.MeasureText(text, t.Font, new Size(Inner - Theme.Px(this, 50), 0),
            TextFormatFlags.WordBreak).Height + Theme.Px(this, 8));
        _stack.Controls.Add(t);
        return t;
    }

    private FluentButton Button(string text, bool primary) {
        int pad = Theme.Px(this, 16);
        // The width is the text plus 40 scaled, capped at Inner. Text too long for that cap wraps,
        // and the height then grows to fit.
        int w = Math.Min(Inner, pad + TextRenderer.MeasureText(text, _body).Width + Theme.Px(this, 24));
        FluentButton b = new() {
            Text = text,
            Primary = primary,
            Font = _body,
            AutoSize = false,
            Size = new Size(w, Theme.Px(this, 32)),
            Margin = new Padding(0, Theme.Px(this, 4), 0, Theme.Px(this, 4)),
        };
        b.Height = Math.Max(b.Height, TextRenderer.MeasureText(text, b.Font, new Size(w - pad, 0),
            TextFormatFlags.WordBreak).Height + Theme.Px(this, 12));
        _stack.Controls.Add(b);
        return b;
    }

    private void Line(string glyph, string text, Color color) {
        // An icon in a measured column and the text beside it.
        Panel row = new() {
            Size = new Size(Inner, Theme.Px(this, 40)),
            BackColor = Theme.Bg,
            Margin = new Padding(0, 0, 0, Theme.Px(this, 4)),
        };
        int gap = 0;
        // The icon column exists only when the icon font is available. Otherwise gap stays 0 and
        // the text starts at the left edge.
        if (Theme.HasIconFont) {
            row.Controls.Add(new Label {
                Text = glyph, Font = Theme.Icon(11), ForeColor = color, AutoSize = true,
                Location = new Point(0, Theme.Px(this, 2)), BackColor = Theme.Bg,
            });
            gap = Theme.Px(this, 24);
        }
        Label t = new() {
            Text = text,
            Font = _body,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            MaximumSize = new Size(Inner - gap, 0),
            Location = new Point(gap, 0),
            BackColor = Theme.Bg,
        };
        row.Controls.Add(t);
        // The row grows to fit the wrapped text plus 8 scaled, but is never shorter than 40.
        row.Height = Math.Max(row.Height, t.PreferredHeight + Theme.Px(this, 8));
        _stack.Controls.Add(row);
    }

    private Label Link(string text) {
        // The link is a plain label with accent colour and a hand cursor, returned so the caller
        // can attach the click.
        Label l = new() { Text = text, Font = _body, ForeColor = Theme.Accent, AutoSize = true, Cursor = Cursors.Hand, Margin = new Padding(0, Theme.Px(this, 2), 0, 0), BackColor = Theme.Bg };
        _stack.Controls.Add(l);
        return l;
    }
}
