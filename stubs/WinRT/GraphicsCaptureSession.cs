// Stands in for WinRT's Windows.Graphics.Capture.GraphicsCaptureSession on the Windows host: only
// whether capture is supported, which holds wherever the host's build has the type.
using Windows.Foundation.Metadata;

namespace Windows.Graphics.Capture;

public sealed class GraphicsCaptureSession
{
    public static bool IsSupported() => ApiInformation.IsTypePresent(typeof(GraphicsCaptureSession).FullName!);
}
