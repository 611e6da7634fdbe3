namespace Miroro.Update;

/// <summary>
/// Everything needed to execute an update, computed before anything is written.
/// </summary>
public sealed class InstallPlan
{
    public required Manifest Manifest { get; init; }
    public required string ClientDirectory { get; init; }

    /// <summary>
    /// One entry per manifest file, in manifest order.
    /// </summary>
    public required IReadOnlyList<FilePlan> Files { get; init; }

    /// <summary>
    /// Orphans formerly managed by Miroro.
    /// </summary>
    public required IReadOnlyList<string> PruneRelativePaths { get; init; }

    /// <summary>
    /// Only bytes actually read while hashing. Trusted files add nothing, and a damaged file with a
    /// staging copy is read twice.
    /// </summary>
    public required long BytesVerified { get; init; }
    public required TimeSpan Elapsed { get; init; }

    public int RebuildCount => Files.Count(f => f.NeedsRebuild);
    public int OkCount => Files.Count - RebuildCount;
    /// <summary>
    /// Trusted files always have Status Ok, so they are also included in OkCount.
    /// </summary>
    public int TrustedCount => Files.Count(f => f.Trusted);

    public long BytesToDownload => Files.Sum(f => f.BytesToDownload);
    public long BytesToReuse => Files.Sum(f => f.BytesReusedLocally);
    /// <summary>
    /// Uses whole file sizes, because every byte of a rebuilt file is written, whether downloaded
    /// or reused.
    /// </summary>
    public long BytesToWrite => Files.Where(f => f.NeedsRebuild).Sum(f => f.File.Size);

    /// <summary>
    /// True when the client already matches the manifest and nothing needs writing.
    /// </summary>
    public bool IsUpToDate => RebuildCount == 0 && PruneRelativePaths.Count == 0;
}
