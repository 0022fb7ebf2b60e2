// TEMPORARY compile skeleton: each block is replaced by its real class in its own file.
using System.Text.Json.Nodes;
namespace PadWin;

// ---- pen (PenSession)
public enum PencilPhase { Hover, Down, Moved, Up, HoverExit, Cancel }
public enum PointerKind { Pen, Eraser }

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

// ---- host input (KeyboardLayouts.cs, Win32KeyLayout.cs, TouchInjector.cs, InputInjector.cs, WgcCapture.cs, HostInfo.cs)
public static class KeyboardLayouts
{
    public static uint MapVirtualKeyEx(uint code, uint mapType, nint hkl) => 0;
    public static nint Load(string kliD) => 0;
    public static void Unload(nint hkl) { }
    public static LayoutInfoMessage Describe(nint hkl) => null!;
}
public sealed class Win32KeyLayout(nint hkl) : IKeyLayout
{
    public short VkKeyScan(char ch) => 0; public ushort ScanFromVk(ushort vk) => 0; public ushort VkFromScan(ushort scan) => 0;
    public string Translate(ushort vk, ushort scan, bool shift, bool capsLock) => ""; public string Name => hkl.ToString();
}
public static class TouchInjector { public static (bool ok, int error, int structSize) Probe() => default; }
public static class InputInjector { public static (bool ok, int error) ProbePen() => default; }
public static class WgcCapture { public static bool? PropertyPresent(string name) => null; public static bool Available => false; }
public static class HostInfo { public static IReadOnlyList<string> Capabilities => []; }
static class _TempMain { [STAThread] static void Main() { } }
