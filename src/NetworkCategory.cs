namespace PadWin;

/// <summary>The category of a network connection.</summary>
public enum NetworkCategory
{
    /// <summary>
    /// Public is zero, so an unset or default value reads as Public.
    /// </summary>
    Public,
    Private,
    Domain,
}
