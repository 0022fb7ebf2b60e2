// Stands in for WinRT's Windows.Foundation.Metadata.ApiInformation on the Windows host: which types
// and properties this host's Windows build offers, from the build each one arrived in.
using System.Collections.Generic;

namespace Windows.Foundation.Metadata;

public static class ApiInformation
{
    /// <summary>The Windows build this host stands in for: 26100, as PadWin's OsFeatures assumes off Windows.</summary>
    internal const int HostBuild = 26100;

    /// <summary>The build each type or Type.Property first shipped in.</summary>
    static readonly Dictionary<string, int> Since = new()
    {
        ["Windows.Graphics.Capture.GraphicsCaptureSession"] = 17134,
        ["Windows.Graphics.Capture.GraphicsCaptureSession.IsCursorCaptureEnabled"] = 19041,
        ["Windows.Graphics.Capture.GraphicsCaptureSession.IsBorderRequired"] = 20348,
        ["Windows.UI.Input.Inking.PenAndInkSettings"] = 17763,
        ["Windows.UI.Input.Inking.PenAndInkSettings.IsHandwritingDirectlyIntoTextFieldEnabled"] = 17763,
    };

    public static bool IsTypePresent(string typeName) => Present(typeName);

    public static bool IsPropertyPresent(string typeName, string propertyName) => Present($"{typeName}.{propertyName}");

    static bool Present(string name) => Since.TryGetValue(name, out var build) && build <= HostBuild;
}
