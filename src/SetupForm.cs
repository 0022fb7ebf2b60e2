using System.Globalization;

namespace PadWin;

/// <summary>Cards listing whether each tool/driver/setting is set up. Reopening
/// this after running a Fix is the retry.</summary>
public sealed partial class SetupForm : Form
{
    static SetupForm? _open;

    /// <summary>Whether the Setup screen has opened since install. The flag records it, not
    /// the close, so raising the frame mid-setup does not open it again.</summary>
    public static bool FirstRun => !File.Exists(ShownFlag);

    readonly ServerController _server;
    /// <summary>
    /// The timer ticks on the UI thread; each tick only starts a background probe.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 3000 };
    readonly FlowLayoutPanel _stack;
    readonly float _textScale = Theme.TextScale;
    /// <summary>
    /// The width is scaled by the form's DPI, so every width derived from Inner follows the monitor
    /// the window is on.
    /// </summary>
    int Inner => Theme.Px(this, 600);
    static string ShownFlag => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "PadWin", "setup-shown.txt");

    /// <summary>Cached so ticking every three seconds cannot run every process spawn again.</summary>
    IReadOnlyList<SetupStatus> _items = [];
    string _shown = "";
    bool _probing;
    string? _note;
    /// <summary>Our download task, so the moment it ends can be noticed instead of polled for.</summary>
    Task<AdbDownloadResult>? _watchedDownload;

    /// <summary>
    /// One static client serves every download. Its five-minute timeout applies to each request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static void Open(ServerController server)
    {
        // Only one Setup window exists at a time. A closed form is disposed, so the next Open
        // builds a fresh one.
        if (_open is { IsDisposed: false })
        {
            _open.Activate();
            return;
        }

        _open = new SetupForm(server);
        _open.Show();

        // The flag is written after the form is shown, and any IO failure is swallowed. If writing
        // fails, FirstRun stays true and Setup opens again on the next run.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ShownFlag)!);
            File.WriteAllText(ShownFlag, "1");
        }
        catch { }
    }

    SetupForm(ServerController server)
    {
        _server = server;
        Text = Strings.Setup_WindowTitle;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        Font = Theme.Scaled(Theme.Body, _textScale);
        BackColor = Theme.Bg;
        ForeColor = Theme.TextPrimary;
        KeyPreview = true;
        ShowIcon = true;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        Fluent.ApplyDirection(this);

        _stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Theme.Bg, Location = new(Theme.Px(this, 28), Theme.Px(this, 24)) };
        Controls.Add(_stack);

        _items = Placeholder();
        Populate();

        Theme.Changed += OnTheme;
        _server.OnStateChanged += OnServer;
        _timer.Tick += (_, _) => Recheck();
        // Theme.Changed is static and the server outlives this form, so both handlers are removed
        // on close; otherwise a closed form would keep receiving callbacks.
        FormClosed += (_, _) =>
        {
            _timer.Dispose();
            Theme.Changed -= OnTheme;
            _server.OnStateChanged -= OnServer;
        };
        Shown += (_, _) =>
        {
            // A download started on the Settings page outlives both these forms, so the progress
            // is picked up here and its end found through the task, not a clock.
            var running = AdbDownload.Job.Running;
            if (running is not null)
                Watch(running);

            Recheck();
            _timer.Start();
        };
    }

    void OnTheme()
    {
        try
        {
            BeginInvoke(new Action(() =>
            {
                BackColor = Theme.Bg;
                _stack.BackColor = Theme.Bg;
                Theme.ApplyChrome(this, false);
                // A theme change alters no status, so the fingerprint would match and Populate
                // would skip the repaint in the new colours.
                _shown = "";
                Populate();
            }));
        }
        catch { }
    }

    void OnServer()
    {
        // Server events can arrive from other threads. BeginInvoke throws once the handle is gone,
        // which the catch absorbs.
        if (IsDisposed) return;

        try
        {
            BeginInvoke(Recheck);
        }
        catch { }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyChrome(this, false);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) Close();
        base.OnKeyDown(e);
    }

    /// <summary>Every health-check label is "Checking…" until the first probe finishes.</summary>
    static IReadOnlyList<SetupStatus> Placeholder() =>
        [.. SetupRules.Items(OsFeatures.Current).Select(i => new SetupStatus(i, CheckState.Checking, SetupMessage.Checking, SetupAction.None, []))];

    /// <summary>Each probe spawns processes, so the three-second tick runs them off the UI
    /// thread and applies the result back on it. One in flight at a time.</summary>
    void Recheck()
    {
        // Ticks, server changes and finished actions all call Recheck, so calls that arrive while
        // a probe is running are dropped rather than queued.
        if (_probing || IsDisposed) return;
        _probing = true;

        _ = Task.Run(() =>
        {
            IReadOnlyList<SetupStatus>? items = null;
            try
            {
                items = SetupProbes.All(_server);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[setup] check failed: {e.Message}");
            }

            try
            {
                BeginInvoke(new Action(() =>
                {
                    // _probing is cleared on the UI thread, where Recheck reads it, so two probes
                    // never overlap. If the marshal itself throws, the catch below clears it
                    // instead, so the flag never stays stuck.
                    _probing = false;
                    // A failed probe leaves items null. The previous cards then stay on screen
                    // instead of being blanked or going back to "Checking…".
                    if (items is null || IsDisposed) return;
                    _items = items;

                    // The Network result is the push's whole source. Taking it from Report
                    // rather than a constructed status keeps one decision about what to tell
                    // the developer, and the push and this card can never disagree.
                    var network = items.FirstOrDefault(i => i.Item == SetupItem.Network);
                    // Report is called only when the probe produced a Network item.
                    if (network is not null) NetworkWatch.Report(network);

                    Populate();
                }));
            }
            catch { _probing = false; }
        });
    }

    void Populate()
    {
        // The fingerprint covers the message and args, not just the state: a Fix that leaves
        // a card Attention while the text changes "Enable it in Settings" to "Active but
        // blocking iPhone" keeps the same state, and a state-only key never repaints it.
        var fingerprint = string.Join("|", _items.Select(i => $"{i.State}:{i.Message}:{string.Join(",", i.Args)}"))
                          + $"|{_note}|{AdbDownload.Job.IsRunning}";

        // Probing launches processes, so the three-second tick is run off the UI thread. Nothing
        // changed, so rebuilding would only move the caret somewhere the user did not choose.
        if (fingerprint == _shown) return;
        _shown = fingerprint;

        // Rebuilding disposes every button in the panel, and Windows refuses to hand
        // focus away from a control that is going, so the caret must be captured first.
        var held = (ActiveControl as FluentButton)?.Tag as SetupItem?;

        _stack.SuspendLayout();
        // The list is copied first, because disposing a child removes it from the collection being
        // enumerated.
        foreach (var c in _stack.Controls.Cast<Control>().ToList())
            c.Dispose();
        // Clear runs after the disposals in case any control was not removed by its own disposal.
        _stack.Controls.Clear();

        AddHeader(SetupRules.Overall(_items));
        foreach (var item in _items)
            AddItem(item);

        if (_note is not null)
            _stack.Controls.Add(new Label
            {
                Text = _note,
                Font = Theme.Scaled(Theme.Caption, _textScale),
                ForeColor = _note == Strings.Setup_AdbInstalled ? Theme.Success : Theme.Warning,
                AutoSize = true,
                MaximumSize = new(Inner, 0),
                BackColor = Theme.Bg,
                Margin = new(0, Theme.Px(this, 8), 0, 0),
            });

        AddFooter();
        _stack.ResumeLayout();

        var pad = Theme.Px(this, 28);
        var screen = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
        // The height follows the content but stops 40 scaled pixels short of the working area.
        // AutoScroll is switched on only when the content is taller than that.
        ClientSize = new(Inner + 2 * pad, Math.Min(_stack.PreferredSize.Height + 2 * Theme.Px(this, 24), screen.Height - Theme.Px(this, 40)));
        AutoScroll = _stack.PreferredSize.Height + 2 * Theme.Px(this, 24) > ClientSize.Height;
        if (IsHandleCreated)
        {
            // Sizing around the two ends of the scale it may have been moved off without
            // bringing it back, behind the taskbar where the header is out of reach.
            var (x, y) = WindowPlacement.KeepInside((Left, Top, Width, Height), (screen.X, screen.Y, screen.Width, screen.Height));
            // The window is moved only when KeepInside returns a different point, so an unchanged
            // window gets no needless Location set.
            if (x != Left || y != Top) Location = new(x, y);
        }

        // This finds the button by the "action-" + item name given when it was built, so focus
        // returns to the same card's action after the rebuild.
        if (held is { } focused &&
            _stack.Controls.Find("action-" + focused, true).FirstOrDefault() is { } restored)
            restored.Focus();
    }

    void AddHeader(CheckState overall)
    {
        var row = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 1, AutoSize = true,
            BackColor = Theme.Bg, Margin = new(0, 0, 0, Theme.Px(this, 14)),
        };
        row.ColumnStyles.Add(new(SizeType.Absolute, Theme.Px(this, 76)));
        row.ColumnStyles.Add(new(SizeType.AutoSize));

        var sz = Theme.Px(this, 60);
        var badge = new Panel
        {
            Size = new(sz, sz), BackColor = Theme.Bg, Margin = new(0),
            AccessibleRole = AccessibleRole.Graphic, AccessibleName = "PadWin",
        };
        badge.Paint += (_, e) =>
        {
            var g = e.Graphics;
            // The half-pixel inset and one-pixel smaller size keep the rounded outline inside the
            // panel's bounds.
            Theme.FillRounded(g, new(0.5f, 0.5f, sz - 1, sz - 1), Theme.Px(this, 15), Theme.Accent);
            // Without the icon font, only the accent tile is drawn.
            if (!Theme.HasIconFont) return;

            using var f = Theme.Icon(20);
            using var brush = new SolidBrush(Theme.OnAccent);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString("\uE70A", f, brush, new RectangleF(0, 0, sz, sz), format);
        };
        row.Controls.Add(badge, 0, 0);

        var text = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Theme.Bg, Margin = new(0) };
        var problem = overall == CheckState.Problem;
        text.Controls.Add(Fluent.Text(problem ? Strings.Setup_TitleProblem : Strings.Setup_TitleReady, Theme.Scaled(Theme.Title, _textScale), Theme.TextPrimary, Inner - Theme.Px(this, 76), Theme.Bg));
        var sub = Fluent.Text(problem ? Strings.Setup_SubtitleProblem
                      : overall == CheckState.Attention ? Strings.Setup_SubtitleAttention
                      : Strings.Setup_SubtitleReady,
            Theme.Scaled(Theme.Body, _textScale), Theme.TextSecondary, Inner - Theme.Px(this, 76), Theme.Bg);
        sub.Margin = new(0, Theme.Px(this, 4), 0, 0);
        text.Controls.Add(sub);
        row.Controls.Add(text, 1, 0);

        _stack.Controls.Add(row);
    }

    void AddItem(SetupStatus s)
    {
        // The dark theme uses a stronger tint, 0.16 against 0.08 for a Problem, so the card still
        // stands out from the background.
        var field = s.State switch
        {
            CheckState.Problem => Theme.Blend(Theme.Card, StatusMark.ColorOf(CheckState.Problem), Theme.IsDark ? 0.16f : 0.08f),
            CheckState.Attention => Theme.Blend(Theme.Card, StatusMark.ColorOf(CheckState.Attention), Theme.IsDark ? 0.10f : 0.07f),
            _ => Theme.Card,
        };

        var pad = Theme.Px(this, 14);
        // A fixed width and the text widths derive from it, which keeps the line breaks
        // stable whether the window is taking them measured or just created.
        var cardWidth = Inner - 2 * pad;
        var card = new Card
        {
            BackColor = field, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new(Inner, 0), MaximumSize = new(Inner, 0),
            Margin = new(0, 0, 0, Theme.Px(this, 8)),
            Padding = new(0, 0, pad, Theme.Px(this, 12)),
        };

        var row = new TableLayoutPanel
        {
            ColumnCount = 3, RowCount = 1, AutoSize = true,
            BackColor = field, Margin = new(0), Location = new(pad, Theme.Px(this, 12)),
            MinimumSize = new(cardWidth, 0), MaximumSize = new(cardWidth, 0),
        };
        var markW = Theme.Px(this, 40);
        row.ColumnStyles.Add(new(SizeType.Absolute, markW));
        row.ColumnStyles.Add(new(SizeType.Percent, 100));
        row.ColumnStyles.Add(new(SizeType.AutoSize));

        var mark = new StatusMark
        {
            State = s.State, Size = new(Theme.Px(this, 28), Theme.Px(this, 28)),
            Margin = new(0, Theme.Px(this, 2), 0, 0), AccessibleName = StateName(s.State),
        };
        row.Controls.Add(mark, 0, 0);

        // When the card has a button, 170 scaled pixels are reserved for it, so the text wraps
        // before reaching the button column.
        var textWidth = cardWidth - markW - (s.Action != SetupAction.None ? Theme.Px(this, 170) : 0);
        var text = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = field, Margin = new(0) };
        var titleControl = Fluent.Text(Title(s.Item), Theme.Scaled(Theme.BodyStrong, _textScale), Theme.TextPrimary, textWidth, field);
        titleControl.AccessibleName = Title(s.Item) + ". " + StateName(s.State);
        text.Controls.Add(titleControl);
        var msg = Fluent.Text(Message(s), Theme.Scaled(Theme.Caption, _textScale),
            s.State == CheckState.Problem ? Theme.TextPrimary : Theme.TextSecondary, textWidth, field);
        msg.Margin = new(0, Theme.Px(this, 3), 0, 0);
        text.Controls.Add(msg);

        // An Attention network names what it found, because the reason is not always
        // "No rule": a disabled rule groups as Active, and a group policy can store one
        // outside the firewall's working set, both shown as Off in the user's own console.
        if (s.Item == SetupItem.Network && s.Args.Length >= 2)
        {
            var found = Fluent.Text(
                Localization.Format(Strings.Setup_NetworkCaption, s.Args[0].Length > 0 ? s.Args[0] : Strings.Setup_NetworkUnnamed, Category(s.Args[1])),
                Theme.Scaled(Theme.Caption, _textScale), Theme.TextTertiary, textWidth, field);
            found.Margin = new(0, Theme.Px(this, 3), 0, 0);
            text.Controls.Add(found);
        }
        row.Controls.Add(text, 1, 0);

        if (s.Action != SetupAction.None)
        {
            // Downloading is hundreds of megabytes, so the button carries it: a second
            // click, restarting the engine or reopening Settings must not start a second
            // download or throw the user back to the first page, and a window that reads
            // "Get Platform Tools" mid-download says nothing went wrong.
            var downloading = s.Action == SetupAction.DownloadAdb && AdbDownload.Job.IsRunning;
            var label = downloading ? Strings.Setup_AdbDownloading : ActionLabel(s.Action);

            var font = Theme.Scaled(Theme.Body, _textScale);
            var btn = new FluentButton
            {
                Text = label,
                Primary = s.State == CheckState.Problem,
                Font = font,
                Tag = s.Item,
                Name = "action-" + s.Item,
                Size = new(System.Windows.Forms.TextRenderer.MeasureText(label, font).Width + Theme.Px(this, 32),
                           (int)font.GetHeight(Theme.Px(this, 96)) + Theme.Px(this, 16)),
                Margin = new(Theme.Px(this, 10), 0, 0, 0),
                Anchor = AnchorStyles.Top,
                AccessibleName = label,
                AccessibleDescription = Title(s.Item),
                AccessibleRole = AccessibleRole.PushButton,
            };
            // The action is copied into a local so the click handler keeps this card's action
            // after s goes out of scope.
            var action = s.Action;
            // The fingerprint includes whether the download is running, so this card is rebuilt
            // and re-enabled when the download ends.
            btn.Enabled = !downloading;
            btn.Click += (_, _) => Run(action);
            row.Controls.Add(btn, 2, 0);
        }

        card.Controls.Add(row);
        _stack.Controls.Add(card);
    }

    void AddFooter()
    {
        var row = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 1, AutoSize = true,
            BackColor = Theme.Bg, Margin = new(0, Theme.Px(this, 10), 0, 0), MinimumSize = new(Inner, 0),
        };
        row.ColumnStyles.Add(new(SizeType.Percent, 100));
        row.ColumnStyles.Add(new(SizeType.AutoSize));

        var left = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Theme.Bg, Margin = new(0) };
        var cap = Theme.Scaled(Theme.Caption, _textScale);
        // Saying this lets somebody who expected one step explain where the rest went.
        var languageText = Localization.Override is { } chosen
            ? Localization.Format(Strings.Setup_LanguageChosen, chosen.NativeName)
            : Localization.Format(Strings.Setup_LanguageFollowsWindows, CultureInfo.CurrentUICulture.NativeName);
        left.Controls.Add(Fluent.Text(languageText, cap, Theme.TextTertiary, Inner - Theme.Px(this, 140), Theme.Bg));

        var guide = new LinkLabel { Text = Strings.Setup_Guide, Font = cap, AutoSize = true, BackColor = Theme.Bg, LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentHover, LinkBehavior = LinkBehavior.HoverUnderline, Margin = new(0, Theme.Px(this, 4), 0, 0) };
        guide.LinkClicked += (_, _) => SetupProbes.Open("https://vendor.example/apps/pad/setup");
        left.Controls.Add(guide);
        row.Controls.Add(left, 0, 0);

        var font = Theme.Scaled(Theme.Body, _textScale);
        var done = new FluentButton
        {
            Text = Strings.Setup_Done,
            Primary = SetupRules.Overall(_items) != CheckState.Problem,
            Font = font,
            Size = new(Math.Max(Theme.Px(this, 96), System.Windows.Forms.TextRenderer.MeasureText(Strings.Setup_Done, font).Width + Theme.Px(this, 32)),
                       (int)font.GetHeight(Theme.Px(this, 96)) + Theme.Px(this, 16)),
            AccessibleName = Strings.Setup_Done, AccessibleRole = AccessibleRole.PushButton,
            Margin = new(0),
        };
        done.Click += (_, _) => Close();
        row.Controls.Add(done, 1, 0);

        _stack.Controls.Add(row);
    }

    void Run(SetupAction action)
    {
        _note = null;
        var opened = action switch
        {
            SetupAction.FixFirewall => FixFirewall(),
            SetupAction.FixFirewallAndNetwork => FixFirewall() && (!_fixed || SetupProbes.Open(SetupProbes.NetworkSettings)),
            SetupAction.DownloadAdb => DownloadAdb(),
            SetupAction.OpenNetworkSettings => SetupProbes.Open(SetupProbes.NetworkSettings),
            SetupAction.OpenFirewallSettings => SetupProbes.Open(SetupProbes.FirewallSettings),
            SetupAction.OpenDriverUpdates => SetupProbes.Open(SetupProbes.DriverUpdates),
            SetupAction.GetAppleDevices => OpenStore(),
            SetupAction.GetITunes => OpenStore(),
            SetupAction.OpenPenSettings => SetupProbes.Open(SetupProbes.PenSettings),
            SetupAction.OpenAndroidHelp => SetupProbes.Open("https://vendor.example/apps/pad/setup#android-usb"),
            SetupAction.OpenDownload => SetupProbes.Open("https://vendor.example/pad"),
            _ => true,
        };

        // A more specific note set by the action itself, such as Declined, is kept and not
        // overwritten.
        if (!opened && _note is null)
            _note = Strings.Setup_OpenFailed;

        // Clearing the fingerprint forces a repaint even when the new note matches the old one.
        // For example, a second failed open would otherwise show nothing new.
        _shown = "";
        Populate();
        Recheck();
    }

    bool _fixed;

    bool FixFirewall()
    {
        // The probe judges the rule's match fields, not an Allow Apps entry, so a user who
        // still declines Windows' consent prompt must hear that the rule was not written.
        _fixed = SetupProbes.FixFirewall();
        if (!_fixed)
            _note = Strings.Setup_FixDeclined;
        // This always returns true. A declined rule is reported through _note, and Run's
        // open-failed fallback only applies when no note is set.
        return true;
    }

    /// <summary>Asks, then downloads and verifies Google's Platform Tools. Writing fetched
    /// code into a folder that PATH picks up is not something to start without being asked.
    /// The button carries the wait, so nothing dims and the space next to it stays free.</summary>
    bool DownloadAdb()
    {
        // A click while a download is running does nothing. Returning true keeps the open-failed
        // note from appearing.
        if (AdbDownload.Job.IsRunning)
            return true;

        // The platform-tools licence is Google's, not the app's, and "Get Platform Tools" does
        // not say so, so the terms are named before anything is fetched.
        var ask = Localization.Format(Strings.Adb_DownloadBody,
            AdbPin.Version, AdbPin.LicenseUrl);
        // Cancel also returns true, because declining the download is not a failure to report.
        if (MessageBox.Show(this, ask, Strings.Adb_DownloadTitle,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            return true;

        // The same folder the Libraries page writes to, so a bundle fetched from either
        // place is the one both of them stop offering.
        var dest = AdbLocator.DownloadDir(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData));
        // The field is copied to a local for the background lambda, which may still run after this
        // form is gone.
        var server = _server;

        // One task for the app, not one per form. Starting it from the Settings page instead
        // would hide this window behind the download's own progress, which then reads as a
        // page that did nothing.
        var task = AdbDownload.Job.Run(async () =>
        {
            Console.WriteLine($"[usb] downloading adb {AdbPin.Version} into {dest}");
            AdbDownloadResult result;
            try
            {
                result = await AdbDownload.FetchAsync(Http,
                    AdbPin.Url,
                    AdbPin.Sha256, dest).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[usb] adb download failed: {e.Message}");
                result = AdbDownloadResult.NetworkFailed;
            }

            // Installed is the whole step, so it is asked of the locator rather than trusted
            // from the download alone: the platform-tools folder may already have been here.
            var found = result == AdbDownloadResult.Installed && server.RescanAdb();
            Console.WriteLine($"[usb] adb download: {result}{(found ? ", adb found" : "")}");
            // A download that reports Installed while the locator still finds no adb is shown as a
            // write failure, so the user is never told it worked when nothing usable is on disk.
            return result == AdbDownloadResult.Installed && !found ? AdbDownloadResult.WriteFailed : result;
        }, out _);

        Watch(task);
        return true;
    }

    /// <summary>Reports a finished download. Read from the task rather than remembered at the
    /// call site, because verification takes long enough that the window may be closed or the
    /// Settings page opened again before it ends.</summary>
    void Watch(Task<AdbDownloadResult> download)
    {
        // Shown can call Watch with the same task DownloadAdb already watches. Without this check
        // a second continuation would be attached, and the end of one download would be reported
        // and repainted twice.
        if (ReferenceEquals(_watchedDownload, download)) return;
        _watchedDownload = download;

        download.ContinueWith(t =>
        {
            // A faulted or cancelled task has no Result to read, so it is reported as a network
            // failure rather than letting t.Result throw inside the continuation.
            var result = t.IsCompletedSuccessfully ? t.Result : AdbDownloadResult.NetworkFailed;
            // The continuation runs on a pool thread. Checking here avoids marshalling to a form
            // that has already closed; the check inside the callback covers a close that happens
            // in between.
            if (IsDisposed) return;

            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) return;

                    // Each failure is a different fix, so one sentence never stands in
                    // for all of them.
                    _note = result switch
                    {
                        AdbDownloadResult.Installed => Strings.Setup_AdbInstalled,
                        AdbDownloadResult.WriteFailed => Strings.Setup_AdbWriteFailed,
                        AdbDownloadResult.ChecksumMismatch => Strings.Setup_AdbChecksumFailed,
                        _ => Strings.Setup_AdbNetworkFailed,
                    };
                    _shown = "";
                    Populate();
                    Recheck();
                }));
            }
            // The window can close between the check and the marshal; there is nothing to update then.
            catch (InvalidOperationException) { }
        }, TaskScheduler.Default);
    }

    static bool OpenStore() => ApplePrereq.OpenStore();

    static string Title(SetupItem item) => item switch
    {
        SetupItem.Network => Strings.Setup_Network_Title,
        SetupItem.DotNet => Strings.Setup_DotNet_Title,
        SetupItem.InputCore => Strings.Setup_Core_Title,
        SetupItem.Encoder => Strings.Setup_Encoder_Title,
        SetupItem.AppleUsb => Strings.Setup_Apple_Title,
        SetupItem.WindowsInk => Strings.Setup_Ink_Title,
        _ => Strings.Setup_Android_Title,
    };

    /// <summary>What the status mark means, spelled out, since the three states differ mostly in
    /// shape. Read through the mark's accessible name.</summary>
    static string StateName(CheckState s) => s switch
    {
        CheckState.Ok => Strings.Setup_StateOk,
        CheckState.Attention => Strings.Setup_StateAttention,
        CheckState.Problem => Strings.Setup_StateProblem,
        CheckState.Info => Strings.Setup_StateInfo,
        _ => Strings.Setup_StateChecking,
    };

    /// <summary>The firewall's own word for where a rule applies, Windows' language.</summary>
    static string Category(string category) => category switch
    {
        "Private" => Strings.Setup_CategoryPrivate,
        "Domain" => Strings.Setup_CategoryDomain,
        _ => Strings.Setup_CategoryPublic,
    };

    static string ActionLabel(SetupAction a) => a switch
    {
        SetupAction.FixFirewall or SetupAction.FixFirewallAndNetwork => Strings.Setup_Fix,
        SetupAction.DownloadAdb => Strings.Setup_GetAdb,
        SetupAction.GetAppleDevices => Strings.Setup_GetAppleDevices,
        SetupAction.GetITunes => Strings.Setup_GetITunes,
        SetupAction.OpenDriverUpdates => Strings.Setup_CheckDrivers,
        SetupAction.OpenAndroidHelp => Strings.Setup_ShowHow,
        SetupAction.OpenDownload => Strings.Setup_Download,
        _ => Strings.Setup_OpenSettings,
    };

    static string Message(SetupStatus s)
    {
        // A message with fewer arguments than its format expects receives empty strings rather
        // than throwing.
        string Arg(int i) => i < s.Args.Length ? s.Args[i] : "";

        return s.Message switch
        {
            SetupMessage.NetworkAllowed => Strings.Setup_NetworkAllowed,
            SetupMessage.NetworkFirewallOff => Strings.Setup_NetworkFirewallOff,
            SetupMessage.NetworkBlocked => Strings.Setup_NetworkBlocked,
            SetupMessage.NetworkNoRule => Strings.Setup_NetworkNoRule,
            SetupMessage.NetworkPublic => Strings.Setup_NetworkPublic,
            SetupMessage.NetworkBlockedPublic => Strings.Setup_NetworkBlockedPublic,
            SetupMessage.NetworkNone => Strings.Setup_NetworkNone,
            SetupMessage.NetworkUnknown => Strings.Setup_NetworkUnknown,
            SetupMessage.DotNetOk => Localization.Format(Strings.Setup_DotNetOk, Arg(0), Arg(1)),
            SetupMessage.DotNetEmulated => Localization.Format(Strings.Setup_DotNetEmulated, Arg(0)),
            SetupMessage.InputCoreOk => Localization.Format(Strings.Setup_CoreOk, Arg(0), Arg(1), Arg(2)),
            SetupMessage.EncoderHardware => Localization.Format(Strings.Setup_EncoderHardware, EncoderName(Arg(0))),
            SetupMessage.EncoderSoftware => Strings.Setup_EncoderSoftware,
            SetupMessage.AppleReady => Strings.Setup_AppleReady,
            SetupMessage.AppleMissing => Strings.Setup_AppleMissing,
            SetupMessage.AppleMissingITunes => Strings.Setup_AppleMissingITunes,
            SetupMessage.InkHandwritingOn => Strings.Setup_InkOn,
            SetupMessage.InkHandwritingOff => Strings.Setup_InkOff,
            SetupMessage.InkUnknown => Strings.Setup_InkUnknown,
            SetupMessage.AndroidConnected => Localization.Format(Strings.Setup_AndroidConnected, Arg(0)),
            SetupMessage.AndroidUnauthorized => Localization.Format(Strings.Setup_AndroidUnauthorized, Arg(0)),
            SetupMessage.AndroidOffline => Localization.Format(Strings.Setup_AndroidOffline, Arg(0)),
            SetupMessage.AndroidNone => Strings.Setup_AndroidNone,
            SetupMessage.AndroidNoAdb => Strings.Setup_AndroidNoAdb,
            SetupMessage.AndroidDebuggingOff => Localization.Format(Strings.Setup_AndroidDebuggingOff, Arg(0)),
            SetupMessage.AndroidNoDriver => Localization.Format(Strings.Setup_AndroidNoDriver, Arg(0)),
            _ => Strings.Setup_Checking,
        };
    }

    /// <summary>
    /// Encoder names not in this table are shown as the raw encoder identifier.
    /// </summary>
    static string EncoderName(string ffmpeg) => ffmpeg switch
    {
        "h264_nvenc" => "NVIDIA NVENC",
        "h264_qsv" => "Intel Quick Sync",
        "h264_amf" => "AMD AMF",
        "h264_mf" => "Media Foundation",
        _ => ffmpeg,
    };
}
