/*
 * Tuning for split downloads, parallel downloads, hashing, retries and self-update. Normalize
 * raises values that are too low and clamps the parallel counts, filling in defaults for counts
 * that are zero or negative.
 */
namespace Miroro.Shared;

public sealed class UpdateConfig
{
    // 24 parallèles est trop agressif pour un gros jeu sur une connexion normale.
    // Avec beaucoup de parts, HttpClient peut timeout ou créer trop de sockets.
    private int _maxParallelDownloads = 12;
    /// <summary>
    /// Zero means automatic: Normalize derives the hashing count from the processor count.
    /// </summary>
    private int _maxParallelHashing;

    public int MaxDownloadParts { get; set; } = 24;

    public int MaxParallelDownloads
    {
        get => _maxParallelDownloads;
        set => _maxParallelDownloads = value;
    }

    public int MaxParallelHashing
    {
        get => _maxParallelHashing;
        set => _maxParallelHashing = value;
    }

    public int PartBufferSize { get; set; } = 2 * 1024 * 1024;
    public int DownloadTimeoutSeconds { get; set; } = 1800;
    public int RetryCount { get; set; } = 4;
    public bool EnableSelfUpdate { get; set; } = true;
    public bool EnableClientRepairAfterInstall { get; set; } = true;

    public void Normalize()
    {
        // Floors: at least 1 part, a 64 KiB buffer with a 2 MiB default, a 30 second timeout, and
        // 1 retry.
        MaxDownloadParts = Math.Max(1, MaxDownloadParts);
        PartBufferSize = Math.Max(64 * 1024, PartBufferSize);
        DownloadTimeoutSeconds = Math.Max(30, DownloadTimeoutSeconds);
        RetryCount = Math.Max(1, RetryCount);

        // Zero or negative gives 12, and any other value is held between 1 and 32, so 50 becomes
        // 32.
        MaxParallelDownloads = Math.Clamp(
            _maxParallelDownloads <= 0 ? 12 : _maxParallelDownloads,
            1,
            32);

        // In automatic mode, 8 processors give 8/2 = 4, and 2 processors give 1, which is raised
        // to 2. An explicit value is held between 1 and 16.
        MaxParallelHashing = _maxParallelHashing <= 0
            ? Math.Clamp(Environment.ProcessorCount / 2, 2, 4)
            : Math.Clamp(_maxParallelHashing, 1, 16);
    }
}
