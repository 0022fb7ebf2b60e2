using System.Runtime.InteropServices;
using System.Text.Json;

namespace PadWin;

/// <summary>
/// --selftest: probes the pieces we can test without an iPad — OS feature gates, French AZERTY
/// reverse lookup, the synthetic touch and pen devices, and the core library — then prints the
/// JSON report and optionally writes it to the file given after --selftest-out.
///
/// Exit code 0 when every check passes, 1 otherwise, 2 when the report file can't be written.
/// </summary>
static class SelfTest
{
    /// <summary>Keyboard layouts loaded before we run, so a layout the user already had isn't removed.</summary>
    static readonly HashSet<nint> _preloaded;

    /// <summary>Loaded layouts we must leave alone: exactly the ones Windows already had.</summary>
    static bool WasPreloaded(nint hkl) => _preloaded.Contains(hkl);

    /// <summary>Enumerates keyboard layouts; called with n = 0 returns the count.</summary>
    [DllImport("user32.dll")]
    static extern int GetKeyboardLayoutList(int n, nint[]? list);

    /// <summary>Reattaches to the caller's console; -1 = ATTACH_PARENT_PROCESS.</summary>
    const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int pid);

    /// <summary>One self-test result.</summary>
    sealed record Check(string Name, bool Ok, string Detail);

    /// <summary>
    /// Takes the layout snapshot once, before French loads AZERTY. If it ran after that load,
    /// AZERTY would look preloaded and would never be unloaded.
    /// </summary>
    static SelfTest()
    {
        _preloaded = new HashSet<nint>();
        var count = GetKeyboardLayoutList(0, null);
        // Sizing the buffer to at least 1 keeps the array non-empty when the first call reports no
        // layouts. The second call's return value replaces count, so the loop reads only the
        // entries actually filled.
        var list = new nint[Math.Max(count, 1)];
        count = GetKeyboardLayoutList(list.Length, list);
        for (var i = 0; i < count; i++)
            _preloaded.Add(list[i]);
    }

    public static int Run(string[] args)
    {
        // GUI subsystem, but the caller may have a console (a PowerShell session, a launcher
        // script). Reattach and write there so the JSON below reaches stdout.
        if (!Console.IsOutputRedirected)
            AttachConsole(ATTACH_PARENT_PROCESS);

        var checks = new List<Check>();
        void Add(string name, bool ok, string detail) => checks.Add(new Check(name, ok, detail));

        // Each group runs in isolation: a throw records one failed check under the group's name,
        // and the remaining groups still run. Checks added before the throw stay in the report.
        void Run(string name, Action body)
        {
            try { body(); }
            catch (Exception ex) { Add(name, false, $"{ex.GetType().Name}: {ex.Message}"); }
        }

        Run("os", () =>
        {
            // Runtime ground truth against our build-time rules: a mismatch either way means the
            // build rules drifted from what the OS actually offers.
            var os = OsFeatures.Current;
            Add("os", os.Supported, os.Describe());
            var wgcCursor = WgcCapture.PropertyPresent("IsCursorCaptureEnabled");
            var wgcBorder = WgcCapture.PropertyPresent("IsBorderRequired");
            Add("os.wgcGates", wgcCursor == os.WgcCursorToggle && wgcBorder == os.WgcBorderToggle,
                $"ApiInformation: IsCursorCaptureEnabled {wgcCursor}, IsBorderRequired {wgcBorder}; build rules: {os.WgcCursorToggle}, {os.WgcBorderToggle}");
            Add("os.wgc", WgcCapture.Available == os.WgcInterop,
                $"Windows.Graphics.Capture available {WgcCapture.Available}, build rule {os.WgcInterop}");
            var setupItems = SetupRules.Items(os);
            Add("os.setupItems", setupItems.Contains(SetupItem.WindowsInk) == os.IsWindows11,
                $"{string.Join(", ", setupItems)}; iPad over USB via {os.AppleUsbApp}; driver updates {os.DriverUpdatesUri}");
        });

        Run("french", () => French(Add));

        Run("touchDevice", () =>
        {
            var (ok, error, structSize) = TouchInjector.Probe();
            Add("touchDevice", ok, ok ? "CreateSyntheticPointerDevice(PT_TOUCH, 2) ok" : $"failed, error {error}");
            // Must be 152: our hand-laid POINTER_TYPE_INFO struct has to match the OS struct,
            // or its packed-array offsets are wrong.
            Add("touchStructSize", structSize == 152,
                $"POINTER_TYPE_INFO {structSize} bytes, expected {152}");
        });

        Run("penDevice", () =>
        {
            var (ok, error) = InputInjector.ProbePen();
            Add("penDevice", ok, ok ? "CreateSyntheticPointerDevice(PT_PEN, 1) ok" : $"failed, error {error}");
        });

        Run("core", () =>
        {
            var info = ObviNixInput.EnsureAvailable();
            Add("core", true, $"obvinix_input_ffi ABI {ObviNixInput.LoadedAbiVersion()}, {info.GetRawText()}");

            var presets = PresetLibrary.BuiltIn();
            Add("presets", presets.Count > 0, $"{presets.Count} built-in presets: {string.Join(", ", presets.Select(p => p.AppKey))}");

            // The constants and the wire vocabularies must agree.
            var names = CoreConstants.Names.Count();
            var capsAgree = HostInfo.Capabilities.SequenceEqual(WireV2.CapabilityNames());
            var noticesAgree = WireV2.NoticeCodes().Contains(NoticeCode.KeyUnavailable);
            // HID 4 is a plain key and must not count as a modifier, while the left Command key
            // must count as one.
            var hidCommand = CoreKeys.IsModifierHid(CoreConstants.HidLeftCommand) && !CoreKeys.IsModifierHid(4);
            Add("coreConstants", names > 0 && capsAgree && noticesAgree && hidCommand,
                $"{names} constants; capabilities {(capsAgree ? "match" : "differ")}; notice codes {(noticesAgree ? "match" : "differ")}; " +
                $"modifier keys 0x{CoreConstants.HidLeftControl:X2}-0x{CoreConstants.HidRightCommand:X2} {(hidCommand ? "ok" : "wrong")}; " +
                $"delivery {string.Join("/", CoreConstants.Vocabulary("gestureDelivery"))}");
        });

        // An empty check list would pass here. Every group adds at least one check before it can
        // throw, though, so the list is never empty.
        var ok = checks.All(c => c.Ok);
        var json = JsonSerializer.Serialize(new { ok, checks }, new JsonSerializerOptions(ObviNixInput.Json) { WriteIndented = true });

        Console.Out.WriteLine(json);
        Console.Out.Flush();

        // The path is the argument right after --selftest-out. If the flag is last, no file is
        // written and the exit code still follows the checks.
        var outIndex = Array.IndexOf(args, "--selftest-out");
        if (outIndex >= 0 && outIndex + 1 < args.Length)
        {
            // The report has already gone to stdout, so a write failure gives exit code 2 even
            // when every check passed.
            try { File.WriteAllText(args[outIndex + 1], json); }
            catch (Exception ex) { Console.Error.WriteLine($"can't write {args[outIndex + 1]}: {ex.Message}"); return 2; }
        }
        return ok ? 0 : 1;
    }

    static void French(Action<string, bool, string> add)
    {
        const string klid = "0000040C";
        var azerty = KeyboardLayouts.Load(klid);
        if (azerty == 0)
        {
            add("frenchLayout", false, $"LoadKeyboardLayout({klid}) failed, error {Marshal.GetLastWin32Error()}");
            return;
        }
        add("frenchLayout", true, $"HKL 0x{(long)azerty:X8}");

        try
        {
            var l = new Win32KeyLayout(azerty);

            foreach (var (ch, scan) in new[] { ('z', 0x11), ('a', 0x10), ('q', 0x1E) })
            {
                var r = l.VkKeyScan(ch);
                // The low byte is the virtual key and the next byte holds the shift state. For 'z'
                // on AZERTY that gives vk 0x5A, shift 0, and scan 0x11 on the way back.
                var vk = r & 0xFF;
                var shift = (r >> 8) & 0xFF;
                // When VkKeyScan returns -1 the character has no key, so the reverse lookup is
                // skipped and scan 0 stands in the report.
                var back = r == -1 ? (ushort)0 : l.ScanFromVk((ushort)vk);
                // On AZERTY the letters a, z and q sit at scan codes 0x10, 0x11 and 0x1E. A
                // QWERTY-style lookup would give 0x1E, 0x2C and 0x10 instead, so this catches a
                // lookup that ignores the layout.
                var ok = r != -1 && vk == char.ToUpperInvariant(ch) && shift == 0 && back == scan;
                add($"vkKeyScan.{ch}", ok, $"VkKeyScanExW='{ch}' -> vk 0x{vk:X2} shift {shift} scan 0x{back:X2} (expected vk 0x{(int)char.ToUpperInvariant(ch):X2} scan 0x{scan:X2})");
            }
            var nonAnsi = l.VkKeyScan('ω');
            add("vkKeyScan.nonAnsi", nonAnsi == -1, $"VkKeyScanExW='ω' -> {nonAnsi} (expected -1: not on AZERTY)");

            var plan = ShortcutPlanner.Plan(KeySpec.FromChar("z", 29), ModifierBits.Control, l, "tap");
            // The planner must keep the AZERTY scan 0x11 for 'z' and must not add Shift.
            add("plan.ctrlZ", plan.Kind == PlanKind.Key && plan.Key.Vk == 'Z' && plan.Key.Scan == 0x11 && plan.Modifiers == ModifierBits.Control,
                $"{plan.Kind} vk 0x{plan.Key.Vk:X2} scan 0x{plan.Key.Scan:X2} mods {plan.Modifiers}");

            // AZERTY digits are shifted, so Ctrl+1 resolves to a tap with Control and Shift.
            var digit = ShortcutPlanner.Plan(KeySpec.FromChar("1", 30), ModifierBits.Control, l, "tap");
            add("plan.ctrl1", digit.Kind == PlanKind.Key && digit.Key.Vk == '1' && digit.Modifiers == (ModifierBits.Control | ModifierBits.Shift),
                $"{digit.Kind} vk 0x{digit.Key.Vk:X2} mods {digit.Modifiers} (AZERTY digits need Shift)");

            var at = ShortcutPlanner.Plan(KeySpec.FromChar("@", null), 0, l, "tap");
            // '@' needs AltGr on AZERTY, so it has to come back as text rather than a key chord.
            add("plan.altGrAsText", at.Kind == PlanKind.Text && at.Text == "@", $"{at.Kind} '{at.Text}'");

            var desc = KeyboardLayouts.Describe(azerty);
            add("layout.short", desc.Short == "AZERTY", $"short '{desc.Short}', name '{desc.Name}', id {desc.Id}, locale {desc.Locale}");

            // On AZERTY the keys at HID 20 and 26 carry a/A and z/Z.
            var q1 = desc.Labels.TryGetValue("20", out var q) && q[0] == "a" && q[1] == "A";
            var w1 = desc.Labels.TryGetValue("26", out var w) && w[0] == "z" && w[1] == "Z";
            add("layout.labels", q1 && w1, $"{desc.Labels.Count} labels; 20={Show(q)} 26={Show(w)}");

            // Typed on the French layout: letters and the shifted digit come back as keys,
            // while '@' (AltGr+0 on AZERTY) must come back as a text step.
            var steps = TextPlanner.Plan("azerty1@", 0, l, new HostKeyState(false, false, false));
            var got = string.Join(" ", steps.Select(s => s.Kind == TextStepKind.Key
                ? $"{(s.Shift ? "+" : "")}{(char)s.Key.Vk}/{s.Key.Scan:X2}"
                : $"U+{(int)s.Units[0]:X4}"));
            // Each step prints as vk/scan in hex. "+" marks a shifted key, and a text step prints
            // as its first UTF-16 unit, so '@' shows as U+0040.
            add("textPlan.azerty", got == "A/10 Z/11 E/12 R/13 T/14 Y/15 +1/02 U+0040", $"{got} (expected A/10 Z/11 E/12 R/13 T/14 Y/15 +1/02 U+0040)");
        }
        finally { if (!WasPreloaded(azerty)) KeyboardLayouts.Unload(azerty); }
    }

    static string Show(string[]? pair) => pair is null ? "none" : $"[{string.Join(", ", pair)}]";
}
