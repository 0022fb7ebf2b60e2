/*
 * Exercises the profile store both against a real file and in memory. It covers accepted, refused
 * and persisted upserts, deleting an edited preset, the catch-all fallback, recovery from an
 * unreadable file, skipped entries on load, preset file parsing and the classified profile list.
 * Each test instance gets its own folder under the temp path, and Dispose removes it with
 * everything in it. Tests that pass null to ProfileStore don't use a file. Documents are built as
 * raw JSON text by Doc and parsed through CoreTests.Json.
 */
using System.Text.Json;

namespace PadWin.Tests;

// The profile store through ProfileStore and ProfileSet, preset files and the profile list.
public class CoreStoreTests : IDisposable
{
    /// <summary>
    /// A fresh GUID folder per instance keeps tests apart; the folder itself is not created here.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "padwin-" + Guid.NewGuid().ToString("N"), "profiles.json");

    public void Dispose()
    {
        // Errors are swallowed so that a folder that was never created does not fail the test on
        // cleanup.
        try { Directory.Delete(Path.GetDirectoryName(_file)!, true); } catch { }
    }

    /// <summary>
    /// extra is spliced in raw right after updatedAt, so it must begin with a comma. The name is
    /// always "N " plus the key, which lets a later test see that the first name survived.
    /// </summary>
    static JsonElement Doc(string appKey, string updatedAt, string extra = "") =>
        CoreTests.Json($$"""{"appKey":"{{appKey}}","name":"N {{appKey}}","updatedAt":"{{updatedAt}}"{{extra}}}""");

    [Fact]
    public void AcceptedChangeIsSavedAndLoadsBack()
    {
        long revision;
        // The first store is disposed before the second opens the same file, so the reload sees
        // only what was saved.
        using (var store = new ProfileStore(_file))
        {
            var outcome = store.Upsert(Doc("app.exe", "2024-05-01T10:00:00Z", ""","aliases":["app2.exe"]"""));
            Assert.Equal(UpsertResult.Accepted, outcome.Result);
            Assert.True(outcome.Changed);
            Assert.Equal(store.Revision, outcome.Revision);
            Assert.Equal("app.exe", outcome.Message.GetProperty("upsert").GetProperty("appKey").GetString());
            revision = store.Revision;
        }
        using var again = new ProfileStore(_file);
        Assert.Equal(revision, again.Revision);
        Assert.Equal("app.exe", Assert.Single(again.User).AppKey);
        // Asking by an alias in another case finds the profile, so aliases survive the round trip
        // and matching ignores case.
        Assert.Equal("app.exe", again.ForApp("APP2.exe").AppKey);
    }

    [Fact]
    public void UpsertRulesStaleUnchangedInvalid()
    {
        using var store = new ProfileStore(null);
        // The half second matters: the next upsert at 10:00:00Z is half a second older and comes
        // back Stale, so timestamps compare below whole seconds.
        store.Upsert(Doc("app.exe", "2024-05-01T10:00:00.5Z"));
        var revision = store.Revision;

        var stale = store.Upsert(Doc("app.exe", "2024-05-01T10:00:00Z", ""","name":"older" """));
        Assert.Equal(UpsertResult.Stale, stale.Result);
        Assert.False(stale.Changed);
        Assert.NotNull(stale.Reason);

        // The same content under a newer updatedAt is Accepted but not Changed, so a timestamp
        // alone is not a change.
        var same = store.Upsert(Doc("app.exe", "2024-06-01T00:00:00Z"));
        Assert.Equal((UpsertResult.Accepted, false), (same.Result, same.Changed));

        // An unknown action type in a gesture slot is refused, and the reason names the slot. The
        // revision still equals the one from the first upsert, so neither the stale, the unchanged
        // nor the invalid upsert raised it.
        var invalid = store.Upsert(Doc("app.exe", "2024-07-01T00:00:00Z", ""","gestures":{"tap2":{"type":"fly"}}"""));
        Assert.Equal(UpsertResult.Invalid, invalid.Result);
        Assert.Contains("tap2", invalid.Reason);
        Assert.Equal(revision, store.Revision);
        Assert.Equal("N app.exe", store.ForApp("app.exe").Name);
    }

