using System.Text.Json.Nodes;

namespace PadWin;

// The shared chrome of every edit dialog: a fixed-width column, Save/Cancel, and a
// problem line that says why Save is off.
internal abstract class EditDialog : Form
{
  protected readonly FlowLayoutPanel Stack;
  protected readonly FluentButton SaveButton;
  protected readonly FluentButton DismissButton;
  protected readonly Label ProblemLabel;
  protected readonly Font BodyFont;
  protected readonly int Inner;

  protected EditDialog(string title, string saveText, float textScale)
  {
    Text = title;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = MinimizeBox = false;
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterParent;
    // Every size is already scaled through Theme.Px, so automatic form scaling would apply it a
    // second time.
    AutoScaleMode = AutoScaleMode.None;
    BodyFont = Theme.Scaled(Theme.Body, textScale);
    Font = BodyFont;
    BackColor = Theme.Bg;
    ForeColor = Theme.TextPrimary;
    // The form sees keys before the focused child does, which is how Escape reaches OnKeyDown from
    // any field.
    KeyPreview = true;
    Fluent.ApplyDirection(this);

    Inner = Theme.Px(this, 420);
    int pad = Theme.Px(this, 24);
    Stack = new()
    {
      FlowDirection = FlowDirection.TopDown,
      WrapContents = false,
      AutoSize = true,
      BackColor = Theme.Bg,
      Location = new(pad, pad),
    };
    Controls.Add(Stack);

    int rowH = (int)Math.Ceiling(BodyFont.GetHeight()) + Theme.Px(this, 16);
    // A button is at least 100 px wide, otherwise its text width plus 32 px of padding.
    int buttonW = Math.Max(Theme.Px(this, 100),
      TextRenderer.MeasureText(saveText, BodyFont).Width + Theme.Px(this, 32));
    SaveButton = new()
    {
      Text = saveText,
      Primary = true,
      Font = BodyFont,
      Size = new(buttonW, rowH),
      AccessibleName = saveText,
      AccessibleRole = AccessibleRole.PushButton,
    };
    DismissButton = new()
    {
      Text = Strings.Common_Cancel,
      Font = BodyFont,
      Size = new(Math.Max(Theme.Px(this, 100),
        TextRenderer.MeasureText(Strings.Common_Cancel, BodyFont).Width + Theme.Px(this, 32)), rowH),
      AccessibleName = Strings.Common_Cancel,
      AccessibleRole = AccessibleRole.PushButton,
    };
    // Enabled may lag behind the fields, so Save recomputes the problem before closing.
    SaveButton.Click += (_, _) => { if (CanSave()) { DialogResult = DialogResult.OK; Close(); } };
    DismissButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

    // The problem label is created here but only added in Finish, after the subclass's rows.
    ProblemLabel = Fluent.Text("", Theme.Scaled(Theme.Caption, textScale), Theme.TextSecondary, Inner, Theme.Bg);
  }

  // Put the buttons under the subclass's rows and size the window to the content.
  protected void Finish()
  {
    // MinimumSize at the column width pushes the buttons to the column's right edge.
    FlowLayoutPanel bar = new()
    {
      FlowDirection = FlowDirection.RightToLeft,   // Save at the right edge, Cancel before it
      AutoSize = true,
      BackColor = Theme.Bg,
      MinimumSize = new(Inner, 0),
      Margin = new(0, Theme.Px(this, 16), 0, 0),
    };
    SaveButton.Margin = new(0);
    DismissButton.Margin = new(0, 0, Theme.Px(this, 8), 0);
    bar.Controls.Add(SaveButton);
    bar.Controls.Add(DismissButton);
    ProblemLabel.Margin = new(0, Theme.Px(this, 12), 0, 0);
    Stack.Controls.Add(ProblemLabel);
    Stack.Controls.Add(bar);

    // Re-fit whenever the column changes size — switching the action kind shows other rows.
    Stack.Layout += (_, _) => Fit();
    Fit();
    // The problem line and Save from what the fields already hold.
    RefreshProblem();
  }

  private void Fit()
  {
    int pad = Theme.Px(this, 24);   // the column sits at (pad, pad)
    // For example, at 100% scale a 420 px column with 24 px padding gives a width of 468.
    ClientSize = new(Inner + 2 * pad, Stack.PreferredSize.Height + 2 * pad);
  }

