namespace PadWin;

/// <summary>The outcome of <see cref="AdbDownload.FetchAsync"/>.</summary>
public enum AdbDownloadResult
{
    /// <summary>Downloaded, verified, and put in place.</summary>
    Installed,
    /// <summary>No network (offline, DNS failure, connection refused).</summary>
    NetworkFailed,
    /// <summary>The file arrived but its checksum did not match.</summary>
    ChecksumMismatch,
    /// <summary>Some other I/O failure: disk full, permissions, and the like.</summary>
    WriteFailed,
}
