/*
 * Checks the native input core through its managed wrappers. The core must load at the expected
 * ABI version and turn failures into ObviNixInputException codes that name the method. It also
 * supplies constants and vocabularies, and it parses, canonicalises and validates profiles. Json
 * is the shared helper that other test classes use to build elements from text.
 */
using System.Text.Json;

namespace PadWin.Tests;

// The input core as the program reaches it: the startup gate, the envelope, constants, presets
// and profiles.
public class CoreTests
{
    /// <summary>
    /// Clone gives an element that no longer depends on the parsed JsonDocument, so callers can
    /// keep it.
    /// </summary>
    internal static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    [Fact]
    public void EnsureAvailableAnswersTheCoreVersion()
    {
        // The ABI version the loaded library reports must equal the one the wrapper expects, and
        // the info object must name the crate.
        var info = ObviNixInput.EnsureAvailable();
        Assert.Equal(ObviNixInput.AbiVersion, ObviNixInput.LoadedAbiVersion());
        Assert.False(string.IsNullOrEmpty(info.GetProperty("crate").GetString()));
    }

    [Theory]
    [InlineData("no.such.method", "{}", "unknownMethod")]
    [InlineData("keys.usKey", "{}", "badArguments")]
    [InlineData("keys.usKey", "[1,", "invalidJson")]
    [InlineData("handle.release", "{\"handle\":\"x\"}", "badArguments")]
    [InlineData("profileStore.revision", "{\"handle\":987654}", "unknownHandle")]
    public void CoreFailuresComeBackAsErrorCodes(string method, string args, string code)
    {
        // Each row pairs a call the core refuses with the code it must return: an unknown method,
        // missing or mistyped arguments, broken JSON, and a handle number that names nothing.
        var e = Assert.Throws<ObviNixInputException>(() => ObviNixInput.CallJson(method, args));
        Assert.Equal(code, e.Code);
        Assert.Equal(method, e.Method);
    }

    [Fact]
    public void LoadFailureFindsTheCoreBesideTheApp()
    {
        // The core is next to the test dll, so a DllNotFoundException means a dependency is missing.
        var text = ObviNixInput.DescribeLoadFailure(new DllNotFoundException());
        Assert.Contains("libobvinix_input_ffi", text);
        Assert.Contains("can't be loaded", text);
    }

    [Fact]
    public void ConstantsAndVocabulariesComeFromTheCore()
    {
        Assert.Equal(0xE0, CoreConstants.HidLeftControl);
        Assert.Equal(0xE7, CoreConstants.HidRightCommand);
        Assert.True(CoreKeys.IsModifierHid(CoreConstants.HidRightShift));
        Assert.False(CoreKeys.IsModifierHid(0x04));
        Assert.Contains(NoticeCode.KeyUnavailable, WireV2.NoticeCodes());
        Assert.Equal("middleDrag", ProfileDefaults.PanMiddleDrag);
        // padAction holds nine values. Asking for a value outside a vocabulary and asking for a
        // constant that doesn't exist fail with different codes.
        Assert.Equal(9, CoreConstants.Vocabulary("padAction").Count);
        Assert.Equal("unknownValue",
            Assert.Throws<ObviNixInputException>(() => CoreConstants.Value("panDelivery", "Scroll")).Code);
        Assert.Equal("unknownConstant", Assert.Throws<ObviNixInputException>(() => CoreConstants.Text("nope")).Code);
    }

    [Fact]
    public void BuiltInPresetsAreStampedAndFoundByAlias()
    {
        var presets = PresetLibrary.BuiltIn();
        Assert.Contains(presets, p => p.AppKey == Profile.AnyApp);
        Assert.All(presets, p => Assert.Equal(CoreConstants.PresetUpdatedAt, p.UpdatedAt));
        // Every built-in preset carries the shared preset stamp and passes strict validation,
        // which also rejects unknown members.
        Assert.All(presets, p => Assert.Null(p.Validate(strict: true)));
        var krita = presets.Single(p => p.Aliases.Contains("krita.exe"));
        // Lookup finds a preset by alias in any case and by its own app key, and returns null for
        // an app with no preset.
        Assert.Equal(krita.Preset, PresetLibrary.Lookup("KRITA.EXE"));
        Assert.Equal(krita.Preset, PresetLibrary.Lookup(krita.AppKey));
        Assert.Null(PresetLibrary.Lookup("notepad.exe"));
    }