  // The Save gate and the problem line, recomputed whenever a field changes.
  protected abstract string? Problem();

  protected void RefreshProblem()
  {
    string? p = Problem();
    ProblemLabel.Text = p ?? "";
    ProblemLabel.Visible = p != null;
    SaveButton.Enabled = p == null;
    SaveButton.Invalidate();
  }

  // Save: re-check before closing.
  private bool CanSave()
  {
    RefreshProblem();
    return Problem() == null;
  }

  protected Label Caption(string text)
  {
    Label l = Fluent.Text(text, BodyFont, Theme.TextSecondary, Inner, Theme.Bg);
    // The first row sits flush with the top, and later rows get a 12 px gap.
    l.Margin = new(0, Stack.Controls.Count == 0 ? 0 : Theme.Px(this, 12), 0, 0);
    Stack.Controls.Add(l);
    return l;
  }

  protected int RowHeight => (int)Math.Ceiling(BodyFont.GetHeight()) + Theme.Px(this, 16);

  protected override void OnHandleCreated(EventArgs e)
  {
    base.OnHandleCreated(e);
    Theme.ApplyChrome(this, false);
  }

  // Escape cancels — except while the shortcut recorder has focus.
  protected override void OnKeyDown(KeyEventArgs e)
  {
    // Escape pressed in the recorder stays with the recorder and does not close the dialog.
    if (e.KeyCode == Keys.Escape && ActiveControl is not ShortcutBox)
    {
      DialogResult = DialogResult.Cancel;
      Close();
    }
    base.OnKeyDown(e);
  }
}

// Name + group + which action + colour + repeat, for one key.
internal sealed class KeyDialog : EditDialog
{
  /// <summary>
  /// This is the one option value that is not a group index, so GroupIndex must test it before
  /// parsing.
  /// </summary>
  private const string NewGroup = "\0new";

  public string KeyName => _name.Text.Trim();
  public int GroupIndex
  {
    get
    {
      // The value is the group's index as text; "new group" is the one non-index value.
      string? v = _group.SelectedValue;
      // -1 means a new group is wanted, and its name is in NewGroupName.
      return v is null or NewGroup ? -1 : int.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
    }
  }
  public string NewGroupName => _groupName.Text.Trim();
  /// <summary>
  /// A key always gets an action object. A null result becomes an explicit none.
  /// </summary>
  public JsonObject Action => _action.Result() ?? ProfileActions.None();

  // The key body's colour — null is the profile default.
  public string? KeyColor
  {
    // The empty value is the Default option, and it is reported as null.
    get { string? v = _color.SelectedValue; return v is { Length: > 0 } ? v : null; }
  }
  // Whether holding the key presses it again — hold-to-repeat, per key rather than
  // only the profile's standing setting.
  public bool Repeat => _repeat.Checked;

  private readonly ActionEditor _action;
  private readonly TextBox _name = new();
  private readonly FluentDropDown _group = new();
  private readonly TextBox _groupName = new();
  private readonly FluentDropDown _color = new();
  private readonly ToggleSwitch _repeat = new();

