/*
 * Builds a top-down panel that edits one action. The kind dropdown decides, through Arrange, which
 * of the shortcut recorder, modifier switches, text box, mouse-button dropdown and pad dropdown
 * are visible. The four switches serve two kinds: for a shortcut they mirror the recorder's
 * modifiers, and for a hold they keep their own value in _holdMods, with _syncing stopping
 * programmatic updates from being written back. Every edit raises Changed, so the host can re-read
 * Problem, which names what is missing, and Result, which builds the action JSON, or null for the
 * default choice.
 */
using System.Text.Json.Nodes;

namespace PadWin;

// The action picker: which kind, the shortcut capturer, the modifier checkboxes, the
// mouse button, the text box. It appears inside Action… and Key…, so it lives once.
// "\0default" is the choice that means "no override".
internal sealed class ActionEditor : FlowLayoutPanel
{
  /// <summary>
  /// The constructor offers this value only when a default action is given, and Result turns it
  /// into null.
  /// </summary>
  public const string DefaultChoice = "\0default";

  // hkl is the full keyboard layout handle; the shortcut recorder reads the layout from it.
  public ActionEditor(
    JsonObject? action,
    JsonObject? defaultAction,
    Func<string, string> namedLabel,
    nint hkl,
    Font font,
    int width,
    Control scale)
  {
    _original = action;
    _width = width;
    _scale = scale;
    FlowDirection = FlowDirection.TopDown;
    WrapContents = false;
    AutoSize = true;
    BackColor = Theme.Bg;
    Margin = new Padding(0);
    Font = font;

    // The default entry, when present, goes first, ahead of the vocabulary's types.
    List<FluentDropDown.Option> options = [];
    if (defaultAction != null)
      options.Add(new(DefaultChoice, Localization.Format(Strings.Action_Default, ActionText.Describe(defaultAction, namedLabel))));
    foreach (string t in CoreConstants.Vocabulary("actionType"))
      options.Add(new(t, ActionText.Type(t)));

    _type.Options = options;
    _type.Font = font;
    _type.Size = new(width, Row(font));
    _type.AccessibleName = Strings.KeyEditor_Does;
    string stored = ProfileActions.Type(action);
    // With no action, the selection is the default choice if one exists, or else a shortcut;
    // otherwise it is the stored type.
    _type.SelectedValue = action == null
      ? defaultAction != null ? DefaultChoice : ProfileActions.TypeShortcut
      : stored;
    // An action the list doesn't offer is still shown honestly instead of silently
    // becoming something else.
    if (_type.SelectedValue != null && options.All(c => c.Value != _type.SelectedValue))
      _type.Options = options.Append(new(_type.SelectedValue, ActionText.Type(_type.SelectedValue))).ToList();
    // Arrange runs before Changed, so listeners see the rows for the new kind already shown or
    // hidden.
    _type.SelectionChanged += (_, _) => { Arrange(); Changed?.Invoke(this, EventArgs.Empty); };
    // This adds the caption and the dropdown, so they sit above the rows added later.
    AddLabeled(Strings.KeyEditor_Does, _type);

    _shortcut = new(namedLabel, hkl)
    {
      Font = font,
      Size = new(width, Row(font)),
      Margin = new(0, Theme.Px(scale, 8), 0, 0),
    };
    // The recorder is loaded only when the stored action yields a Windows key and modifiers.
    if (ProfileActions.ShortcutOf(action, Host.Windows) is var (key, mods))
    {
      _shortcut.Key = key;
      _shortcut.Modifiers = mods;
    }
    // When the recorder changes, the switches are reloaded from its modifiers to stay in step.
    _shortcut.Changed += (_, _) => { SyncMods(); Changed?.Invoke(this, EventArgs.Empty); };

    // A held action is just modifiers with nothing to press — share the four switches.
    int held = stored == ProfileActions.TypeHold ? ProfileActions.Int(action, "modifiers") ?? 0 : _shortcut.Modifiers;
    // Hold modifiers start from the stored action only for a hold; otherwise they start at 0.
    _holdMods = stored == ProfileActions.TypeHold ? held : 0;
    string[] names = [ShortcutText.Modifiers(8), ShortcutText.Modifiers(4),
      ShortcutText.Modifiers(1), ShortcutText.Modifiers(16)];
    _modRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
      BackColor = Theme.Bg, Margin = new(0, Theme.Px(scale, 6), 0, 0), WrapContents = true,
      MaximumSize = new(width, 0) };
    // Each switch is 60 scaled pixels wider than its label text.
    _mods = [.. names.Select((n, i) =>
    {
      ToggleSwitch b = new() { Text = n, Font = font, AccessibleName = n, AccessibleRole = AccessibleRole.CheckButton,
        Size = new(Theme.Px(scale, 60) + TextRenderer.MeasureText(n, font).Width, Row(font)),
        Margin = new(0, 0, Theme.Px(scale, 10), 0) };
      _modRow.Controls.Add(b);
      return b;
    })];
    // The switches are loaded before their handlers are attached, so this first load raises no
    // Changed.
    SetMods(held);
    // Each toggle writes the switches back into the recorder or the hold value, then notifies the
    // host.
    foreach (ToggleSwitch b in _mods) b.CheckedChanged += (_, _) => { ModsChanged(); Changed?.Invoke(this, EventArgs.Empty); };

