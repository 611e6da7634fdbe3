namespace Miroro.Update;

/// <summary>
/// Tuning knobs for install/update. Defaults suit a local CDN or LAN host; callers may
/// override any value (including in tests) without touching production code.
/// </summary>
public sealed class InstallerOptions
{
    /// <summary>Worker count for the streaming download phase.</summary>
    public int DownloadParallelism { get; init; } = 12;

    /// <summary>Maximum unneeded bytes absorbed into a single over-fetched range request.</summary>
    public long CoalesceGapBytes { get; init; } = 1_048_576;

    /// <summary>Retry attempts per file before the whole operation fails.</summary>
    public int MaxAttempts { get; init; } = 5;

    /// <summary>
    /// Extra space required on the install drive beyond the estimated need, to absorb sparse-file
    /// allocation granularity and filesystem overhead.
    /// </summary>
    public long DiskSpaceMarginBytes { get; init; } = 512L << 20;

    /// <summary>
    /// Free-space probe. Tests inject a deterministic value; production resolves it from the
    /// filesystem.
    /// </summary>
    public Func<string, long>? FreeSpaceProvider { get; init; }

    /// <summary>Apply POSIX owner-execute bits after install. Off on Windows, where it is a no-op.</summary>
    public bool ApplyExecutableBits { get; init; } = !OperatingSystem.IsWindows();

    /// <summary>
    /// Permit a manifest older than the one in the destination to be installed. Releases
    /// normally move forward; this exists for deliberate rollback, defaulting off so a stale
    /// manifest cannot silently replace a newer install.
    /// </summary>
    public bool AllowDowngrade { get; init; }

    /// <summary>
    /// Worker count for post-install verification. Deliberately far lower than the download
    /// phase: verification is a read-heavy pass that no longer overlaps with network-bound
    /// writes, so narrow parallelism is what makes it safe to leave on by default.
    /// </summary>
    public int VerifyParallelism { get; init; } = 4;
}
