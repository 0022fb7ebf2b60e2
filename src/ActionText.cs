/*
 * Turns profile action objects and their string fields into localized text for display. Describe
 * reads the action's type through ProfileActions and passes each known type to a helper or to
 * Localization.Format. Button, Pad, Color and Type each map one fixed set of codes to resource
 * strings. Any value they do not recognize falls back to the Action_Unknown format with the raw
 * value, so some text is returned even for unexpected input.
 */
using System.Text.Json.Nodes;

namespace PadWin;

internal static class ActionText
{
    /// <summary>
    /// A missing type reads as nothing, as does type none. A shortcut with no label falls back to
    /// Action_Nothing, and so does a hold whose modifier text is empty, which includes a missing
    /// modifiers field read as 0. Missing text is formatted as an empty string.
    /// </summary>
    public static string Describe(JsonObject action, Func<string, string?> namedLabel) => ProfileActions.Type(action) switch
    {
        null => Strings.Action_Nothing,
        var t when t == ProfileActions.TypeShortcut => ShortcutLabel(action, namedLabel) ?? Strings.Action_Nothing,
        var t when t == ProfileActions.TypeText => Localization.Format(Strings.Action_TypesText, ProfileActions.Str(action, "text") ?? ""),
        var t when t == ProfileActions.TypeClick => Button(ProfileActions.Str(action, "button")),
        var t when t == ProfileActions.TypeHold =>
            ShortcutText.Modifiers(ProfileActions.Int(action, "modifiers") ?? 0) is { Length: > 0 } modifiers
                ? Localization.Format(Strings.Action_Holds, modifiers)
                : Strings.Action_Nothing,
        var t when t == ProfileActions.TypePad => Pad(ProfileActions.Str(action, "pad")),
        var t when t == ProfileActions.TypeNone => Strings.Action_Nothing,
        var other => Localization.Format(Strings.Action_Unknown, other),
    };

    /// <summary>
    /// Returns null when ShortcutText.Labels yields no pair. Otherwise it returns the bare label,
    /// or the label wrapped in the per-host format when a host is present.
    /// </summary>
    public static string? ShortcutLabel(JsonNode shortcut, Func<string, string?> namedLabel) =>
        ShortcutText.Labels(shortcut, namedLabel) is var (label, host)
            ? host is null ? label : Localization.Format(Strings.Shortcut_PerHost, host, label)
            : null;

    /// <summary>
    /// A null button is shown as unknown with an empty value, as in Pad and Color.
    /// </summary>
    public static string Button(string? button) => button switch
    {
        "left" => Strings.Action_ClickLeft,
        "right" => Strings.Action_ClickRight,
        "middle" => Strings.Action_ClickMiddle,
        var other => Localization.Format(Strings.Action_Unknown, other ?? ""),
    };

    public static string Pad(string? pad) => pad switch
    {
        "eraserToggle" => Strings.Pad_EraserToggle,
        "previousTool" => Strings.Pad_PreviousTool,
        "hover" => Strings.Pad_Hover,
        "toggleControls" => Strings.Pad_ToggleControls,
        "keyboard" => Strings.Pad_Keyboard,
        "fit" => Strings.Pad_Fit,
        "zoomViewReset" => Strings.Pad_ZoomViewReset,
        "undo" => Strings.Pad_Undo,
        "redo" => Strings.Pad_Redo,
        var other => Localization.Format(Strings.Action_Unknown, other ?? ""),
    };

    public static string Color(string? color) => color switch
    {
        "red" => Strings.Color_Red,
        "blue" => Strings.Color_Blue,
        "green" => Strings.Color_Green,
        "amber" => Strings.Color_Amber,
        "purple" => Strings.Color_Purple,
        "neutral" => Strings.Color_Neutral,
        var other => Localization.Format(Strings.Action_Unknown, other ?? ""),
    };

    public static string Type(string? type) => type switch
    {
        "shortcut" => Strings.ActionType_Shortcut,
        "text" => Strings.ActionType_Text,
        "click" => Strings.ActionType_Click,
        "hold" => Strings.ActionType_Hold,
        "pad" => Strings.ActionType_Pad,
        "none" => Strings.ActionType_None,
        _ => Localization.Format(Strings.Action_Unknown, type),
    };
}
