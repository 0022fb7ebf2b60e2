/*
 * Decides at startup whether to prompt the user to install the product that provides the USB
 * device service, and supplies the matching wording elsewhere in the UI. Every user-facing string
 * and every store target is chosen by the ITunes flag, so the tray, flyout, settings and dialog
 * all name the same product. GateOnStartup checks a per-user flag file and then the installed
 * service before it shows the modal PrereqDialog. The dialog's toggle creates that flag file, and
 * its OK button leads to OpenStore, which tries the store URI first and the web page second.
 */
namespace PadWin;

/// Two products serve the same core service ("Apple Mobile Device Service");
/// which one is offered follows the OS features.
internal static class ApplePrereq
{
    private const string AppleDevicesId = "9NP83LWLPZ9K";
    private const string ITunesId = "9PB2MZ1ZMB1S";
    private const string StorePrefix = "ms-windows-store://pdp/?ProductId=";
    private const string AppleDevicesWeb = "https://apps.microsoft.com/detail/9NP83LWLPZ9K";
    private const string ITunesWeb = "https://www.apple.com/itunes/";

    /// <summary>
    /// This is read on every access rather than cached, so each property below reflects
    /// OsFeatures.Current at the moment it is asked.
    /// </summary>
    private static bool ITunes => OsFeatures.Current.AppleUsbApp == AppleUsbApp.ITunes;

    public static string GetButton => ITunes ? Strings.Setup_GetITunes : Strings.Setup_GetAppleDevices;
    public static string TrayItem => ITunes ? Strings.Tray_EnableIpadUsbITunes : Strings.Tray_EnableIpadUsb;
    public static string FlyoutTip => ITunes ? Strings.Flyout_GetITunesTip : Strings.UI_0831d29c8441;
    public static string SettingsLine => ITunes ? Strings.Settings_AppleNeedsITunes : Strings.UI_5c36e0a18d4c;
    public static string SettingsButton => ITunes ? Strings.Settings_GetITunes : Strings.UI_73ad40dda5a0;

    private static string DialogBody => ITunes ? Strings.Prereq_BodyITunes : Strings.UI_1691b580e518;

    /// <summary>
    /// This sits under roaming AppData. Only the file's existence is checked; what is written into
    /// it is never read back.
    /// </summary>
    private static string FlagFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PadWin", "skip-apple-prereq.txt");

    private static bool Suppressed => File.Exists(FlagFile);

    /// <summary>
    /// The flag file probe runs before the service query. Any exception from either check or from
    /// the dialog is swallowed, so startup carries on without a prompt.
    /// </summary>
    public static void GateOnStartup()
    {
        try
        {
            if (Suppressed) return;
            if (IosUsbBridge.IsServiceInstalled()) return;
            ShowDialog();
        }
        catch { /* never hold up startup on UI */ }
    }

