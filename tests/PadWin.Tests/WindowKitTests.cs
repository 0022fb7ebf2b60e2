/*
 * Opens the app's windows and dialogs and works them through their own event handlers, raised by
 * reflection or PerformClick, rather than by setting their results. Opened finds a window shown by
 * a static Open method among the open forms, and All walks the control tree to reach buttons,
 * switches, boxes and labels. The tests cover closing each window by Cancel or Escape, the quality
 * segments, the start-with-Windows switch, the action type drop-down, the duplicate dialog's Save
 * rule, and how Theme reacts to registry changes. TempData keeps the data folders in a temporary
 * folder.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PadWin.Tests;

// The windows, driven the way the user drives them: clicks and keys reach the controls' own
// handlers. They run under xvfb-run (make test).
public class WindowKitTests : TempData
{
    /// <summary>
    /// A controller built with no arguments, unlike the settings-file controller in ServerTests.
    /// </summary>
    static ServerController Server() => new();

    /// <summary>
    /// Protected handlers such as OnClick and OnKeyDown are invoked by name, so the control reacts
    /// exactly as to real input.
    /// </summary>
    static void Raise(Control c, string handler, EventArgs e) =>
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [e]);
    static void Click(Control c) => Raise(c, "OnClick", EventArgs.Empty);
    static void KeyDown(Control c, Keys k) => Raise(c, "OnKeyDown", new KeyEventArgs(k));

    /// <summary>
    /// Depth-first, each parent before its children; Single on the result therefore demands exactly
    /// one match in the whole tree.
    /// </summary>
    static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Array.Empty<T>()).Concat(All<T>(c)));

    /// <summary>
    /// The static Open methods return nothing, so the form is looked up afterwards; Single fails if
    /// none, or more than one, of that type is open.
    /// </summary>
    static Form Opened<T>(Action open) where T : Form
    {
        open();
        return Application.OpenForms.OfType<T>().Single();
    }

    /// <summary>
    /// Each name picks a branch of the switch below; "key" falls into the default branch.
    /// </summary>
    public static TheoryData<string> Windows => ["settings", "setup", "prereq", "duplicate", "shortcut", "action", "key"];

    [Theory, MemberData(nameof(Windows))]
    public void EveryWindowOpensAndCancelOrEscapeClosesIt(string window)
    {
        // The prerequisite dialog is a private type nested in ApplePrereq, so it is created by
        // reflection instead of through the startup gate.
        Form form = window switch
        {
            "settings" => Opened<SettingsForm>(() => SettingsForm.Open(Server())),
            "setup" => Opened<SetupForm>(() => SetupForm.Open(Server())),
            "prereq" => (Form)Activator.CreateInstance(typeof(ApplePrereq).GetNestedType("PrereqDialog", BindingFlags.NonPublic)!)!,
            "duplicate" => new DuplicateDialog("Sketch", [], [], 1f),
            "shortcut" => new ShortcutDialog("Shortcut", null, s => s, 0, 1f),
            "action" => new ActionDialog("Action", null, null, s => s, 0, 1f),
            _ => new KeyDialog("Key", null, ["Tools"], 0, s => s, 0, 1f),
        };
        form.Show();
        // DoEvents lets the shown form handle its pending messages before its visibility is
        // checked.
        Application.DoEvents();
        Assert.True(form.Visible);

        // The edit dialogs by their Cancel button (in the shortcut dialog Escape is a key to record).
        if (form is EditDialog)
            All<FluentButton>(form).Single(b => b.Text == Strings.Common_Cancel).PerformClick();
        else
            KeyDown(form, Keys.Escape);
        // A form shown modelessly is disposed when it closes, so IsDisposed proves the close went
        // through.
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void QualitySegmentsShowTheSelectedLevel()
    {
        ServerController server = Server();
        Form form = Opened<SettingsForm>(() => SettingsForm.Open(server));
        try
        {
            Dictionary<ServerController.Quality, string> names = new()
            {
                [ServerController.Quality.Retina] = Strings.Tray_QualityRetina,
                [ServerController.Quality.Balanced] = Strings.Tray_QualityBalanced,
                [ServerController.Quality.Performance] = Strings.UI_442aded87a55,
            };
            string[] Selected() => [.. All<FluentButton>(form).Where(b => b.Selected).Select(b => b.Text)];
            // Exactly one segment is selected, and it is the one for the current quality.
            Assert.Equal([names[server.CurrentQuality]], Selected());

            // Any quality other than the current one, so the click really changes the setting.
            ServerController.Quality other = names.Keys.First(q => q != server.CurrentQuality);
            All<FluentButton>(form).Single(b => b.Text == names[other]).PerformClick();
            Assert.Equal(other, server.CurrentQuality);
            Assert.Equal([names[other]], Selected());
        }
        finally { form.Close(); }
    }

    [Fact]
    public void StartupSwitchSavesItsSettingOnClickAndSpace()
    {
        // The real start-with-Windows setting is changed, so its first value is kept and restored
        // in the finally block.
        bool before = StartupLauncher.IsEnabled;
        Form form = Opened<SettingsForm>(() => SettingsForm.Open(Server()));
        try
        {
            ToggleSwitch startup = All<ToggleSwitch>(form).Single(t => t.Text == Strings.UI_e44b6e5c479d);
            Click(startup);
            Assert.Equal(!before, StartupLauncher.IsEnabled);
            // Space is handled on key-up, and a second toggle puts the setting back to its first
            // value.
            Raise(startup, "OnKeyUp", new KeyEventArgs(Keys.Space));
            Assert.Equal(before, StartupLauncher.IsEnabled);
        }
        finally
        {
            form.Close();
            StartupLauncher.SetEnabled(before);
        }
    }

    [Fact]
    public void ChoosingATypeShowsThatTypesRows()
    {
        using ActionDialog dialog = new("Action", null, null, s => s, 0, 1f);
        dialog.Show();
        FluentDropDown type = All<FluentDropDown>(dialog).Single(d => d.AccessibleName == Strings.KeyEditor_Does);
        TextBox text = All<TextBox>(dialog).Single();
        // A new action dialog starts on the shortcut type, with the shortcut box shown and the
        // text box hidden.
        Assert.Equal(ProfileActions.TypeShortcut, type.SelectedValue);
        Assert.True(All<ShortcutBox>(dialog).Single().Visible);
        Assert.False(text.Visible);

        // Down steps through the offered types, as the list does, until text is chosen.
        for (int i = 0; i < type.Options.Count && type.SelectedValue != ProfileActions.TypeText; i++)
            KeyDown(type, Keys.Down);
        Assert.True(text.Visible);
        Assert.False(All<ShortcutBox>(dialog).Single().Visible);

        text.Text = "hello";
        // Typing into the text box alone makes the dialog's action equal to a text action with the
        // same words.
        Assert.Equal(ProfileActions.Text("hello").ToJsonString(), dialog.Action!.ToJsonString());
    }

    [Fact]
    public void SaveStaysOffWhileTheProblemLineSaysWhy()
    {
        using DuplicateDialog dialog = new("Sketch", [new("Paint", "mspaint.exe")], [], 1f);
        dialog.Show();
        FluentButton save = All<FluentButton>(dialog).Single(b => b.Text == Strings.Duplicate_Button);
        Label problem = All<Label>(dialog).Single(l => l.Text == Strings.Duplicate_NeedApp);
        Assert.False(save.Enabled);
        Assert.True(problem.Visible);

        All<TextBox>(dialog).Single().Text = "krita.exe";
        Assert.True(save.Enabled);
        Assert.False(problem.Visible);
        save.PerformClick();
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        // The target pairs the app key for "krita.exe" with the name "krita", the file name
        // without its extension.
        Assert.Equal((WindowsApps.AppKeyFor("krita.exe"), "krita"), dialog.Target);
    }

    [Fact]
    public void ThemeFollowsWindowsDarkModeAndTextSize()
    {
        const string personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        const string accessibility = @"Software\Microsoft\Accessibility";
        using RegistryKey theme = Registry.CurrentUser.CreateSubKey(personalize);
        using RegistryKey text = Registry.CurrentUser.CreateSubKey(accessibility);
        // The current values are kept, with null meaning absent, so the finally block can restore
        // or delete them.
        object? light = theme.GetValue("AppsUseLightTheme"), scale = text.GetValue("TextScaleFactor");
        int changes = 0;
        void Count() => changes++;
        Theme.Changed += Count;
        try
        {
            // The light-theme flag is written as the opposite of the current mode, so the next
            // Reload has to flip it.
            theme.SetValue("AppsUseLightTheme", Theme.IsDark ? 1 : 0, RegistryValueKind.DWord);
            text.SetValue("TextScaleFactor", 150, RegistryValueKind.DWord);
            bool wasDark = Theme.IsDark;
            Color bg = Theme.Bg;
            Theme.Reload();
            // A text scale of 150 is read as 1.5, and the one Reload that saw changes raised
            // Changed once.
            Assert.Equal((!wasDark, 1.5f, 1), (Theme.IsDark, Theme.TextScale, changes));
            Assert.NotEqual(bg, Theme.Bg);
            // Reloading with nothing changed raises no further change.
            Theme.Reload();
            Assert.Equal(1, changes);
        }
        finally
        {
            Theme.Changed -= Count;
            if (light is null) theme.DeleteValue("AppsUseLightTheme", false); else theme.SetValue("AppsUseLightTheme", light);
            if (scale is null) text.DeleteValue("TextScaleFactor", false); else text.SetValue("TextScaleFactor", scale);
            // After the old values are back, Reload brings Theme in line with them for later
            // tests.
            Theme.Reload();
        }
    }
}