    [Fact]
    public void DeletingAnEditedPresetRevealsIt()
    {
        using var store = new ProfileStore(_file);
        // With no user profile for krita.exe, ForApp answers the built-in preset, whose Preset
        // name matches the library lookup.
        var krita = store.ForApp("krita.exe");
        Assert.Equal(krita.Preset, PresetLibrary.Lookup("krita.exe"));
        // The JSON text is edited to rename the profile and to put a real time in place of the
        // preset stamp, and the upsert then counts as a change.
        var edited = CoreTests.Json(krita.ToJson().Replace("\"Krita\"", "\"My Krita\"").Replace(CoreConstants.PresetUpdatedAt, "2024-01-01T00:00:00Z"));
        Assert.True(store.Upsert(edited).Changed);
        Assert.Equal("My Krita", store.ForApp("krita.exe").Name);
        // The edit shadows the preset instead of adding an entry, so the snapshot still holds as
        // many profiles as the built-in list.
        Assert.Equal(store.Snapshot().Count, PresetLibrary.BuiltIn().Count);

        // Deleting the user copy uncovers the preset below it. The result names that preset and
        // asks for a full snapshot, and ForApp answers the preset's name again.
        var deleted = store.Delete(krita.AppKey);
        Assert.True(deleted.Removed);
        Assert.True(deleted.SendSnapshot);
        Assert.Equal(krita.Preset, deleted.RevealedPreset);
        Assert.Equal("Krita", store.ForApp("krita.exe").Name);

        // A custom profile has no preset under it, so deleting it reveals nothing and needs no
        // snapshot, and a second delete finds nothing. The revision rose by exactly one, so the
        // failed delete did not raise it.
        var custom = store.Upsert(Doc("app.exe", "2024-01-01T00:00:00Z"));
        var gone = store.Delete("app.exe");
        Assert.Equal((true, false, (string?)null), (gone.Removed, gone.SendSnapshot, gone.RevealedPreset));
        Assert.False(store.Delete("app.exe").Removed);
        Assert.Equal(custom.Revision + 1, store.Revision);
    }

    [Fact]
    public void UnknownAppsFallToEveryOtherApp()
    {
        // The library is built without the catch-all preset, so until a user profile for AnyApp
        // exists an unknown app gets null.
        using var set = new ProfileSet(new PresetLibrary(PresetLibrary.BuiltIn().Where(p => p.AppKey != Profile.AnyApp)));
        Assert.Null(set.ForApp("notepad.exe"));
        set.Upsert(Doc(Profile.AnyApp, "2024-01-01T00:00:00Z"));
        Assert.Equal(Profile.AnyApp, set.ForApp("notepad.exe")!.AppKey);
        // An app with its own preset still gets that preset, not the catch-all.
        Assert.Equal("gimp", set.ForApp("gimp.exe")!.Preset);
    }

    [Fact]
    public void UnreadableFileIsKeptAndStoreStartsEmpty()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // Text that isn't JSON is not thrown away: a file named like the original plus .unreadable
        // exists afterwards, and the store starts with no user profiles.
        File.WriteAllText(_file, "{ not json");
        using var store = new ProfileStore(_file);
        Assert.Empty(store.User);
        Assert.True(File.Exists(_file + ".unreadable"));
    }

    [Fact]
    public void LoadSkipsEntriesItCannotUse()
    {
        using var set = new ProfileSet();
        // Only the first of three entries loads. One has no appKey, and A.EXE duplicates a.exe
        // when case is ignored, so two are skipped; the saved revision 7 is read back.
        var report = set.LoadJson("""{"format":1,"revision":7,"profiles":[{"appKey":"a.exe"},{"name":"no key"},{"appKey":"A.EXE"}]}""");
        Assert.Equal((1, 7L), (report.Loaded, report.Revision));
        Assert.Equal(2, report.Skipped.Count);
        // A format number the loader doesn't know throws instead of returning a report.
        Assert.Equal("unsupportedVersion",
            Assert.Throws<ObviNixInputException>(() => set.LoadJson("""{"format":2,"profiles":[]}""")).Code);
    }

    [Fact]
    public void PresetFileSkipsABadProfile()
    {
        // The squeeze slot of b.exe names an unknown pad value, so that profile is skipped with a
        // message naming it. a.exe loads stamped with the given preset name and the preset update
        // time.
        var file = PresetFormat.Parse("""{"format":1,"profiles":[{"appKey":"a.exe"},{"appKey":"b.exe","pen":{"squeeze":{"type":"pad","pad":"fly"}}}]}""", "mine");
        var p = Assert.Single(file.Profiles);
        Assert.Equal(("mine", CoreConstants.PresetUpdatedAt), (p.Preset, p.UpdatedAt));
        Assert.Contains("b.exe", Assert.Single(file.Skipped));
    }

    [Fact]
    public void ProfileListClassifiesAgainstPresets()
    {
        using var store = new ProfileStore(null);
        var gimp = store.ForApp("gimp.exe");
        // Swapping the timestamp and one word in gimp's JSON turns the preset into a user edit.
        store.Upsert(CoreTests.Json(gimp.ToJson().Replace(CoreConstants.PresetUpdatedAt, "2024-01-01T00:00:00Z").Replace("shortcuts", "scroll")));
        store.Upsert(Doc("zz.exe", "2024-01-01T00:00:00Z"));
        // The predicate tells List which keys have a preset. The edited gimp copy is EditedPreset,
        // zz.exe with no preset is Custom, and the catch-all entry sorts last as BuiltIn.
        var list = ProfileEntry.List(store.Snapshot(), store.User, k => PresetLibrary.Lookup(k) != null);
        Assert.True(list[^1].IsEveryOtherApp);
        Assert.Equal(ProfileOrigin.EditedPreset, list.Single(e => e.Profile.AppKey == gimp.AppKey).Origin);
        Assert.Equal(ProfileOrigin.Custom, list.Single(e => e.Profile.AppKey == "zz.exe").Origin);
        Assert.Equal(ProfileOrigin.BuiltIn, list[^1].Origin);
    }
}
