// TEMPORARY compile skeleton: each block is replaced by its real class in its own file.
using System.Text.Json.Nodes;
namespace PadWin;

// ---- pen (PenSession)
public enum PencilPhase { Hover, Down, Moved, Up, HoverExit, Cancel }
public enum PointerKind { Pen, Eraser }

// ---- profiles (ProfileDraft.cs, WindowsApps.cs)
public class ProfileDraft { public sealed class KeyRef { public string Name = ""; public JsonObject? Action; public JsonObject Key = new(); } }
public static class WindowsApps { public sealed record AppInfo(string Name, string BundleId); public static string AppKeyFor(string exe) => exe; }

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

// ---- profiles window (ProfilesForm.cs): the tray's Profiles item opens it
public sealed class ProfilesForm : Form { public static void Open(ProfileStore store) { } }
