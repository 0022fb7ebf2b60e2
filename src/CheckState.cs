using System.Runtime.Versioning;

namespace PadWin;

/// <summary>How sure we are that a setup condition is satisfied.</summary>
public enum CheckState
{
    /// <summary>We have not looked yet.</summary>
    Checking,
    /// <summary>Condition satisfied, or not applicable.</summary>
    Ok,
    /// <summary>Still worth saying, but not a problem.</summary>
    Info,
    /// <summary>
    /// Something the user has to do, but not something they got wrong.
    /// </summary>
    Attention,
    /// <summary>A real failure.</summary>
    Problem,
    /// <summary>Not known: left out of the summary.</summary>
    Unknown,
}
