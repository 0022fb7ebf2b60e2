namespace PadWin;

/// <summary>
/// What the host keyboard holds while text is being typed: <paramref name="ShiftHeld"/>,
/// <paramref name="ShortcutModsHeld"/> and the <paramref name="CapsLock"/> toggle. Plain data,
/// so the planner that decides a key's <see cref="KeyStroke"/> is testable without Win32.
/// </summary>
public readonly record struct HostKeyState(bool ShiftHeld, bool ShortcutModsHeld, bool CapsLock);
