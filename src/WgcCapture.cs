using Windows.Foundation.Metadata;
using Windows.Graphics.Capture;

namespace PadWin;

/// <summary>What Windows.Graphics.Capture offers on this Windows, asked at run time.</summary>
public static class WgcCapture
{
    private const string Session = "Windows.Graphics.Capture.GraphicsCaptureSession";

    /// <summary>Whether GraphicsCaptureSession has the property here; null when the question can't be asked.</summary>
    public static bool? PropertyPresent(string name)
    {
        try { return ApiInformation.IsPropertyPresent(Session, name); }
        catch { return null; }
    }

    public static bool Available => ApiInformation.IsTypePresent(Session) && GraphicsCaptureSession.IsSupported();
}
