/*
 * Pairs a setup item with its check state, message, optional action and message arguments.
 */
namespace PadWin;

public sealed record SetupStatus(
    SetupItem Item,
    CheckState State,
    SetupMessage Message,
    SetupAction Action = SetupAction.None,
    params string[] Args);
