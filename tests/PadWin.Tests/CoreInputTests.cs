/*
 * Drives the input path with fixed data instead of the host. It covers modifier bits from
 * profiles, shortcut labels and per-host variants, the planners that turn a key or text into
 * presses under a layout double, the wire decoders with their error codes, and the two-finger
 * router. TestLayout answers only from its three dictionaries, so each case controls exactly which
 * keys exist. Gesture builds router input as JSON, and Show flattens the router's outputs into one
 * string that can be compared.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PadWin.Tests;

// Keys, shortcuts and the guard, the wire codec and the two-finger router, through their C# callers.
public class CoreInputTests
{
    /// <summary>A keyboard layout double: what VkKeyScan answers per character, the VK at each scan
    /// code, and what each VK types unshifted.</summary>
    sealed class TestLayout : IKeyLayout
    {
        public Dictionary<char, short> Keys = new();
        public Dictionary<ushort, ushort> VkAt = new();
        public Dictionary<ushort, string> Types = new();
        /// <summary>
        /// An absent character answers -1, as VkKeyScan does when no key types it.
        /// </summary>
        public short VkKeyScan(char ch) => Keys.TryGetValue(ch, out var v) ? v : (short)-1;
        /// <summary>
        /// A reverse lookup; an unmapped VK yields scan 0 from the default pair.
        /// </summary>
        public ushort ScanFromVk(ushort vk) => VkAt.FirstOrDefault(p => p.Value == vk).Key;
        public ushort VkFromScan(ushort scan) => VkAt.TryGetValue(scan, out var v) ? v : (ushort)0;
        /// <summary>
        /// Shift upper-cases the text; caps lock is ignored.
        /// </summary>
        public string Translate(ushort vk, ushort scan, bool shift, bool capsLock) =>
            Types.TryGetValue(vk, out var s) ? shift ? s.ToUpperInvariant() : s : "";
        public string Name => "Test";
    }

    /// <summary>
    /// A key-label lookup that knows nothing, so the built-in names are used.
    /// </summary>
    static readonly Func<string, string?> NoLabel = _ => null;

    /// <summary>
    /// Stored profile bits differ from the literal Windows ones: 8 resolves to 2 and 16 to 8, and
    /// all five stored bits (31) fold into four (15).
    /// </summary>
    [Theory]
    [InlineData(1, 1)]
    [InlineData(8, 2)]
    [InlineData(16, 8)]
    [InlineData(31, 15)]
    public void StoredModifiersResolveForWindows(int stored, int literal) =>
        Assert.Equal(literal, ModifierBits.FromProfile(stored));

    [Fact]
    public void ShortcutLabelsFollowTheStoredModifiers()
    {
        // Stored 9 is 8 plus 1, shown as Ctrl+Shift.
        Assert.Equal("Ctrl+Shift+Z", ShortcutText.Shortcut(KeySpec.FromChar("z"), 9, NoLabel));
        Assert.Equal("Ctrl+Alt+Win", ShortcutText.Modifiers(2 | 4 | 16));
        Assert.Equal("Ctrl+Shift", ShortcutText.LiteralModifiers(ModifierBits.Control | ModifierBits.Shift));
        Assert.Equal("[", ShortcutText.Key(KeySpec.FromHid(0x2F), NoLabel));
        Assert.Equal("return", ShortcutText.Key(KeySpec.FromHid(0x28), NoLabel));
        // A supplied label replaces the built-in name.
        Assert.Equal("F5", ShortcutText.Key(KeySpec.FromHid(0x3E), n => n.ToUpperInvariant()));
        Assert.False(ModifierBits.MakesShortcuts(ModifierBits.Shift));
        Assert.True(ModifierBits.MakesShortcuts(ModifierBits.Option));
        Assert.Equal(0x1D, ProfileActions.KeyForChar("Z")!.Hid);
        // A character with no US key still yields a key, only without a HID code.
        Assert.Null(ProfileActions.KeyForChar("é")!.Hid);
        Assert.Contains("keypadEquals", ProfileActions.NamedKeys());
    }

    [Fact]
    public void HostVariantsSurviveAWindowsEdit()
    {
        // The top-level fields hold Ctrl+Z; the mac variant under hosts adds Shift and is labelled
        // with mac symbols.
        var shortcut = (JsonObject)JsonNode.Parse("""{"key":{"char":"z"},"modifiers":8,"hosts":{"mac":{"key":{"char":"z"},"modifiers":9}}}""")!;
        Assert.Equal(("Ctrl+Z", "\u21E7\u2318Z"), ShortcutText.Labels(shortcut, NoLabel));

        // Editing rewrites only the Windows shortcut; the mac variant keeps z with 9.
        var edited = ProfileActions.EditedShortcut(shortcut, KeySpec.FromChar("y"), 8);
        Assert.Equal((KeySpec.FromChar("y"), 8), ProfileActions.ShortcutOf(edited));
        Assert.Equal((KeySpec.FromChar("z"), 9), ProfileActions.ShortcutOf(edited, "mac"));

        var plain = (JsonObject)JsonNode.Parse("""{"key":{"char":"z"},"modifiers":8}""")!;
        // A shortcut without hosts gains none from an edit and has no second label.
        Assert.False(ProfileActions.HasHostOverrides(ProfileActions.EditedShortcut(plain, KeySpec.FromChar("y"), 8)));
        Assert.Equal(("Ctrl+Z", (string?)null), ShortcutText.Labels(plain, NoLabel));
    }

    [Fact]
    public void UndoAndRedoFollowProfileThenApp()
    {
        // Undo is Ctrl+Z with HID 0x1D; Redo depends on the app key (Ctrl+Y for notepad.exe,
        // Ctrl+Shift for krita.exe) unless the profile's own redo fallback, here f9, replaces it.
        Assert.Equal((KeySpec.FromChar("z", 0x1D), ModifierBits.Control), (Shortcuts.Undo().Key, Shortcuts.Undo().Modifiers));
        Assert.Equal(("y", ModifierBits.Control), (Shortcuts.Redo("notepad.exe", null).Key.Char, Shortcuts.Redo("notepad.exe", null).Modifiers));
        Assert.Equal(ModifierBits.Control | ModifierBits.Shift, Shortcuts.Redo("krita.exe", null).Modifiers);
        var own = Profile.Parse("""{"appKey":"krita.exe","fallbacks":{"redo":{"key":{"named":"f9"},"modifiers":0}}}""");
        Assert.Equal("f9", Shortcuts.Redo("krita.exe", own).Key.Named);
    }

    // ';' is missing from the test layout; its US key (HID 0x33, scan 0x27) holds another key here.
    [Theory]
    [InlineData(0x57, "", 2, true, PlanKind.Unavailable, true)]   // Ctrl+W instead: would close a window
    [InlineData(0xBA, "ö", 2, true, PlanKind.Key, false)]         // Ctrl+ö is no other shortcut: by position
    [InlineData(0xBA, "ö", 0, true, PlanKind.Unavailable, true)]  // alone it would type ö
    [InlineData(0xBA, "ö", 2, false, PlanKind.Unavailable, true)] // no US key to go by
    public void GuardDecidesTheUsKeyFallback(int vkThere, string types, int modifiers, bool withHid, PlanKind kind, bool notice)
    {
        // The layout puts vkThere at scan 0x27 and has it type the given text, while ';' has no
        // VkKeyScan entry at all.
        var layout = new TestLayout { VkAt = { [0x27] = (ushort)vkThere }, Types = { [(ushort)vkThere] = types } };
        var plan = ShortcutPlanner.Plan(KeySpec.FromChar(";", withHid ? 0x33 : null), modifiers, layout);
        Assert.Equal(kind, plan.Kind);
        Assert.Equal(notice ? NoticeCode.KeyUnavailable : null, plan.Notice?.Code);
        // A plan by position sends the layout's VK with the US scan code and the requested
        // modifiers.
        if (kind == PlanKind.Key) Assert.Equal((0xBA, 0x27, modifiers), (plan.Key.Vk, plan.Key.Scan, plan.Modifiers));
    }

    [Fact]
    public void AltGrCharacterIsTextUnlessShortcutModifiersHeld()
    {
        // 0x630 is VkKeyScan's form for VK 0x30 with Ctrl and Alt held (high byte 6), that is
        // AltGr.
        var layout = new TestLayout { Keys = { ['@'] = 0x630 } };
        Assert.Equal((PlanKind.Text, "@"), (ShortcutPlanner.Plan(KeySpec.FromChar("@"), 0, layout).Kind, ShortcutPlanner.Plan(KeySpec.FromChar("@"), 0, layout).Text));
        Assert.Equal(PlanKind.Unavailable, ShortcutPlanner.Plan(KeySpec.FromChar("@"), ModifierBits.Control, layout).Kind);
    }

    [Fact]
    public void TextPlanTypesLayoutKeysOrPackets()
    {
        var layout = new TestLayout { Keys = { ['a'] = 0x41, ['A'] = 0x141 }, VkAt = { [0x1E] = 0x41 }, Types = { [0x41] = "a" } };
        // replaceBefore 1 gives a leading Backspace, the shifted A reuses a's key with Shift, and
        // CR LF becomes a single Return.
        var steps = TextPlanner.Plan("aA\r\n", 1, layout, new HostKeyState(false, false, false));
        Assert.Equal([TextStep.Press(TextPlanner.Backspace), TextStep.Press(new(0x41, 0x1E, false)),
            TextStep.Press(new(0x41, 0x1E, false), shift: true), TextStep.Press(TextPlanner.Return)], steps);
        // With the second host-key flag set, the same text goes out entirely as packets.
        Assert.All(TextPlanner.Plan("aA", 0, layout, new HostKeyState(false, true, false)), s => Assert.Equal(TextStepKind.Packet, s.Kind));
    }

    static byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public void WireMessagesDecodeWithDefaults()
    {
        // A replaceBefore beyond int range is clamped to int.MaxValue rather than rejected.
        var text = TextMessage.Decode(Bytes("""{"text":"hé","replaceBefore":3000000000}"""));
        Assert.Equal(("hé", int.MaxValue), (text.Text, text.ReplaceBefore));
        var key = KeyShortcutMessage.Decode(Bytes("""{"key":{"named":"f5"}}"""));
        // Absent fields default to no modifiers, phase tap and no repeat.
        Assert.Equal((KeySpec.FromNamed("f5"), 0, "tap", false), (key.Key, key.Modifiers, key.Phase, key.Repeat));
        Assert.True(WireV2.IsSnapshotRequest(Bytes("""{"request":"snapshot"}""")));
        Assert.False(WireV2.IsSnapshotRequest(Bytes("""{"request":"other"}""")));
        // Only a JSON object whose request is snapshot counts; other values and non-JSON bytes do
        // not.
        Assert.False(WireV2.IsSnapshotRequest(Bytes("snapshot")));
        var types = WireV2.MessageTypes();
        // No two message types share a wire id.
        Assert.Equal(types.Count, types.Values.Distinct().Count());
        Assert.Contains("serverNotices", types.Keys);
    }

    /// <summary>
    /// Each row breaks one rule: negative replaceBefore, missing text, an unknown named key, a
    /// two-character char, an unknown phase, modifier bit 64, an unknown notice code, non-JSON, and
    /// an unknown type.
    /// </summary>
    [Theory]
    [InlineData("text", """{"text":"x","replaceBefore":-1}""", "invalidField")]
    [InlineData("text", """{"replaceBefore":1}""", "invalidField")]
    [InlineData("keyShortcut", """{"key":{"named":"f25"}}""", "invalidField")]
    [InlineData("keyShortcut", """{"key":{"char":"ab"}}""", "invalidField")]
    [InlineData("keyShortcut", """{"key":{"char":"a"},"phase":"sideways"}""", "invalidField")]
    [InlineData("keyShortcut", """{"key":{"char":"a"},"modifiers":64}""", "invalidField")]
    [InlineData("serverNotices", """[{"code":"nope"}]""", "invalidField")]
    [InlineData("text", "not json", "invalidJson")]
    [InlineData("fax", "{}", "unknownType")]
    public void BadWireFieldsAreCoreErrors(string type, string json, string code) =>
        Assert.Equal(code, Assert.Throws<ObviNixInputException>(() => WireV2.Decode(type, Bytes(json))).Code);

    [Fact]
    public void NoticesAreCanonicalised()
    {
        // Round-trips notices through JSON: order and params survive, and a notice without params
        // reads back with an empty map, not null.
        var body = WireV2.Notices([new Notice(NoticeCode.KeyUnavailable, new() { ["key"] = ";" }), new Notice(NoticeCode.ComputerLocked)]);
        var notices = body.EnumerateArray().Select(Notice.FromJson).ToList();
        Assert.Equal([NoticeCode.KeyUnavailable, NoticeCode.ComputerLocked], notices.Select(n => n.Code));
        Assert.Equal(";", notices[0].Params!["key"]);
        Assert.Empty(notices[1].Params!);
    }

    /// <summary>
    /// Translation goes out as a two-element array.
    /// </summary>
    static JsonElement Gesture(string phase, double mag = 0, double rot = 0, double dx = 0, double dy = 0) =>
        JsonSerializer.SerializeToElement(new { phase, magnification = mag, rotation = rot, translation = new[] { dx, dy } });

    /// <summary>
    /// Each output becomes its kind, deltas for the moving kinds, then /via, /fallback kind,
    /// /shortcut char with modifiers, and :phase when present.
    /// </summary>
    static string Show(IEnumerable<TwoFingerOutput> outs) =>
        string.Join(" ", outs.Select(o => o.Kind + (o.Kind is "scroll" or "panDrag" or "zoomScroll" ? $"({o.Dx},{o.Dy})" : "")
            + (o.Via is null ? "" : "/" + o.Via) + (o.FallbackKind is null ? "" : "/" + o.FallbackKind)
            + (o.Shortcut is null ? "" : "/" + o.Shortcut.Key.Char + o.Shortcut.Modifiers) + (o.Phase is null ? "" : ":" + o.Phase)));

    [Fact]
    public void NativeGestureOpensAndFinishEndsIt()
    {
        using var router = new TwoFingerRouter();
        // A magnify that begins opens the gesture first.
        Assert.Equal("gestureBegin:began magnify:began", Show(router.Handle(Gesture("began", mag: 0.1), "native", null)));
        // The extra argument 2 scales translation (2,3) into a middle-button drag of (4,6).
        Assert.Equal("rotate:changed panDrag(4,6)/middleDrag:changed",
            Show(router.Handle(Gesture("changed", rot: 5, dx: 2, dy: 3), "native", null, 2, ProfileDefaults.PanMiddleDrag)));
        // Finish cancels the open gesture and the drag with zero deltas; a second Finish has
        // nothing left to close.
        Assert.Equal("gestureEnd:cancelled panDrag(0,0)/middleDrag:cancelled", Show(router.Finish()));
        Assert.Empty(router.Finish());
    }

    [Fact]
    public void ShortcutDeliveryStepsThroughTheFallbacks()
    {
        using var router = new TwoFingerRouter();
        var fallbacks = PresetLibrary.BuiltIn().Single(p => p.Preset == "gimp").Fallbacks;
        // With the gimp preset's fallbacks, magnification 0.25 gives two = presses, and rotation
        // -31 reports that no rotate-left shortcut exists.
        Assert.Equal("shortcut/=0 shortcut/=0 fallbackUnavailable/rotateLeft",
            Show(router.Handle(Gesture("changed", mag: 0.25, rot: -31), "shortcuts", fallbacks)));
        // A missing fallback is reported once a gesture.
        Assert.Equal("shortcut/-0", Show(router.Handle(Gesture("changed", mag: -0.2, rot: -20), "shortcuts", fallbacks)));
        // In shortcut delivery, ending the gesture emits nothing.
        Assert.Empty(router.Handle(Gesture("ended"), "shortcuts", fallbacks));
    }

    [Fact]
    public void ScrollDeliveryScrollsAndEndsWithTheGesture()
    {
        using var router = new TwoFingerRouter();
        // Magnification 0.5 becomes a vertical zoom scroll of 0.5, and the translation a scroll of
        // (1,-1).
        Assert.Equal("zoomScroll(0,0.5):changed scroll(1,-1):changed",
            Show(router.Handle(Gesture("changed", mag: 0.5, dx: 1, dy: -1), "scroll", null)));
        // ended closes both with zero deltas, in the reverse of their opening order.
        Assert.Equal("scroll(0,0):ended zoomScroll(0,0):ended", Show(router.Handle(Gesture("ended"), "scroll", null)));
        // An unknown delivery mode is badArguments, and an unknown phase is invalidField.
        Assert.Equal("badArguments", Assert.Throws<ObviNixInputException>(() => router.Handle(Gesture("changed"), "teleport", null)).Code);
        Assert.Equal("invalidField", Assert.Throws<ObviNixInputException>(() => router.Handle(Gesture("later"), "native", null)).Code);
    }
}