    [Fact]
    public void ParsedProfileIsCanonical()
    {
        // Parse canonicalises the text. The name falls back to the app key, the alias equal to the
        // key is dropped, and a missing updatedAt takes the migration stamp. Unknown members such
        // as extra are removed, and AppliesTo then matches aliases without regard to case.
        var p = Profile.Parse("""{"appKey":"paint.exe","aliases":["paint.exe","mspaint.exe"],"extra":1,"defaults":{"pan":"spaceDrag"}}""");
        Assert.Equal("paint.exe", p.Name);
        Assert.Equal(["mspaint.exe"], p.Aliases);
        Assert.Equal(CoreConstants.MigratedUpdatedAt, p.UpdatedAt);
        Assert.False(p.Json.TryGetProperty("extra", out _));
        Assert.True(p.AppliesTo("MSPaint.exe"));
        Assert.False(p.AppliesTo("other.exe"));
        // The profile's own values over the core's.
        Assert.Equal(ProfileDefaults.PanSpaceDrag, p.Defaults.Pan);
        Assert.Equal(ProfileDefaults.None.Delivery, p.Defaults.Delivery);
    }

    /// <summary>
    /// A missing appKey and an unreadable timestamp are invalid profiles. A schema the parser
    /// doesn't know is unsupported, and cut-off text is invalid JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"name":"x"}""", "invalidProfile")]
    [InlineData("""{"appKey":"a","schema":2}""", "unsupportedVersion")]
    [InlineData("""{"appKey":"a","updatedAt":"yesterday"}""", "invalidProfile")]
    [InlineData("""{"appKey":"a",""", "invalidJson")]
    public void BadProfileTextIsRefused(string text, string code) =>
        Assert.Equal(code, Assert.Throws<ObviNixInputException>(() => Profile.Parse(text)).Code);

    /// <summary>
    /// Without strict an unknown member passes, while strict names it, even inside a pen slot. Bad
    /// values such as an unknown button, an unknown colour or a zero zoom step are reported even
    /// without strict, and the message contains the field's path.
    /// </summary>
    [Theory]
    [InlineData("""{"appKey":"a","junk":1}""", false, null)]
    [InlineData("""{"appKey":"a","junk":1}""", true, "junk")]
    [InlineData("""{"appKey":"a","pen":{"tail":{"type":"none"}}}""", true, "pen.tail")]
    [InlineData("""{"appKey":"a","gestures":{"tap2":{"type":"click","button":"top"}}}""", false, "tap2.button")]
    [InlineData("""{"appKey":"a","groups":[{"name":"G","keys":[{"name":"K","action":{"type":"none"},"color":"pink"}]}]}""", false, "color")]
    [InlineData("""{"appKey":"a","defaults":{"zoomStep":0}}""", false, "zoomStep")]
    public void ValidateNamesTheBadField(string text, bool strict, string? field)
    {
        // FromCore keeps the element as given, without Parse's canonicalising, so validation still
        // sees the junk member.
        var error = Profile.FromCore(Json(text)).Validate(strict);
        if (field is null) Assert.Null(error);
        else Assert.Contains(field, error);
    }

    [Fact]
    public void EverySlotHasADefaultAction()
    {
        // Every gesture and pen slot has a default whose type is one of the core's action types;
        // the default of a slot that doesn't exist throws.
        foreach (var slot in ActionSlots.Gestures.Concat(ActionSlots.Pen))
            Assert.Contains(ProfileActions.Type(ActionSlots.Default(slot)), CoreConstants.Vocabulary("actionType"));
        Assert.Throws<ObviNixInputException>(() => ActionSlots.Default("tail"));
    }
}
