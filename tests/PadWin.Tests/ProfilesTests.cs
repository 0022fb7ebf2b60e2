/*
 * Drives ProfilesForm through its real controls and checks what reaches the profiles file. Each
 * test builds a ProfileStore on its own temporary file and calls Open, which shows the window on
 * that store and selects a row. Click then presses a named button while a timer answers the modal
 * dialog the button opens. Results are read from a second store made by Restarted on the same
 * file, and from the list's row texts, which take the form "name  ·  origin".
 */
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;

namespace PadWin.Tests;

// The profiles window as a user drives it: click a row's button, answer the dialog that opens,
// then read the profiles file back through a new store, as after a restart.
public sealed class ProfilesTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per test instance keeps tests from sharing or overwriting one another's
    /// profiles file.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "padwin-profiles-" + Guid.NewGuid().ToString("N") + ".json");
    private readonly ProfileStore _store;
    /// <summary>
    /// Set by Open; null until a test opens the window, which is why Dispose and Rows use null
    /// checks or the null-forgiving operator.
    /// </summary>
    private ProfilesForm? _form;
    /// <summary>
    /// Kept only so Dispose can close the store that Restarted made; each call replaces the
    /// previous one.
    /// </summary>
    private ProfileStore? _restarted;

    public ProfilesTests() => _store = new ProfileStore(_file);

    /// <summary>
    /// The window and both stores are closed first, so they no longer hold the file when it is
    /// deleted.
    /// </summary>
    public void Dispose()
    {
        _form?.Dispose();
        _store.Dispose();
        _restarted?.Dispose();
        File.Delete(_file);
    }

    [Fact]
    public void SlotFallbackAndKeyEditsSurviveARestart()
    {
        Open("Krita");
        // The first drop-down in the slot dialog is its type choice; "none" is expected to come
        // back as the gesture's "type" after the restart.
        Click("slot:tap2", d => { Find<FluentDropDown>(d).First().SelectedValue = "none"; Save(d); });
        // Records "y" with HID code 28 and modifier mask 8 as the redo fallback's shortcut; only
        // the stored character is checked below.
        Click("fallback:redo", d => { Record(d, "y", 28, 8); Save(d); });
        Click("key:0:0", d => { Find<TextBox>(d).First().Text = "Pencil"; Save(d); });

        // Reading through a new store checks what was written to disk, not what the open store
        // holds in memory.
        JsonElement krita = Restarted().ForApp("org.kde.krita").Json;
        Assert.Equal("none", krita.GetProperty("gestures").GetProperty("tap2").GetProperty("type").GetString());
        Assert.Equal("y", krita.GetProperty("fallbacks").GetProperty("redo").GetProperty("key").GetProperty("char").GetString());
        Assert.Equal("Pencil", krita.GetProperty("groups")[0].GetProperty("keys")[0].GetProperty("name").GetString());
        // Any edit moves Krita's row from its built-in origin to the edited origin.
        Assert.Contains(Rows(), r => r.StartsWith("Krita") && r.EndsWith(Strings.Profiles_OriginEdited));
    }

    [Fact]
    public void DuplicateAimsACopyAtAnotherApp()
    {
        Open("Krita");
        // The duplicate dialog has a single text box for the target app; its confirm button
        // carries the Duplicate label instead of Save.
        Click("duplicate", d => { Find<TextBox>(d).Single().Text = "Paint.EXE"; Save(d, Strings.Duplicate_Button); });

        Profile copy = Assert.Single(Restarted().User);
        // Worked example: typing "Paint.EXE" is expected to give the app key "paint.exe" and the
        // display name "Paint".
        Assert.Equal(("paint.exe", "Paint"), (copy.AppKey, copy.Name));
        Assert.Empty(copy.Aliases);
        // The copy keeps Krita's key groups, so its first key is still "Brush".
        Assert.Equal("Brush", copy.Json.GetProperty("groups")[0].GetProperty("keys")[0].GetProperty("name").GetString());
        Assert.Contains("Paint  ·  " + Strings.Profiles_OriginCustom, Rows());
    }

    [Fact]
    public void ResetBringsBackTheBuiltInProfile()
    {
        Open("Krita");
        Click("slot:tap2", d => { Find<FluentDropDown>(d).First().SelectedValue = "none"; Save(d); });
        // The reset confirmation is answered with Yes by setting DialogResult, which ends the
        // modal loop.
        Click("reset", d => d.DialogResult = DialogResult.Yes);

        // Resetting removes the user copy, so the file holds no user profiles and Krita falls back
        // to its built-in row.
        Assert.Empty(Restarted().User);
        Assert.Contains("Krita  ·  " + Strings.Profiles_OriginBuiltIn, Rows());
    }

    [Fact]
    public void DeleteRemovesACustomProfile()
    {
        // A profile that exists only in the user store counts as custom, so the window offers
        // Delete for it and no Reset.
        _store.Upsert(JsonDocument.Parse("""{"appKey": "paint.exe", "name": "Paint"}""").RootElement);
        Open("Paint");
        Assert.Null(_form!.Controls.Find("reset", true).SingleOrDefault());
        Click("delete", d => d.DialogResult = DialogResult.Yes);

        Assert.Empty(Restarted().User);
        Assert.DoesNotContain(Rows(), r => r.StartsWith("Paint"));
    }

    [Fact]
    public void KeyDialogKeepsSaveOffWithItsReason()
    {
        Open("Every other app");
        Click("addKey", d =>
        {
            // Save has to be found by its text, because the dialog has other FluentButtons.
            Control save = Find<FluentButton>(d).Single(b => b.Text == Strings.Common_Save);
            Assert.False(save.Enabled);
            Assert.Contains(Find<Label>(d), l => l.Visible && l.Text == Strings.KeyEditor_NeedName);
            TextBox[] boxes = Find<TextBox>(d).ToArray();
            // By tree order, the first text box is the key's name and the second its group; with
            // both filled, the missing shortcut is what still keeps Save off.
            boxes[0].Text = "Brush";
            boxes[1].Text = "Tools";
            Assert.False(save.Enabled);
            Assert.Contains(Find<Label>(d), l => l.Visible && l.Text == Strings.KeyEditor_NeedKey);
            Save(d);   // refused: the dialog stays open until cancelled
            Assert.True(d.Visible);
            d.DialogResult = DialogResult.Cancel;
        });
        Assert.Empty(Restarted().User);
    }

    [Fact]
    public void ARefusedSaveSaysWhyAndKeepsTheStoredProfile()
    {
        // A tablet with its clock ahead wrote this one; an edit stamped now is older.
        _store.Upsert(JsonDocument.Parse("""{"appKey": "paint.exe", "name": "Paint", "updatedAt": "2999-01-01T00:00:00Z"}""").RootElement);
        // The stored profile is stamped far ahead, so the window's edit carries an earlier time
        // and the store turns the save down.
        Open("Paint");
        Click("slot:tap2", d => { Find<FluentDropDown>(d).First().SelectedValue = "none"; Save(d); });

        Label why = (Label)_form!.Controls.Find("refused", true).Single();
        // Dropping the placeholder leaves the message's fixed text, which the shown reason is
        // expected to begin with.
        Assert.StartsWith(Strings.Profiles_SaveRefused.Replace("{0}", ""), why.Text);
        // The refused edit left no tap2 gesture, so the file still holds the profile as it was
        // upserted.
        Assert.False(Restarted().ForApp("paint.exe").Json.GetProperty("gestures").TryGetProperty("tap2", out _));
    }

    // A new store on the same file, as the next start makes.
    private ProfileStore Restarted() => _restarted = new ProfileStore(_file);

    /// <summary>
    /// Opening goes through the static ProfilesForm.Open, which returns nothing, so the window is
    /// found among the open forms. If no row matches, FindIndex gives -1, which leaves the list
    /// with nothing selected.
    /// </summary>
    private void Open(string profile)
    {
        ProfilesForm.Open(_store);
        _form = Application.OpenForms.OfType<ProfilesForm>().Single();
        ListBox list = Find<ListBox>(_form).Single();
        list.SelectedIndex = Rows().FindIndex(r => r.StartsWith(profile + "  ·  "));
    }

    private List<string> Rows() => Find<ListBox>(_form!).Single().Items.Cast<object>().Select(o => o.ToString()!).ToList();

    // Click a button in the window; the modal window it opens is handed to answer.
    private void Click(string name, Action<Form> answer)
    {
        // The timer is started before the press because the press shows a modal dialog and blocks.
        // The dialog's own message loop keeps the timer ticking every 50 ms until a visible modal
        // form appears.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible) is not { } dialog) return;
            // Disposing the timer on the first hit makes the answer run once, even if it leaves
            // the dialog open.
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
        Press(_form!.Controls.Find(name, true).Single());
    }

    private static void Record(Form dialog, string c, int hid, int modifiers)
    {
        ShortcutBox box = Find<ShortcutBox>(dialog).Single();
        (box.Key, box.Modifiers) = (KeySpec.FromChar(c, hid), modifiers);
    }

    private static void Save(Form dialog, string? text = null) =>
        Press(Find<FluentButton>(dialog).Single(b => b.Text == (text ?? Strings.Common_Save)));

    /// <summary>
    /// Calls the protected OnClick, so any control can be pressed and its Click handlers run, not
    /// only controls that offer PerformClick.
    /// </summary>
    private static void Press(Control c) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [EventArgs.Empty]);

    /// <summary>
    /// Depth-first over the control tree, each parent before its children, so First means the first
    /// match in that order.
    /// </summary>
    private static IEnumerable<T> Find<T>(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => (x is T t ? new[] { t } : []).Concat(Find<T>(x)));
}
