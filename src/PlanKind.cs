namespace PadWin;

/// <summary>
/// What was planned for one character of typed text.
/// </summary>
public enum PlanKind
{
    /// <summary>
    /// A key event.
    /// </summary>
    Key,
    /// <summary>A chunk of text input, for a character that has no key.</summary>
    Text,
    /// <summary>Neither a key nor text: the character cannot be typed.</summary>
    Unavailable,
}