    /// <summary>
    /// Returns true as soon as either launch succeeds, which only means a process was started. For
    /// example, with no handler for the store scheme, Process.Start throws, the failure is logged,
    /// and the web page of the same branch is tried.
    /// </summary>
    public static bool OpenStore()
    {
        // Both targets come from the same flag, so the fallback always names the same product as
        // the store link.
        var store = StorePrefix + (ITunes ? ITunesId : AppleDevicesId);
        var web = ITunes ? ITunesWeb : AppleDevicesWeb;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(store) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[apple] can't open {store}: {ex.Message}");
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(web) { UseShellExecute = true });
                return true;
            }
            catch (Exception e2)
            {
                Console.WriteLine($"[apple] can't open {web}: {e2.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// The flag is written whether the user chose OK or cancelled, and before the store opens. If
    /// writing it fails, the dialog simply appears again on the next start.
    /// </summary>
    private static void ShowDialog()
    {
        using var dialog = new PrereqDialog();
        var result = dialog.ShowDialog();
        if (dialog.DontRemind)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FlagFile)!);
                File.WriteAllText(FlagFile, "1");
            }
            catch { }
        }
        // Only OK opens the store; Cancel, Escape and closing the window all give a different
        // result. The bool from OpenStore is ignored here.
        if (result == DialogResult.OK) OpenStore();
    }

    private sealed class PrereqDialog : Form
    {
        private readonly ToggleSwitch _dontRemind;
        public bool DontRemind => _dontRemind.Checked;

        public PrereqDialog()
        {
            Text = Strings.UI_b999e1e981b3;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            // Automatic form scaling is off, and every size and position below comes from Theme.Px
            // instead.
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.Body;
            BackColor = Theme.Bg;
            ForeColor = Theme.TextPrimary;
            // Lets this form's OnKeyDown see Escape even while a child control such as a button
            // has focus.
            KeyPreview = true;

            // m is the margin, w is the content width and y is the running top edge. textX moves
            // right only when the icon tile is drawn.
            var m = Theme.Px(this, 24);
            var w = Theme.Px(this, 440);
            var y = m;
            var textX = m;

            if (Theme.HasIconFont)
            {
                var mark = new Panel
                {
                    Size = new Size(Theme.Px(this, 40), Theme.Px(this, 40)),
                    Location = new Point(m, y),
                    BackColor = Theme.Bg,
                };
                mark.Paint += (_, e) =>
                {
                    // The half-pixel inset and the one-pixel shrink keep the rounded outline
                    // inside the panel's bounds.
                    Theme.FillRounded(e.Graphics, new RectangleF(0.5f, 0.5f, mark.Width - 1, mark.Height - 1), Theme.Px(this, 10), Theme.AccentSoft);
                    using var font = Theme.Icon(16f);
                    using var brush = new SolidBrush(Theme.Accent);
                    using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    e.Graphics.DrawString("\uE88E", font, brush,
                        new RectangleF(0, 0, mark.Width, mark.Height), format);
                };
                Controls.Add(mark);
                // The 52 is the 40 of the tile plus a 12 gap.
                textX = m + Theme.Px(this, 52);
            }

            Controls.Add(new Label
            {
                Text = Strings.UI_92b4b9e0a0b7,
                Font = Theme.Subtitle,
                ForeColor = Theme.TextPrimary,
                AutoSize = true,
                MaximumSize = new Size(w - (textX - m), 0),
                Location = new Point(textX, y + Theme.Px(this, 6)),
                BackColor = Theme.Bg,
            });
            // This is a fixed step rather than the title's measured height.
            y += Theme.Px(this, 56);

            var body = new Label
            {
                Text = DialogBody,
                Font = Theme.Body,
                ForeColor = Theme.TextSecondary,
                AutoSize = true,
                MaximumSize = new Size(w, 0),
                Location = new Point(m, y),
                BackColor = Theme.Bg,
            };
            Controls.Add(body);
            // PreferredHeight is used so that a long body text pushes the toggle and buttons down.
            y += body.PreferredHeight + Theme.Px(this, 18);

            _dontRemind = new ToggleSwitch
            {
                Text = Strings.UI_a037cd8a1de7,
                Size = new Size(w, Theme.Px(this, 28)),
                Location = new Point(m, y),
            };
            Controls.Add(_dontRemind);
            y += Theme.Px(this, 44);

            var ok = new FluentButton { Text = GetButton, Primary = true, Size = new Size(Theme.Px(this, 170), Theme.Px(this, 34)) };
            var cancel = new FluentButton { Text = Strings.UI_7c0d948a875f, Size = new Size(Theme.Px(this, 160), Theme.Px(this, 34)) };
            // The buttons are right-aligned. Where Px returns its input, ok.Left is 24 + 440 - 170
            // = 294 and cancel.Left is 294 - 8 - 160 = 126.
            ok.Location = new Point(m + w - ok.Width, y);
            cancel.Location = new Point(ok.Left - Theme.Px(this, 8) - cancel.Width, y);
            ok.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
            cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(ok);
            Controls.Add(cancel);

            y += Theme.Px(this, 34) + m;
            // Where Px returns its input, the client width is 440 + 2 × 24 = 488.
            ClientSize = new Size(w + m * 2, y);
            // With OK focused, pressing Enter activates it.
            ok.Select();
        }

        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.ApplyChrome(this, false); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape closes the dialog exactly as the cancel button does, and DontRemind is still
            // read afterwards.
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            base.OnKeyDown(e);
        }
    }
}
