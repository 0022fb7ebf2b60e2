// TEMPORARY compile skeleton: each block is replaced by its real class in its own file.
using System.Text.Json.Nodes;
namespace PadWin;

// ---- server (ServerController.cs, IosUsbBridge.cs)
public class ServerController
{
    public enum Quality { Retina, Balanced, Performance }
    public bool RequirePairingCode { get; set; }
    public int PairedCount => 0;
    public void ForgetPairedDevices() { }
    public Quality CurrentQuality => Quality.Balanced;
    public void SetQuality(Quality q) { OnStateChanged?.Invoke(); }
    public bool AppleUsbServiceReady => false;
    public int? RttMillis => null;
    public IReadOnlyList<string> DisplayNames => [];
    public event Action? OnStateChanged;
    public bool RescanAdb() => false;
    public (bool, IReadOnlyList<AdbDevice>, IReadOnlyList<UsbDeviceFacts>?) AndroidUsb => (false, [], null);
}
public static class IosUsbBridge { public static bool IsServiceInstalled() => false; }

static class _TempMain { [STAThread] static void Main() { } }
