namespace Miroro.Update;

/// <summary>
/// Quantitative outcome of an install or update. <see cref="BytesReused"/> is the figure that
/// distinguishes an incremental run from a cold clone.
/// </summary>
public sealed class InstallResult
{
    public int FilesRebuilt { get; init; }
    public long BytesDownloaded { get; init; }
    /// <summary>
    /// Zero on a cold clone; a nonzero value marks an incremental run.
    /// </summary>
    public long BytesReused { get; init; }
    public int FilesPruned { get; init; }
    public int Requests { get; init; }
    public TimeSpan Elapsed { get; init; }
}
