namespace PadWin;

/// <summary>
/// What to send for one character of a typed string: a key event, or a chunk of the phone's own text input.
/// </summary>
public enum TextStepKind { Key, Packet }
