namespace PadWin;

/// <summary>Where an editable profile's contents came from.</summary>
public enum ProfileOrigin
{
    /// <summary>The unchanged app default.</summary>
    BuiltIn,
    /// <summary>The app's built-in contents with some part of it changed.</summary>
    EditedPreset,
    /// <summary>The user's own contents.</summary>
    Custom,
}
