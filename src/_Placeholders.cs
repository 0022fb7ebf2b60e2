// TEMPORARY compile skeleton: each block is replaced by its real class in its own file.
using System.Text.Json.Nodes;
namespace PadWin;

// ---- pen (PenSession)
public enum PencilPhase { Hover, Down, Moved, Up, HoverExit, Cancel }
public enum PointerKind { Pen, Eraser }

// ---- profiles (ProfileDraft.cs, WindowsApps.cs)
public class ProfileDraft { public sealed class KeyRef { public string Name = ""; public JsonObject? Action; public JsonObject Key = new(); } }
public static class WindowsApps { public sealed record AppInfo(string Name, string BundleId); public static string AppKeyFor(string exe) => exe; }

// ---- profiles window (ProfilesForm.cs): the tray's Profiles item opens it
public sealed class ProfilesForm : Form { public static void Open(ProfileStore store) { } }
