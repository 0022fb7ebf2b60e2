using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace PadWin;

public static class AdbDownload
{
    /// <summary>
    /// A larger declared or streamed body is reported as ChecksumMismatch rather than
    /// NetworkFailed, since retrying would fetch the same wrong file.
    /// </summary>
    private const long MaxBytes = 64L * 1024 * 1024; // ours is 8 MB; a bigger body is not it

    /// <summary>
    /// Staging and destination names are fixed per directory, so two concurrent extractions would
    /// delete each other's ".new" tree.
    /// </summary>
    private static readonly object ExtractGate = new();

    public static bool Matches(byte[] data, string sha256) =>
        string.Equals(Convert.ToHexString(SHA256.HashData(data)), sha256, StringComparison.OrdinalIgnoreCase);

    /// Rebuilds from scratch: a newer pin must not leave its predecessor's
    /// dlls behind inside a directory the archive does not own.
    public static void Extract(Stream zip, string destDir)
    {
        lock (ExtractGate) ExtractLocked(zip, destDir);
    }

    private static void ExtractLocked(Stream zip, string destDir)
    {
        // Trailing separators are trimmed so ".new" becomes a sibling directory, not a child of
        // dest.
        var dest = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var staging = dest + ".new";

        // A staging tree left over from an interrupted run is discarded before reuse.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        try
        {
            // leaveOpen keeps the caller's stream alive; the caller owns and disposes it.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true))
                foreach (var name in AdbPin.Files)
                {
                    // Archives may use either separator, so names are compared after turning
                    // backslashes into slashes.
                    var entry = archive.Entries.FirstOrDefault(e =>
                        string.Equals(e.FullName.Replace('\\', '/'), $"platform-tools/{name}", StringComparison.OrdinalIgnoreCase));

                    // A missing exe or dll means it is the wrong archive; an archive
                    // without NOTICE/source.properties is accepted as it stands.
                    if (entry is null)
                    {
                        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                         || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException($"platform-tools/{name} is not in the archive");
                        continue;
                    }

                    // Only the listed names are written, flattened into staging, so no other entry
                    // path in the archive can reach the file system.
                    entry.ExtractToFile(Path.Combine(staging, name), overwrite: true);
                }

            // There is a short gap here where neither the old nor the new tree exists at dest.
            if (Directory.Exists(dest)) Directory.Delete(dest, true);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            Directory.Move(staging, dest);
        }
        catch
        {
            // Cleanup failures are swallowed so the original exception is the one rethrown.
            try { Directory.Delete(staging, true); } catch { }
            throw;
        }
    }

    /// Nothing is replaced until the new tree is complete: a failed or partial
    /// extraction must leave the adb the callers were already in.
    public static async Task<AdbDownloadResult> FetchAsync(
        HttpClient http, string url, string sha256, string destDir, CancellationToken cancel = default)
    {
        byte[] bytes;
        try
        {
            // Headers-only so the size limit can be enforced before the body is buffered.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return AdbDownloadResult.NetworkFailed;
            if (response.Content.Headers.ContentLength is { } declared && declared > MaxBytes)
                return AdbDownloadResult.ChecksumMismatch;

            using var body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(chunk, cancel).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, read);
                if (buffer.Length > MaxBytes) return AdbDownloadResult.ChecksumMismatch;
            }
            bytes = buffer.ToArray();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            return AdbDownloadResult.NetworkFailed;
        }

        // The full body is hashed before any file is written, so a tampered or truncated download
        // never reaches disk.
        if (!Matches(bytes, sha256)) return AdbDownloadResult.ChecksumMismatch;

        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            Extract(stream, destDir);
            return AdbDownloadResult.Installed;
        }
        catch (InvalidDataException) { return AdbDownloadResult.ChecksumMismatch; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return AdbDownloadResult.WriteFailed;
        }
    }

    /// One pair of eyes on the pin: windows, tray item and settings row ask
    /// together, and attach to the transfer rather than starting a second one.
    public static readonly SingleFlight<AdbDownloadResult> Job = new();
}

/// Joins callers that ask while a run is still going; queueing another run
/// instead would download the pinned 8 MB again.
public sealed class SingleFlight<T>
{
    private readonly object _gate = new();
    private Task<T>? _current;

    public Task<T>? Running
    {
        get
        {
            lock (_gate) return _current is { IsCompleted: false } ? _current : null;
        }
    }

    public bool IsRunning => Running is not null;

    /// Starts `start` unless one is still running; hands that one back then,
    /// with `started` false so the caller knows not to clean up after it.
    public Task<T> Run(Func<Task<T>> start, out bool started)
    {
        lock (_gate)
        {
            if (_current is { IsCompleted: false } running)
            {
                started = false;
                return running;
            }

            started = true;
            // Task.Run so a synchronous prefix of `start` runs off the caller's thread and outside
            // the lock.
            return _current = Task.Run(start);
        }
    }
}
