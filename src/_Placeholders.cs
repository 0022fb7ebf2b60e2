// TEMPORARY compile skeleton: each block is replaced by its real class in its own file.
using System.Text.Json.Nodes;
namespace PadWin;

// ---- window kit (Theme.cs, Fluent.cs, controls)
public static class Theme
{
    public static event Action? Changed;
    public static int Px(Control c, int v) => v;
    public static Font Scaled(Font f, float s) => f;
    public static float TextScale => 1;
    public static Font Body => SystemFonts.DefaultFont; public static Font BodyStrong => Body; public static Font Caption => Body; public static Font Subtitle => Body; public static Font Title => Body;
    public static Font Icon(float size) => Body;
    public static bool HasIconFont => false;
    public static Color Bg, Card, Stroke, TextPrimary, TextSecondary, TextTertiary, Accent, AccentHover, AccentSoft, OnAccent, Success, Warning;
    public static bool IsDark => false;
    public static Color Blend(Color a, Color b, float t) => a;
    public static void FillRounded(Graphics g, RectangleF r, int radius, Color fill, Color? stroke = null) { }
    public static void ApplyChrome(Form f, bool dialog) { Changed?.Invoke(); }
}

public static class Fluent
{
    public static Label Text(string text, Font font, Color color, int width, Color back) => new();
    public static void StyleInput(TextBox box) { }
    public static void ApplyDirection(Form form) { }
}

public class FluentButton : Button { public bool Primary { get; set; } public bool Selected { get; set; } }

public class ToggleSwitch : Control { public bool Checked { get; set; } public event EventHandler? CheckedChanged; void X() => CheckedChanged?.Invoke(this, EventArgs.Empty); }

public class FluentDropDown : Control
{
    public sealed record Option(string Value, string Text);
    public IReadOnlyList<Option> Options { get; set; } = [];
    public string? SelectedValue { get; set; }
    public event EventHandler? SelectionChanged; void X() => SelectionChanged?.Invoke(this, EventArgs.Empty);
}

public class Card : Panel { }

public class StatusMark : Control { public CheckState State { get; set; } public static Color ColorOf(CheckState s) => Color.Empty; }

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
