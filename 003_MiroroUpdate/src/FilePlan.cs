namespace Miroro.Update;

/// <summary>
/// The planner's verdict for one manifest entry. If the final SHA-256 still
/// matches, the entry is OK. Damaged entries carry chunk-reuse decisions.
/// </summary>
public sealed class FilePlan
{
    /// <summary>
    /// Status Ok is the only value that skips a rebuild; every other status sets NeedsRebuild and
    /// carries one ChunkPlan per manifest chunk.
    /// </summary>
    public required ManifestFile File { get; init; }
    public required string LocalPath { get; init; }
    public required FileStatus Status { get; init; }

    /// <summary>
    /// Chunk decisions in manifest order. Empty for clean OK files.
    /// </summary>
    public required IReadOnlyList<ChunkPlan> Chunks { get; init; }

    /// <summary>
    /// True when the local copy matched the install-state JSON cache (no hashing needed).
    /// </summary>
    public bool Trusted { get; init; }

    /// <summary>
    /// SHA-256 of the file as found, when it was hashed.
    /// </summary>
    public string? ActualSha256 { get; init; }

    /// <summary>
    /// True when the file is not correct and has to be rebuilt.
    /// </summary>
    public bool NeedsRebuild => Status != FileStatus.Ok;

    /// <summary>
    /// Staging path for the in-progress rebuild. A sibling so the final
    /// File.Move(overwrite:true) is an atomic same-volume rename.
    /// </summary>
    public string PartialPath => LocalPath + ".miroro-part";

    /// <summary>
    /// Bytes that must come from the network.
    /// </summary>
    public long BytesToDownload => Chunks.Where(c => c.Source == ChunkSource.Download).Sum(c => c.Chunk.Size);

    /// <summary>
    /// This counts both PartialFile and LocalFile chunks. Every planned chunk is either downloaded
    /// or reused, so this and BytesToDownload together add up to the total chunk size. Both are
    /// zero for OK files.
    /// </summary>
    public long BytesReusedLocally => Chunks.Where(c => c.Source != ChunkSource.Download).Sum(c => c.Chunk.Size);
}
