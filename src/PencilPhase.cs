namespace PadWin;

/// <summary>Where a tablet pencil sample stands in its hover and stroke.</summary>
public enum PencilPhase { Hover, Down, Moved, Up, HoverExit, Cancel }
