/*
 * Verifies an installed client against a manifest and builds an InstallPlan. The only thing it
 * writes is the deletion of stale staging files. PlanAsync spreads manifest entries over a bounded
 * parallel loop, and each entry goes through PlanFileAsync. That method settles the file from the
 * install-state cache, a size check, or one sequential SHA-256 pass that also hashes each chunk.
 * For damaged files, Rebuild turns chunk hashes from the local file and from any leftover
 * ".miroro-part" file into per-chunk sources. Workers share a byte counter updated through
 * Interlocked and a lock-guarded SpeedReporter. Afterwards, results are put back into manifest
 * order and ComputePrune lists orphans recorded in the earlier state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Miroro.Update;

/// <summary>
/// With the default HashParallelism, 16 processors give 8, which is clamped to 4, and 2 processors
/// give 1, which is raised to 2. PlanAsync also applies Math.Max(1, …), so an explicit 0 or a
/// negative value runs one file at a time.
/// </summary>
public sealed class PlannerOptions
{
    /// <summary>
    /// Re-verify every file's bytes even when the install-state cache trusts it.
    /// </summary>
    public bool ForceVerify { get; init; }

    /// <summary>
    /// Bounded parallelism for hashing (2-4 by default).
    /// </summary>
    public int HashParallelism { get; init; }
        = Math.Clamp(Environment.ProcessorCount / 2, 2, 4);
}

public static class InstallPlanner
{
    /// <summary>
    /// Verify the whole client and build the full plan. Hashes everything once;
    /// a damaged file reuses its already-hashed chunks instead of hashing again.
    /// </summary>
    public static async Task<InstallPlan> PlanAsync(
        Manifest manifest, string clientDirectory, InstallState? state,
        PlannerOptions options, IUpdateProgress progress, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        progress.Stage(UpdateStage.Verification);

        // This total only counts existing files the cache does not trust. Bytes hashed from
        // staging files, or hashed twice for a size mismatch, are not included, so the reported
        // bytes can exceed it.
        long bytesToVerify = EstimateBytesToVerify(manifest, clientDirectory, state, options.ForceVerify);
        long verifiedBytes = 0;
        int processed = 0;
        // Clamped to 1 so the percentage division stays defined. With an empty manifest the loop
        // body never runs.
        int total = Math.Max(1, manifest.Files.Count);

        var results = new ConcurrentDictionary<int, FilePlan>();
        var speedReporter = new SpeedReporter(progress, bytesToVerify);

        await Parallel.ForEachAsync(
            manifest.Files.Select((file, index) => (file, index)).ToList(),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.HashParallelism), CancellationToken = cancellationToken },
            async (item, token) =>
            {
                FilePlan plan;
                try
                {
                    plan = await PlanFileAsync(manifest, clientDirectory, state, options.ForceVerify,
                        item.file, token, bytes =>
                        {
                            // Interlocked.Add returns the running total across all workers. That
                            // value, not the per-call delta, is what SpeedReporter expects.
                            long current = Interlocked.Add(ref verifiedBytes, bytes);
                            speedReporter.Report(current);
                            progress.Activity();
                        });
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Only IO and access errors are wrapped, with FileLocked passed to Wrap. The
                    // rethrow attaches the failing manifest path. Cancellation and other
                    // exceptions propagate unchanged.
                    var wrapped = UpdateException.Wrap(exception, UpdateErrorKind.FileLocked);
                    throw new UpdateException(wrapped.Kind, wrapped.Message, exception, item.file.Path) { Files = [item.file.Path] };
                }

                results[item.index] = plan;

                int done = Interlocked.Increment(ref processed);
                // Stage text is throttled to every 25th file plus the last one. For example, with
                // 60 files updates appear at 25, 50 and 60.
                if (done % 25 == 0 || done == total)
                {
                    progress.StageProgress(done * 100.0 / total);
                    progress.Detail($"Verification {done}/{total} : {item.file.Path}");
                }
            });

        // Every index is present here, because any worker failure throws out of ForEachAsync
        // before this line runs.
        var files = Enumerable.Range(0, manifest.Files.Count).Select(i => results[i]).ToList();
        var prune = ComputePrune(manifest, clientDirectory, state);

        // Forced so the final byte count is shown even if the last report was under 500 ms ago.
        speedReporter.Report(verifiedBytes, force: true);
        progress.StageProgress(100);

        return new InstallPlan
        {
            Manifest = manifest,
            ClientDirectory = clientDirectory,
            Files = files,
            PruneRelativePaths = prune,
            BytesVerified = verifiedBytes,
            Elapsed = clock.Elapsed
        };
    }

    static long EstimateBytesToVerify(Manifest manifest, string clientDirectory,
        InstallState? state, bool forceVerify)
    {
        long total = 0;
        foreach (var file in manifest.Files)
        {
            FileInfo info;
            // Paths that PathRules.Resolve rejects are simply left out of the estimate.
            try { info = new FileInfo(PathRules.Resolve(clientDirectory, file.Path)); }
            catch (UpdateException) { continue; }

            if (!info.Exists) continue;
            // Mirrors the trust check in PlanFileAsync, so files that will not be read do not
            // inflate the total.
            if (!forceVerify && state?.IsTrusted(file.Path, info, file.Sha256) == true) continue;
            total += info.Length;
        }
        return total;
    }

    /// <summary>
    /// Checks run in order: missing, wrong size, cache trust, empty file, full hash. The size check
    /// comes before trust, so a cache entry cannot mark a wrong-length file OK.
    /// </summary>
    static async Task<FilePlan> PlanFileAsync(
        Manifest manifest, string clientDirectory, InstallState? state, bool forceVerify,
        ManifestFile file, CancellationToken cancellationToken, Action<long> onBytes)
    {
        string localPath = PathRules.Resolve(clientDirectory, file.Path);
        var chunks = file.GetChunks(manifest.ChunkSize);
        var info = new FileInfo(localPath);

        if (!info.Exists)
        {
            // With no local file, only a leftover staging file can supply chunks, so the local
            // chunk hashes are null.
            return Rebuild(file, localPath, FileStatus.Missing, chunks, null,
                await PartialChunksAsync(localPath, chunks, file.Size, cancellationToken, onBytes));
        }

        if (info.Length != file.Size)
        {
            // A changed size is proof of damage, so there is nothing to trust.
            // The leading chunk hashes still feed straight into the plan.
            var hashed = await HashFileAndChunksAsync(localPath, chunks, cancellationToken, onBytes);
            // Any staging file is hashed as well. Rebuild prefers its chunks over the damaged
            // file's.
            var partial = await PartialChunksAsync(localPath, chunks, file.Size, cancellationToken, onBytes);
            return Rebuild(file, localPath, FileStatus.SizeMismatch, chunks, hashed.ChunkSha256, partial, hashed.FileSha256);
        }

        // Tier 1: trust the JSON cache without reading the file at all.
        if (!forceVerify && state?.IsTrusted(file.Path, info, file.Sha256) == true)
        {
            // Trusted files are never read, so ActualSha256 stays null.
            return new FilePlan
            {
                File = file, LocalPath = localPath, Status = FileStatus.Ok,
                Chunks = [], Trusted = true
            };
        }

        // Empty files: only the empty hash can be right.
        if (file.Size == 0)
        {
            // The length already equals 0 here, so nothing is read. The manifest hash is recorded
            // as the actual one.
            return new FilePlan
            {
                File = file, LocalPath = localPath, Status = FileStatus.Ok,
                Chunks = [], ActualSha256 = file.Sha256
            };
        }

        var whole = await HashFileAndChunksAsync(localPath, chunks, cancellationToken, onBytes);
        // FileSha256 is null when the chunk total differs from the file length. That case falls
        // through as damaged.
        if (whole.FileSha256 is not null && whole.FileSha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return new FilePlan
            {
                File = file, LocalPath = localPath, Status = FileStatus.Ok,
                Chunks = [], ActualSha256 = whole.FileSha256
            };
        }

        // Damaged: a healthy prefix means a crashed update left a partial file.
        var partialShas = await PartialChunksAsync(localPath, chunks, file.Size, cancellationToken, onBytes);
        return Rebuild(file, localPath, FileStatus.HashMismatch, chunks, whole.ChunkSha256, partialShas, whole.FileSha256);
    }

    /// <summary>
    /// For each chunk, the staging file is tried first, then the damaged local file, and otherwise
    /// the chunk is downloaded. For example, with 3 chunks, if the staging file matches chunk 0 and
    /// the local file matches chunk 2, the sources are PartialFile, Download, LocalFile.
    /// </summary>
    static FilePlan Rebuild(ManifestFile file, string localPath, FileStatus status,
        IReadOnlyList<ChunkInfo> chunks, IReadOnlyList<string>? localChunkShas,
        IReadOnlyList<string>? partialChunkShas, string? actualSha256 = null)
    {
        var decisions = new List<ChunkPlan>(chunks.Count);
        for (int i = 0; i < chunks.Count; i++)
        {
            var chunk = chunks[i];
            // Hash lists may hold nulls for chunks the file was too short to complete. Matches
            // treats a null as a non-match.
            if (partialChunkShas is not null && i < partialChunkShas.Count && Matches(partialChunkShas[i], chunk.Sha256))
                decisions.Add(new ChunkPlan(chunk, ChunkSource.PartialFile));
            else if (localChunkShas is not null && i < localChunkShas.Count && Matches(localChunkShas[i], chunk.Sha256))
                decisions.Add(new ChunkPlan(chunk, ChunkSource.LocalFile));
            else
                decisions.Add(new ChunkPlan(chunk, ChunkSource.Download));
        }

        return new FilePlan
        {
            File = file,
            LocalPath = localPath,
            Status = status,
            Chunks = decisions,
            ActualSha256 = actualSha256
        };
    }

    /// <summary>
    /// Hex digests are compared without regard to case, so upper- and lowercase hashes agree.
    /// </summary>
    static bool Matches(string? actual, string expected) =>
        actual is not null && actual.Equals(expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Chunk hashes of a crashed update's leftover partial file, if it is usable.
    /// Returning null means there is nothing to reuse from it.
    /// </summary>
    static async Task<IReadOnlyList<string>?> PartialChunksAsync(
        string localPath, IReadOnlyList<ChunkInfo> chunks, long expectedSize, CancellationToken cancellationToken, Action<long> onBytes)
    {
        // Uses the same suffix as FilePlan.PartialPath.
        var info = new FileInfo(localPath + ".miroro-part");
        if (!info.Exists) return null;
        // A staging file is only usable at exactly the target size. Zero-byte targets have nothing
        // to reuse. Failures to delete are swallowed so planning continues.
        if (info.Length != expectedSize || expectedSize == 0)
        {
            // Stale staging file from a different build; safe to remove.
            try { info.Delete(); } catch { }
            return null;
        }

        // Only the chunk hashes matter here. The whole-file hash of the staging file is discarded.
        return (await HashFileAndChunksAsync(info.FullName, chunks, cancellationToken, onBytes)).ChunkSha256;
    }

    sealed record HashedFile(string? FileSha256, IReadOnlyList<string> ChunkSha256);

    /// <summary>
    /// Hash a file's leading chunks while computing its whole-file hash in the
    /// same sequential read. The whole-file hash is null when the file's length
    /// differs from the chunks' total, which callers treat as a mismatch.
    /// </summary>
    static async Task<HashedFile> HashFileAndChunksAsync(
        string path, IReadOnlyList<ChunkInfo> chunks, CancellationToken cancellationToken, Action<long> onBytes)
    {
        await using FileStream stream = Hashing.OpenRead(path);
        long length = stream.Length;
        // The expected length is the end of the last chunk. For example, a last chunk at offset 8
        // MiB with size 1 MiB gives 9 MiB.
        long expectedLength = chunks.Count == 0 ? 0
            : chunks[^1].FileOffset + chunks[^1].Size;

        using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var chunkHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var shas = new string[chunks.Count];
        var buffer = new byte[1024 * 1024];

        int chunkIndex = 0;
        long chunkPos = 0;
        long position = 0;
        while (position < length)
        {
            // Reads are capped at the length measured when the stream opened. A zero-byte read (a
            // file that shrank) ends the loop early.
            int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length - position)), cancellationToken);
            if (read == 0) break;

            fileHash.AppendData(buffer, 0, read);
            onBytes(read);

            int offset = 0;
            // One read can finish one chunk and start the next. For example, with 1.5 MiB chunks,
            // the first 1 MiB read fills part of chunk 0. The second read gives 0.5 MiB to finish
            // chunk 0 and 0.5 MiB to chunk 1. Bytes past the last chunk only feed the file hash.
            while (offset < read && chunkIndex < chunks.Count)
            {
                long chunkSize = chunks[chunkIndex].Size;
                int take = (int)Math.Min(read - offset, chunkSize - chunkPos);
                chunkHash.AppendData(buffer, offset, take);
                chunkPos += take;
                offset += take;

                // Chunks never completed keep the array's default null entry.
                if (chunkPos == chunkSize)
                {
                    shas[chunkIndex] = Hashing.ToHex(chunkHash.GetHashAndReset());
                    chunkIndex++;
                    chunkPos = 0;
                }
            }

            position += read;
        }

        // The whole-file hash is only produced when the length matches the chunk total. Otherwise
        // callers see null.
        string? fileSha = length == expectedLength ? Hashing.ToHex(fileHash.GetHashAndReset()) : null;
        return new HashedFile(fileSha, shas);
    }

    /// <summary>
    /// Files present on disk that the manifest no longer mentions, and that
    /// Miroro itself wrote last time, so stray files are never touched.
    /// </summary>
    static List<string> ComputePrune(Manifest manifest, string clientDirectory, InstallState? state)
    {
        var orphans = new List<string>();
        // Without earlier state, nothing is known to have been written here, so nothing is pruned.
        if (state is null || state.Files.Count == 0) return orphans;

        // Paths are compared after PathRules.Normalize and without regard to case. A manifest
        // entry that differs only in case or form therefore does not count as an orphan.
        var manifestPaths = new HashSet<string>(
            manifest.Files.Select(f => PathRules.Normalize(f.Path)), StringComparer.OrdinalIgnoreCase);

        foreach (var previous in state.Files.Keys)
        {
            string normalized = PathRules.Normalize(previous);
            if (manifestPaths.Contains(normalized)) continue;
            // Unsafe or excluded recorded paths are never proposed for removal.
            if (!PathRules.IsSafeRelative(previous) || PathRules.IsExcluded(previous, PathRules.DefaultExcludedGlobs)) continue;

            try
            {
                string full = PathRules.Resolve(clientDirectory, previous);
                // Only recorded files that still exist are listed. Paths that fail to resolve are
                // skipped.
                if (File.Exists(full)) orphans.Add(previous);
            }
            catch (UpdateException) { }
        }

        return orphans;
    }

    /// <summary>
    /// Throttles speed callbacks to twice a second so the HUD does not flicker.
    /// </summary>
    internal sealed class SpeedReporter
    {
        readonly IUpdateProgress _progress;
        readonly long _total;
        readonly Stopwatch _watch = Stopwatch.StartNew();
        readonly object _sync = new();
        TimeSpan _lastReport;
        /// <summary>
        /// _lastReport and _lastBytes are read and written only under _sync.
        /// </summary>
        long _lastBytes;

        public SpeedReporter(IUpdateProgress progress, long total)
        {
            _progress = progress;
            _total = total;
        }

        public void Report(long current, bool force = false)
        {
            lock (_sync)
            {
                TimeSpan now = _watch.Elapsed;
                TimeSpan elapsed = now - _lastReport;
                // _lastReport starts at zero, so the first report comes 500 ms after construction
                // unless forced.
                if (!force && elapsed < TimeSpan.FromMilliseconds(500)) return;

                double seconds = elapsed.TotalSeconds;
                // Speed is the bytes since the last report divided by the time since it. For
                // example, 30 MB over 0.5 s gives 60 MB/s. Workers can arrive with a smaller
                // current than the one last stored, so the delta can be negative. Math.Max clamps
                // that to 0.
                long speed = seconds > 0 ? (long)((current - _lastBytes) / seconds) : 0;
                _lastReport = now;
                _lastBytes = current;

                _progress.Bytes(current, _total, Math.Max(0, speed));
            }
        }
    }
}