  // hkl is the full keyboard layout handle; the shortcut recorder reads the layout from it.
  public KeyDialog(string title, ProfileDraft.KeyRef? key,
    IReadOnlyList<string> groups, int group, Func<string, string> namedLabel, nint hkl, float textScale)
    : base(title, Strings.Common_Save, textScale)
  {
    Caption(Strings.KeyEditor_Name);
    Fluent.StyleInput(_name);
    _name.Font = BodyFont;
    _name.Width = Inner;
    _name.Margin = new(0, Theme.Px(this, 4), 0, 0);
    _name.Text = key?.Name ?? "";
    _name.AccessibleName = Strings.KeyEditor_Name;
    _name.TextChanged += (_, _) => RefreshProblem();
    Stack.Controls.Add(_name);

    Caption(Strings.KeyEditor_Group);
    var options = groups.Select((g, i) => new FluentDropDown.Option(i.ToString(System.Globalization.CultureInfo.InvariantCulture),
      g.Length > 0 ? g : Strings.KeyEditor_UnnamedGroup)).ToList();
    options.Add(new(NewGroup, Strings.KeyEditor_NewGroup));
    _group.Options = options;
    _group.Font = BodyFont;
    _group.Size = new(Inner, RowHeight);
    _group.Margin = new(0, Theme.Px(this, 4), 0, 0);
    _group.AccessibleName = Strings.KeyEditor_Group;
    // With no groups there is only "New group…" to choose; otherwise keep what this
    // button already belongs to.
    _group.SelectedValue = groups.Count == 0 ? NewGroup
      : Math.Clamp(group, 0, groups.Count - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    Stack.Controls.Add(_group);

    Fluent.StyleInput(_groupName);
    _groupName.Font = BodyFont;
    _groupName.Width = Inner;
    _groupName.Margin = new(0, Theme.Px(this, 6), 0, 0);
    _groupName.AccessibleName = Strings.KeyEditor_NewGroupName;
    _groupName.PlaceholderText = Strings.KeyEditor_NewGroupName;
    _groupName.TextChanged += (_, _) => RefreshProblem();
    Stack.Controls.Add(_groupName);

    _group.SelectionChanged += (_, _) =>
    {
      _groupName.Visible = _group.SelectedValue == NewGroup;
      RefreshProblem();
    };
    // The handler above covers later changes only, so the initial visibility is set here.
    _groupName.Visible = _group.SelectedValue == NewGroup;

    // A key has no default action to fall back to, so no Default choice is offered.
    _action = new(key?.Action, null, namedLabel, hkl, BodyFont, Inner, this);
    _action.Margin = new(0, Theme.Px(this, 12), 0, 0);
    _action.Changed += (_, _) => RefreshProblem();
    Stack.Controls.Add(_action);

    // The key body's colour as a named choice. Default = no override.
    Caption(Strings.KeyEditor_Color);
    _color.Options = [new("", Strings.Color_Default), .. CoreConstants.Vocabulary("keyColor")
      .Select(c => new FluentDropDown.Option(c, ActionText.Color(c)))];
    _color.Font = BodyFont;
    _color.Size = new(Inner, RowHeight);
    _color.Margin = new(0, Theme.Px(this, 4), 0, 0);
    _color.AccessibleName = Strings.KeyEditor_Color;
    _color.SelectedValue = ProfileActions.Str(key?.Key, "color") ?? "";
    Stack.Controls.Add(_color);

    // Hold to repeat, on this key alone, whatever the profile as a whole is set to.
    _repeat.Text = Strings.KeyEditor_Repeat;
    _repeat.Font = BodyFont;
    _repeat.Size = new(Inner, RowHeight);
    _repeat.Margin = new(0, Theme.Px(this, 12), 0, 0);
    _repeat.AccessibleName = Strings.KeyEditor_Repeat;
    _repeat.AccessibleRole = AccessibleRole.CheckButton;
    // Repeat is on only for a JSON true. A missing value or one of another type leaves it off.
    _repeat.Checked = key?.Key["repeat"] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;
    Stack.Controls.Add(_repeat);

    Finish();
    ActiveControl = _name;
  }

  /// <summary>
  /// Only the first problem is shown, checked in order: name, new group name, then the action.
  /// </summary>
  protected override string? Problem() =>
    KeyName.Length == 0 ? Strings.KeyEditor_NeedName
    : _group.SelectedValue == NewGroup && NewGroupName.Length == 0 ? Strings.KeyEditor_NeedGroupName
    : _action.Problem;
}

// Just the action, for Action… — the same editor as a key's, presented alone.
internal sealed class ActionDialog : EditDialog
{
  /// <summary>
  /// Null means clearing the override and taking the profile default.
  /// </summary>
  public JsonObject? Action => _action.Result();

  private readonly ActionEditor _action;

  // hkl is the full keyboard layout handle; the shortcut recorder reads the layout from it.
  public ActionDialog(string title, JsonObject? action, JsonObject? defaultAction,
    Func<string, string> namedLabel, nint hkl, float textScale) : base(title, Strings.Common_Save, textScale)
  {
    // Passing defaultAction is what puts the Default choice in the list.
    _action = new(action, defaultAction, namedLabel, hkl, BodyFont, Inner, this);
    _action.Changed += (_, _) => RefreshProblem();
    Stack.Controls.Add(_action);
    Finish();
  }

  protected override string? Problem() => _action.Problem;
}
