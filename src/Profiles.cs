/*
 * Keeps a profile set in memory and mirrors it to an optional JSON file. The constructor loads the
 * file once, and each upsert or delete that reports a change rewrites the whole file while holding
 * the store's lock. Reads pass straight through to the set without taking that lock. A byte writer
 * alongside appends fixed-width numbers to a memory buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PadWin;

/// <summary>File-backed SET_PROFILE store. Loads the profile file at start,
/// rewrites it on change.</summary>
public sealed class ProfileStore : IDisposable
{
    private readonly string? _file;
    private readonly ProfileSet _set;
    private readonly object _gate = new();   // all mutations under one writer lock, so file order = revision order

    public ProfileStore(string? file, PresetLibrary? presets = null)
    {
        _file = file;
        _set = new ProfileSet(presets);
        // Load runs during construction, so a null or missing file simply leaves the set empty.
        Load();
    }

    public long Revision => _set.Revision;

    public IReadOnlyList<Profile> Snapshot() => _set.Snapshot();

    public IReadOnlyList<Profile> User => _set.User;

    public JsonElement SnapshotMessage() => _set.SnapshotMessage();

    public Profile ForApp(string? appKey) => _set.ForApp(appKey);

    public UpsertOutcome Upsert(JsonElement profile)
    {
        lock (_gate)
        {
            var outcome = _set.Upsert(profile);
            // An upsert that changes nothing leaves the file untouched.
            if (outcome.Changed) SaveLocked();
            return outcome;
        }
    }

    public UpsertOutcome Upsert(Profile profile) => Upsert(profile.Json);

    public DeleteOutcome Delete(string appKey)
    {
        lock (_gate)
        {
            var result = _set.Delete(appKey);
            if (result.Removed) SaveLocked();
            return result;
        }
    }

    public void Dispose() => _set.Dispose();

    // ---- persistence -------------------------------------------------------

    private void Load()
    {
        if (_file == null || !File.Exists(_file)) return;
        try
        {
            var report = _set.LoadJson(File.ReadAllText(_file));
            Console.WriteLine($"[profiles] {report.Loaded} profiles, revision {report.Revision}");
            foreach (var s in report.Skipped) Console.WriteLine("[profiles] skipped " + s);
        }
        catch (Exception e) when (e is ObviNixInputException or IOException or UnauthorizedAccessException)
        {
            // The bad file is copied aside because the next save will overwrite it; if the copy
            // itself fails, that failure is ignored.
            try { File.Copy(_file, _file + ".unreadable", overwrite: true); } catch { }
            Console.WriteLine($"[profiles] {_file} is unreadable ({e.Message}); starting empty, kept a copy");
        }
    }

    private void SaveLocked()
    {
        if (_file == null) return;
        try
        {
            var dir = Path.GetDirectoryName(_file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writing a temp file and then moving it over the target means an interrupted write
            // leaves the previous file whole.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, _set.SaveJson(), new UTF8Encoding(false));
            File.Move(tmp, _file, overwrite: true);
        }
        catch (Exception e)
        {
            // Failures are only logged, so memory keeps the change and can differ from disk until
            // a later save succeeds.
            Console.WriteLine("[profiles] save failed: " + e.Message);
        }
    }
}

/// <summary>Little-endian binary writer for report snapshots.</summary>
public sealed class ByteWriter
{
    private readonly MemoryStream _s = new();

    public void U8(int v) => _s.WriteByte((byte)v);
    /// <summary>
    /// Casts keep only the low bits, e.g. U16(70000) writes 4464, and TryWriteBytes uses the
    /// machine's byte order.
    /// </summary>
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BitConverter.TryWriteBytes(b, (ushort)v); _s.Write(b); }
    public void U32(long v) { Span<byte> b = stackalloc byte[4]; BitConverter.TryWriteBytes(b, (uint)v); _s.Write(b); }
    public void F32(float v) { Span<byte> b = stackalloc byte[4]; BitConverter.TryWriteBytes(b, v); _s.Write(b); }
    public void F64(double v) { Span<byte> b = stackalloc byte[8]; BitConverter.TryWriteBytes(b, v); _s.Write(b); }
    public void Bytes(ReadOnlySpan<byte> b) => _s.Write(b);
    public byte[] ToArray() => _s.ToArray();
}
