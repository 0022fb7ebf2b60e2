/*
 * Lists the profiles in a left-hand ListBox built by ProfileEntry.List from the store's snapshot,
 * and rebuilds a right-hand stack of sections, hints and rows for the chosen one. Each row's
 * button opens a dialog. On OK the handler changes a ProfileDraft made from the stored profile and
 * Save upserts it, keeping the store's refusal message if there is one. LoadList then re-reads the
 * store and rebuilds, so the view shows what the store holds after the write. _entries and the
 * list's items share indexes, and _loading keeps a selection made in code from rebuilding twice or
 * clearing the refusal.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PadWin;

/// <summary>
/// The profiles: every profile in effect on the left, the chosen one's gestures, pen, fallbacks
/// and quick keys on the right. Each change is written through the store at once, so it is in
/// the profiles file; a refused write shows the store's reason.
/// </summary>
public sealed class ProfilesForm : Form
{
    /// <summary>
    /// At most one live window; a disposed one counts as absent.
    /// </summary>
    private static ProfilesForm? _open;

    /// <summary>
    /// Opens the profiles window, or brings the one already open to the front.
    /// </summary>
    public static void Open(ProfileStore store)
    {
        // A modeless form is disposed when it closes, so this check lets a new window open after
        // the old one is closed.
        if (_open is { IsDisposed: false })
        {
            _open.Activate();
            return;
        }
        _open = new ProfilesForm(store);
        _open.Show();
    }

    /// <summary>The fallback shortcuts a profile keeps, by kind, in the core's names.</summary>
    private static readonly (string Kind, string Label)[] FallbackKinds =
    [
        ("zoomIn", Strings.Fallbacks_ZoomIn), ("zoomOut", Strings.Fallbacks_ZoomOut),
        ("rotateLeft", Strings.Fallbacks_RotateLeft), ("rotateRight", Strings.Fallbacks_RotateRight),
        ("redo", Strings.Fallbacks_Redo),
    ];

    private readonly ProfileStore _store;
    private readonly ListBox _list = new();
    private readonly Panel _detail = new();
    private readonly FlowLayoutPanel _stack;
    private readonly Font _body = Theme.Scaled(Theme.Body, Theme.TextScale);
    private readonly Font _caption = Theme.Scaled(Theme.Caption, Theme.TextScale);
    private readonly Font _subtitle = Theme.Scaled(Theme.Subtitle, Theme.TextScale);
    // The layout the shortcut recorders read keys on: the user's current input language.
    private readonly nint _hkl = InputLanguage.CurrentInputLanguage.Handle;
    /// <summary>
    /// Assigned in the constructor because it reads the instance field _hkl; a name that
    /// KeyNames.Named can't resolve is shown as it stands.
    /// </summary>
    private readonly Func<string, string> _namedLabel;
    /// <summary>
    /// Index i here is item i of _list; Chosen and LoadList depend on that.
    /// </summary>
    private IReadOnlyList<ProfileEntry> _entries = [];
    /// <summary>
    /// Replaced by ShowProfile on every rebuild; unset while no profile is chosen.
    /// </summary>
    private ProfileDraft _draft = null!;
    // Why the last write was refused, shown until the next one.
    private string? _refused;
    private bool _loading;

    private int Inner => Theme.Px(this, 460);

    private ProfilesForm(ProfileStore store)
    {
        _store = store;
        _namedLabel = n => KeyNames.Named(n, _hkl) ?? n;
        Text = Strings.Profiles_WindowTitle;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        Font = _body;
        BackColor = Theme.Bg;
        ForeColor = Theme.TextPrimary;
        // Lets Escape reach OnKeyDown and close the window whichever child has focus.
        KeyPreview = true;

        int pad = Theme.Px(this, 24);
        // The list's width, the detail column, padding on both sides and a scroll bar's width, so
        // a vertical scroll bar in _detail doesn't cover the rows.
        ClientSize = new Size(Theme.Px(this, 240) + Inner + 2 * pad + SystemInformation.VerticalScrollBarWidth,
            Theme.Px(this, 640));

        _list.Dock = DockStyle.Left;
        _list.Width = Theme.Px(this, 240);
        _list.IntegralHeight = false;
        _list.BorderStyle = BorderStyle.None;
        _list.BackColor = Theme.Card;
        _list.ForeColor = Theme.TextPrimary;
        _list.Font = _body;
        _list.AccessibleName = Strings.Profiles_Apps;
        _list.SelectedIndexChanged += (_, _) =>
        {
            if (_loading) return;
            // Picking another profile by hand drops the last refusal message.
            _refused = null;
            ShowProfile();
        };

        _detail.Dock = DockStyle.Fill;
        _detail.AutoScroll = true;
        _detail.BackColor = Theme.Bg;
        _stack = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location = new Point(pad, pad),
            BackColor = Theme.Bg,
        };
        // The Fill panel goes in before the Left-docked list, so the list takes its strip first
        // and the detail fills what remains.
        _detail.Controls.Add(_stack);
        Controls.Add(_detail);
        Controls.Add(_list);

        // Selects the first row, if there is one, and builds the right side.
        LoadList(null);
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

    private ProfileEntry? Chosen => _list.SelectedIndex >= 0 ? _entries[_list.SelectedIndex] : null;

    /// <summary>
    /// Re-reads the rows from the store and chooses the one for <paramref name="appKey"/>, else
    /// the one chosen before, else the first.
    /// </summary>
    private void LoadList(string? appKey)
    {
        // Read before Items.Clear, which clears the selection, so that the previous choice can be
        // found again.
        string? before = Chosen?.Profile.AppKey;
        _entries = ProfileEntry.List(_store.Snapshot(), _store.User, k => PresetLibrary.Lookup(k) != null);
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (ProfileEntry e in _entries)
            _list.Items.Add(NameOf(e) + "  ·  " + OriginText(e.Origin));
        _list.EndUpdate();
        int at = _entries.ToList().FindIndex(e => e.Profile.AppKey == appKey);
        if (at < 0) at = _entries.ToList().FindIndex(e => e.Profile.AppKey == before);
        // Setting SelectedIndex raises SelectedIndexChanged. With _loading set, the handler
        // neither rebuilds nor clears _refused, so a refusal that Save just recorded survives to
        // be shown, and ShowProfile runs only once, below.
        _loading = true;
        // With no match the first row is picked; an empty list gives -1, which leaves Chosen null
        // and the right side empty.
        _list.SelectedIndex = at >= 0 ? at : _entries.Count > 0 ? 0 : -1;
        _loading = false;
        // Rebuilt whether or not the index moved: the profile itself may have changed.
        ShowProfile();
    }

    private static string NameOf(ProfileEntry e) => e.IsEveryOtherApp ? Strings.Profiles_EveryOtherApp : e.Profile.Name;

    private static string OriginText(ProfileOrigin o) => o switch
    {
        ProfileOrigin.BuiltIn => Strings.Profiles_OriginBuiltIn,
        ProfileOrigin.EditedPreset => Strings.Profiles_OriginEdited,
        _ => Strings.Profiles_OriginCustom,
    };

    /// <summary>
    /// Rebuilds the right side for the chosen profile from what the store holds now.
    /// </summary>
    private void ShowProfile()
    {
        _stack.SuspendLayout();
        _stack.Controls.Clear();
        if (Chosen is { } entry)
        {
            Profile profile = entry.Profile;
            // A fresh draft from the stored profile, so each dialog edits what the store holds now
            // and a refused edit doesn't linger in the draft.
            _draft = new ProfileDraft(profile);
            Section(NameOf(entry));
            Hint(entry.IsEveryOtherApp ? Strings.Profiles_CoversEveryOtherApp
                : Localization.Format(Strings.Profiles_Covers, string.Join(", ", ProfileNames.WindowsKeysFirst(profile))));
            Hint(entry.Origin switch
            {
                ProfileOrigin.BuiltIn => Strings.Profiles_BuiltInNote,
                ProfileOrigin.EditedPreset => Strings.Profiles_EditedNote,
                _ => Strings.Profiles_CustomNote,
            });

            FlowLayoutPanel bar = new() { AutoSize = true, BackColor = Theme.Bg, Margin = new Padding(0, Theme.Px(this, 8), 0, 0) };
            bar.Controls.Add(Button("duplicate", Strings.Profiles_Duplicate, Strings.Profiles_Duplicate, () => Duplicate(entry)));
            // Reset and Delete appear only when the entry allows them.
            if (entry.CanReset)
                bar.Controls.Add(Button("reset", Strings.Profiles_Reset, Strings.Profiles_Reset,
                    () => Remove(entry, Strings.Profiles_ResetConfirm)));
            if (entry.CanDelete)
                bar.Controls.Add(Button("delete", Strings.Profiles_Delete, Strings.Profiles_Delete,
                    () => Remove(entry, Strings.Profiles_DeleteConfirm)));
            _stack.Controls.Add(bar);
            if (_refused != null) Hint(_refused, Theme.Warning).Name = "refused";

            Section(Strings.Profiles_TabGestures);
            foreach (string slot in ActionSlots.Gestures) SlotRow(slot);
            Section(Strings.Profiles_TabPen);
            foreach (string slot in ActionSlots.Pen) SlotRow(slot);

            Section(Strings.Profiles_TabFallbacks);
            Hint(Strings.Fallbacks_Help);
            foreach (var (kind, label) in FallbackKinds)
            {
                // A stored shortcut deconstructs into key and modifiers and is shown through
                // _namedLabel; a kind with no fallback shows Strings.Fallbacks_None.
                string shown = _draft.Fallback(kind) is var (key, modifiers)
                    ? ShortcutText.Shortcut(key, modifiers, _namedLabel) : Strings.Fallbacks_None;
                Row("fallback:" + kind, label, shown, Strings.Profiles_Change, () => EditFallback(kind, label));
            }

            Section(Strings.Profiles_TabQuickKeys);
            Hint(Strings.Profiles_QuickKeysNote);
            IReadOnlyList<string> groups = _draft.Groups;
            for (int g = 0; g < groups.Count; g++)
            {
                Hint(groups[g].Length > 0 ? groups[g] : Strings.KeyEditor_UnnamedGroup);
                IReadOnlyList<ProfileDraft.KeyRef> keys = _draft.Keys(g);
                for (int k = 0; k < keys.Count; k++)
                {
                    ProfileDraft.KeyRef key = keys[k];
                    // A copy made for each iteration: the lambda below would otherwise capture g,
                    // which the for loop shares across iterations and leaves at groups.Count.
                    int group = g;
                    // Names run key:group:index, so key:0:1 is the second key of the first group.
                    Row($"key:{g}:{k}", key.Name, ActionText.Describe(key.Action ?? ProfileActions.None(), _namedLabel),
                        Strings.Profiles_EditKey, () => EditKey(key, group));
                }
            }
            // Also true when there are no groups at all, so the note shows in that case too.
            if (Enumerable.Range(0, groups.Count).All(g => _draft.Keys(g).Count == 0))
                Hint(Strings.Profiles_NoKeys);
            // A new key passes group 0 to the dialog.
            FluentButton add = Button("addKey", Strings.Profiles_AddKey, Strings.Profiles_AddKey, () => EditKey(null, 0));
            // The bottom margin keeps the window's padding below the last row when scrolled down.
            add.Margin = new Padding(0, Theme.Px(this, 8), 0, Theme.Px(this, 24));
            _stack.Controls.Add(add);
        }
        _stack.ResumeLayout();
    }

    // ---- Edits: each opens its dialog, changes the draft, and writes it ----------------

    private void EditSlot(string slot, string label)
    {
        using ActionDialog dialog = new(label, _draft.Slot(slot), ActionSlots.Default(slot), _namedLabel, _hkl, Theme.TextScale);
        // Cancel leaves both the draft and the store as they were.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // A null Action removes the slot's own entry, giving the slot back to its default.
        _draft.SetSlot(slot, dialog.Action);
        Save(_draft);
    }

    private void EditFallback(string kind, string label)
    {
        using ShortcutDialog dialog = new(label, _draft.Fallback(kind), _namedLabel, _hkl, Theme.TextScale);
        // OK without a recorded key changes nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Key is not { } key) return;
        _draft.SetFallback(kind, key, dialog.Modifiers);
        Save(_draft);
    }

    private void EditKey(ProfileDraft.KeyRef? key, int group)
    {
        using KeyDialog dialog = new(key == null ? Strings.KeyEditor_AddTitle : Strings.KeyEditor_EditTitle,
            key, _draft.Groups, group, _namedLabel, _hkl, Theme.TextScale);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // A GroupIndex of -1 makes a new group named NewGroupName and puts the key there.
        _draft.PutKey(key, dialog.GroupIndex, dialog.NewGroupName, dialog.KeyName, dialog.Action, dialog.KeyColor, dialog.Repeat);
        Save(_draft);
    }

    private void Duplicate(ProfileEntry entry)
    {
        using DuplicateDialog dialog = new(NameOf(entry), WindowsApps.Running(), new Dictionary<string, Image>(), Theme.TextScale);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Target is not var (appKey, name)) return;
        // Only the user's own profile for that app is lost; a preset stays to reset back to.
        if (_store.User.Any(p => p.AppKey == appKey) && !Confirm(Localization.Format(Strings.Duplicate_ReplaceConfirm, name)))
            return;
        // Built from the entry's stored profile rather than from _draft, and aimed at the picked
        // app before it is written.
        ProfileDraft copy = new(entry.Profile);
        copy.Retarget(appKey, name);
        // Passing appKey makes LoadList select the new copy rather than the source row.
        Save(copy, appKey);
    }

    // Reset and Delete both remove the user's profile; Reset's preset then shows through again.
    private void Remove(ProfileEntry entry, string question)
    {
        if (!Confirm(Localization.Format(question, NameOf(entry)))) return;
        // LoadList(null) then keeps the same app's row if one remains, as after a reset where the
        // preset shows through again; otherwise it picks the first row.
        _store.Delete(entry.Profile.AppKey);
        _refused = null;
        LoadList(null);
    }

    private bool Confirm(string question) =>
        MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    private void Save(ProfileDraft draft, string? appKey = null)
    {
        UpsertOutcome outcome = _store.Upsert(draft.ToJson());
        // Any result other than Accepted records the store's reason, or the result's name when the
        // store gives none.
        _refused = outcome.Result == UpsertResult.Accepted ? null
            : Localization.Format(Strings.Profiles_SaveRefused, outcome.Reason ?? outcome.Result.ToString());
        // A null appKey keeps the row that was chosen before.
        LoadList(appKey);
    }

    // ---- Rows -------------------------------------------------------------------------

    private void SlotRow(string slot)
    {
        string label = SlotLabel(slot);
        // Shows the profile's own action for the slot, or the slot's default when it has none.
        Row("slot:" + slot, label, ActionText.Describe(_draft.Slot(slot) ?? ActionSlots.Default(slot), _namedLabel),
            Strings.Profiles_Change, () => EditSlot(slot, label));
    }

    /// <summary>
    /// A slot with no label here is shown by its own name.
    /// </summary>
    private static string SlotLabel(string slot) => slot switch
    {
        "tap2" => Strings.Slot_Tap2,
        "tap3" => Strings.Slot_Tap3,
        "tap4" => Strings.Slot_Tap4,
        "fingerPen1" => Strings.Slot_FingerPen1,
        "fingerPen2" => Strings.Slot_FingerPen2,
        "fingerPen3" => Strings.Slot_FingerPen3,
        "doubleTap" => Strings.Slot_DoubleTap,
        "squeeze" => Strings.Slot_Squeeze,
        "lowerButton" => Strings.Slot_LowerButton,
        "upperButton" => Strings.Slot_UpperButton,
        "eraserEnd" => Strings.Slot_EraserEnd,
        _ => slot,
    };

    private void Section(string title)
    {
        // The first control in the stack gets no top margin; each later section gets Px(this, 18)
        // above it.
        _stack.Controls.Add(new Label
        {
            Text = title,
            Font = _subtitle,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Margin = new Padding(0, _stack.Controls.Count == 0 ? 0 : Theme.Px(this, 18), 0, Theme.Px(this, 6)),
            BackColor = Theme.Bg,
        });
    }

    /// <summary>
    /// Wraps at Inner width, and returns the label so a caller can name or otherwise adjust it.
    /// </summary>
    private Label Hint(string text, Color? color = null)
    {
        Label l = new()
        {
            Text = text,
            Font = _caption,
            ForeColor = color ?? Theme.TextSecondary,
            AutoSize = true,
            MaximumSize = new Size(Inner, 0),
            Margin = new Padding(0, Theme.Px(this, 2), 0, Theme.Px(this, 4)),
            BackColor = Theme.Bg,
        };
        _stack.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// What it is, what it does now, and the button that changes it. The control names
    /// ("slot:tap2", "fallback:redo", "key:0:1") say which row is which whatever the language.
    /// </summary>
    private void Row(string name, string label, string shown, string button, Action click)
    {
        int h = Theme.Px(this, 32);
        // Its accessible name adds the row's label, since several rows share one button text.
        FluentButton b = Button(name, button, Localization.Format(Strings.Profiles_ChangeNamed, label), click);
        int lw = Theme.Px(this, 150);
        FlowLayoutPanel row = new()
        {
            AutoSize = true,
            WrapContents = false,
            BackColor = Theme.Bg,
            Margin = new Padding(0, 0, 0, Theme.Px(this, 2)),
        };
        row.Controls.Add(new Label { Text = label, Font = _body, ForeColor = Theme.TextPrimary, AutoSize = false, AutoEllipsis = true,
            Size = new Size(lw, h), TextAlign = ContentAlignment.MiddleLeft, BackColor = Theme.Bg, Margin = new Padding(0) });
        // Fills what remains of Inner after the first label, the button and the button's left
        // margin. If Inner is 460, lw is 150, the button is 90 and the gap is 8, it gets 212, and
        // longer text ends in an ellipsis.
        row.Controls.Add(new Label { Text = shown, Font = _body, ForeColor = Theme.TextSecondary, AutoSize = false, AutoEllipsis = true,
            Size = new Size(Inner - lw - b.Width - Theme.Px(this, 8), h), TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Theme.Bg, Margin = new Padding(0) });
        b.Margin = new Padding(Theme.Px(this, 8), 0, 0, 0);
        row.Controls.Add(b);
        _stack.Controls.Add(row);
    }

    private FluentButton Button(string name, string text, string accessible, Action click)
    {
        // Px(this, 90) wide, or the text's measured width plus Px(this, 32) when that is more.
        FluentButton b = new()
        {
            Name = name,
            Text = text,
            Font = _body,
            AccessibleName = accessible,
            Size = new Size(Math.Max(Theme.Px(this, 90), TextRenderer.MeasureText(text, _body).Width + Theme.Px(this, 32)),
                Theme.Px(this, 32)),
            Margin = new Padding(0, 0, Theme.Px(this, 8), 0),
        };
        b.Click += (_, _) => click();
        return b;
    }
}