    Fluent.StyleInput(_text);
    _text.Font = font;
    _text.Width = width;
    _text.Margin = new(0, Theme.Px(scale, 8), 0, 0);
    _text.AccessibleName = Strings.KeyEditor_Text;
    _text.Text = stored == ProfileActions.TypeText ? ProfileActions.Str(action, "text") ?? "" : "";
    _text.TextChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

    _button.Options = [.. CoreConstants.Vocabulary("mouseButton").Select(b => new FluentDropDown.Option(b, ActionText.Button(b)))];
    _button.Font = font;
    _button.Size = new(width, Row(font));
    _button.Margin = new(0, Theme.Px(scale, 8), 0, 0);
    _button.AccessibleName = Strings.ActionType_Click;
    _button.SelectedValue = ProfileActions.Str(action, "button") ?? "right";
    _button.SelectionChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

    _pad.Options = [.. CoreConstants.Vocabulary("padAction").Select(p => new FluentDropDown.Option(p, ActionText.Pad(p)))];
    _pad.Font = font;
    _pad.Size = new(width, Row(font));
    _pad.Margin = new(0, Theme.Px(scale, 8), 0, 0);
    _pad.AccessibleName = Strings.ActionType_Pad;
    _pad.SelectedValue = ProfileActions.Str(action, "pad") ?? "undo";
    _pad.SelectionChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);

    _hint = Fluent.Text("", Theme.Caption, Theme.TextTertiary, width, Theme.Bg);
    _hint.Margin = new(0, Theme.Px(scale, 6), 0, 0);

    Controls.AddRange([_shortcut, _modRow, _text, _button, _pad, _hint]);
    Arrange();
  }

  /// <summary>
  /// Row height is the font line height, rounded up, plus 16 unscaled pixels; for example, 15.2
  /// becomes 16 + 16 = 32.
  /// </summary>
  private static int Row(Font f) => (int)Math.Ceiling(f.GetHeight()) + 16;

  private void AddLabeled(string label, Control c)
  {
    Controls.Add(Fluent.Text(label, Font, Theme.TextSecondary, _width, Theme.Bg));
    c.Margin = new(0, Theme.Px(_scale, 4), 0, 0);
    Controls.Add(c);
  }

  private string Choice => _type.SelectedValue;

  private void Arrange()
  {
    string c = Choice;
    _shortcut.Visible = c == ProfileActions.TypeShortcut;
    _modRow.Visible = c == ProfileActions.TypeShortcut || c == ProfileActions.TypeHold;
    _text.Visible = c == ProfileActions.TypeText;
    _button.Visible = c == ProfileActions.TypeClick;
    _pad.Visible = c == ProfileActions.TypePad;
    // This reloads the switches from whichever value the new kind owns, so switching between
    // shortcut and hold shows each kind's own set.
    if (_mods != null)
      SetMods(c == ProfileActions.TypeHold ? _holdMods : _shortcut.Modifiers);
    _hint.Text = c == ProfileActions.TypeShortcut ? Strings.KeyEditor_ShortcutHint
      : c == ProfileActions.TypePad ? Strings.KeyEditor_PadHint
      : c == ProfileActions.TypeHold ? Strings.KeyEditor_HoldHint : "";
    _hint.Visible = _hint.Text.Length > 0;
  }

  private void SetMods(int stored)
  {
    // Setting Checked raises CheckedChanged, and ModsChanged returns early while this flag is set,
    // so loading the switches does not overwrite the source value.
    _syncing = true;
    // The first switch is on if either bit 8 or bit 2 is set; for example, stored 6 turns on the
    // first and second switches.
    _mods[0].Checked = (stored & 10) != 0;
    _mods[1].Checked = (stored & 4) != 0;
    _mods[2].Checked = (stored & 1) != 0;
    _mods[3].Checked = (stored & 16) != 0;
    _syncing = false;
  }

  // Rebuild the stored number from the switches: keep which side of Ctrl was already
  // there, default to the left one when the switch was just turned on.
  private int ModsFromSwitches(int previous) =>
    (_mods[0].Checked ? (previous & 10) is var m && m != 0 ? m : 8 : 0)
    | (_mods[1].Checked ? 4 : 0)
    | (_mods[2].Checked ? 1 : 0)
    | (_mods[3].Checked ? 16 : 0);

  private void SyncMods() => SetMods(_shortcut.Modifiers);

  private void ModsChanged()
  {
    if (_syncing) return;
    // Ctrl keeps its stored bit. With the switch on and a previous value of 2, the bit stays 2;
    // turned on from 0, it becomes 8.
    if (Choice == ProfileActions.TypeShortcut) _shortcut.Modifiers = ModsFromSwitches(_shortcut.Modifiers);
    else _holdMods = ModsFromSwitches(_holdMods);
  }

  // Apply enables on a valid action; null when that's done.
  public string? Problem =>
    Choice == ProfileActions.TypeShortcut && _shortcut.Key == null ? Strings.KeyEditor_NeedKey
    : Choice == ProfileActions.TypeText && _text.Text.Length == 0 ? Strings.KeyEditor_NeedText
    : Choice == ProfileActions.TypeHold && ModsFromSwitches(0) == 0 ? Strings.KeyEditor_NeedModifier : null;

  // The chosen action, or null to clear the override / take the profile default.
  // A shortcut carries over anything it had that this form doesn't edit — notes, a
  // command modifier — but switching kind starts it fresh.
  public JsonObject? Result()
  {
    string c = Choice;
    // Null tells the caller to drop the override and use the profile default.
    if (c == DefaultChoice) return null;
    if (c == ProfileActions.TypeShortcut && _shortcut.Key != null)
      return ProfileActions.ShortcutAction(_original, _shortcut.Key, _shortcut.Modifiers);
    // These kinds build a new object from the form alone, carrying nothing over from the original.
    if (c == ProfileActions.TypeText) return ProfileActions.Text(_text.Text);
    if (c == ProfileActions.TypeClick) return ProfileActions.Click(_button.SelectedValue ?? "right");
    if (c == ProfileActions.TypeHold) return ProfileActions.Hold(ModsFromSwitches(_holdMods));
    if (c == ProfileActions.TypePad) return ProfileActions.Pad(_pad.SelectedValue ?? "undo");
    if (c == ProfileActions.TypeNone) return ProfileActions.None();
    // Any other choice returns a copy of the original, so the editor never hands out the object it
    // was given. That other choice includes a kept unlisted type, or a shortcut with no key.
    return (JsonObject?)_original?.DeepClone();
  }

  public event EventHandler? Changed;

  private readonly FluentDropDown _type = new();
  private readonly ShortcutBox _shortcut;
  private readonly ToggleSwitch[] _mods;          // Ctrl, Alt, Shift, Win
  private readonly Panel _modRow = null!;
  private readonly TextBox _text = new();
  private readonly FluentDropDown _button = new();
  private readonly FluentDropDown _pad = new();
  private readonly Label _hint = null!;
  private readonly int _width;
  /// <summary>
  /// The control whose scale Theme.Px uses for every margin and size.
  /// </summary>
  private readonly Control _scale;
  /// <summary>
  /// The original is read only, by ShortcutAction and the final copy in Result.
  /// </summary>
  private readonly JsonObject? _original;
  private bool _syncing;
  /// <summary>
  /// Modifiers for the hold kind, kept apart from the recorder's so that editing one kind leaves
  /// the other alone.
  /// </summary>
  private int _holdMods;
}
