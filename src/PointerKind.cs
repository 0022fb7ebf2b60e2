namespace PadWin;

/// <summary>Which end of the pencil a sample comes from.</summary>
public enum PointerKind { Pen, Eraser }
