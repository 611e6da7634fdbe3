/*
 * Applies an install plan to the client directory. It checks the version and free space, marks the
 * saved state as in progress, and then drives a Run through three ordered passes: rebuild, prune
 * and verify. Rebuild prepares each partial file from reusable local blocks and merges the blocks
 * still missing into ranged requests per pack. Those requests are downloaded in parallel, and each
 * file is hashed, moved into place and recorded once its last block lands. The shared InstallState
 * is locked whenever it changes and is saved throttled during the run, forced at the end, and
 * forced again on failure so that finished files survive a retry.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;

namespace Miroro.Update;

/// <summary>Exécute un plan d'installation : télécharge, reconstruit et enregistre les fichiers.</summary>
public static class ClientInstaller
{
    /// <summary>Une requête de plage ne couvre pas plus que ceci, pour garder les travailleurs occupés.</summary>
    const long MaxRangeBytes = 32L * 1024 * 1024;
    /// <summary>
    /// A transient lock is retried after 500, 1000, 1500 and 2000 ms. The fifth failure is
    /// classified by LocalFailure instead of being retried.
    /// </summary>
    const int LockAttempts = 5;

    /// <summary>
    /// Exécute <paramref name="plan"/> dans <see cref="InstallPlan.ClientDirectory"/> : chaque fichier
    /// à refaire est reconstruit dans <c>&lt;fichier&gt;.miroro-part</c> (blocs du fichier partiel, du
    /// fichier local, ou téléchargés par plages des paquets), contrôlé puis mis à sa place ; les
    /// orphelins sont élagués, les fichiers refaits revérifiés et <paramref name="state"/> enregistré.
    /// Seules les entrées d'état des fichiers du plan changent (un manifeste partiel est permis).
    /// </summary>
    public static async Task<InstallResult> ExecuteAsync(InstallPlan plan, string baseUrl, HttpDownloader http,
        InstallState state, InstallerOptions options, IUpdateProgress progress, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var manifest = plan.Manifest;
        var directory = plan.ClientDirectory;
        // A manifest older than the installed version is refused unless downgrades are allowed
        // explicitly; the same or newer versions proceed.
        if (manifest.Version < state.Version && !options.AllowDowngrade)
            throw new UpdateException(UpdateErrorKind.ManifestOutdated,
                $"Le manifeste (version {manifest.Version}) est plus ancien que l'installation (version {state.Version}).",
                null, $"installed={state.Version} manifest={manifest.Version}");

        // The disk check is skipped when nothing needs writing, so a prune-only or verify-only
        // plan works even on a full disk.
        if (plan.BytesToWrite > 0)
        {
            // An injected FreeSpaceProvider takes precedence over the real disk query.
            var free = options.FreeSpaceProvider?.Invoke(directory) ?? DiskSpace.GetAvailableBytes(directory);
            var required = plan.BytesToWrite + options.DiskSpaceMarginBytes;
            // Négatif : espace libre inconnu, le contrôle est sauté.
            if (free >= 0 && free < required)
                throw new UpdateException(UpdateErrorKind.InsufficientDiskSpace,
                    $"Espace disque insuffisant : {FormatBytes(required)} necessaires, {FormatBytes(free)} libres.",
                    null, $"required={required} free={free}");
        }

        try
        {
            Directory.CreateDirectory(directory);
            // InProgress is saved before any file is touched and is cleared only after all three
            // passes succeed, so an interrupted run leaves the state marked as unfinished.
            state.InProgress = true;
            state.Save(directory);
        }
        catch (UnauthorizedAccessException ex)
        {
            // An unwritable directory gets its own error kind, with the directory listed as the
            // affected file.
            throw new UpdateException(UpdateErrorKind.DirectoryNotWritable, ex.Message, ex, directory) { Files = [directory] };
        }
        catch (IOException ex)
        {
            throw LocalFailure(ex, directory);
        }

        var run = new Run(plan, baseUrl, http, state, options, progress);
        try
        {
            // The order matters: pruning runs only after every rebuild has succeeded, and
            // verification rereads exactly the files rebuilt here.
            await run.RebuildAsync(cancellationToken);
            await run.PruneAsync(cancellationToken);
            await run.VerifyAsync(cancellationToken);

            lock (state)
            {
                // Les fichiers bons mais hachés par le planificateur entrent dans l'état : le
                // prochain passage leur fait confiance sans les relire.
                foreach (var file in plan.Files.Where(f => !f.NeedsRebuild && !f.Trusted))
                {
                    // A file that cannot be stat'ed at this point is simply left out of the state
                    // instead of failing the install.
                    try { state.Record(file.File.Path, new FileInfo(file.LocalPath), file.File.Sha256); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                state.Version = manifest.Version;
                state.Platform = manifest.Platform;
                // The state keeps the SHA-256 of the manifest's JSON bytes alongside its version
                // and platform.
                state.ManifestSha256 = Hashing.ToHex(SHA256.HashData(manifest.ToJsonBytes()));
                state.InProgress = false;
            }
            run.SaveState(force: true);
        }
        catch
        {
            // Les fichiers déjà en place restent enregistrés : une reprise ne les refait pas.
            try { run.SaveState(force: true); } catch { }
            // The original exception is rethrown after the best-effort save; a failure while
            // saving is swallowed so it cannot mask that exception.
            throw;
        }

        progress.Log($"Installation terminee : {run.FilesRebuilt} fichier(s) refait(s), {FormatBytes(run.BytesDownloaded)} telecharges, " +
                     $"{FormatBytes(run.BytesReused)} reutilises, {run.FilesPruned} elague(s), {run.Requests} requete(s).");
        return new InstallResult
        {
            FilesRebuilt = run.FilesRebuilt,
            BytesDownloaded = run.BytesDownloaded,
            BytesReused = run.BytesReused,
            FilesPruned = run.FilesPruned,
            Requests = run.Requests,
            Elapsed = clock.Elapsed
        };
    }

    /// <summary>Erreur disque d'un fichier local, classée par <see cref="UpdateException.Wrap"/>, fichier listé.</summary>
    static UpdateException LocalFailure(Exception exception, string path)
    {
        // An exception that already lists its files has been classified before and is returned
        // unchanged, so nested OnDiskAsync calls do not wrap it twice.
        if (exception is UpdateException { Files.Count: > 0 } known) return known;
        var wrapped = UpdateException.Wrap(exception, UpdateErrorKind.FileLocked);
        // The wrapped detail is kept when present; otherwise the path becomes the detail.
        return new UpdateException(wrapped.Kind, wrapped.Message, exception, wrapped.Detail.Length > 0 ? wrapped.Detail : path)
        {
            Files = [path]
        };
    }

    /// <summary>Opération sur un fichier local : un verrou passager est réessayé, le reste classé.</summary>
    static async Task OnDiskAsync(string path, Func<Task> action, CancellationToken cancellationToken)
    {
        // The action may run several times, so callers' lambdas must reset any state they build.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await action();
                return;
            }
            catch (Exception ex) when (attempt < LockAttempts && UpdateException.IsTransientLock(ex))
            {
                // The delay grows linearly and honours cancellation.
                await Task.Delay(500 * attempt, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw LocalFailure(ex, path);
            }
        }
    }

    /// <summary>Un fichier à reconstruire et le nombre de ses blocs encore attendus du réseau.</summary>
    sealed class FileJob(FilePlan plan)
    {
        public FilePlan Plan { get; } = plan;
        /// <summary>
        /// A field rather than a property, so that parallel range downloads can decrement it with
        /// Interlocked.Decrement by reference.
        /// </summary>
        public int Remaining;
    }

    /// <summary>Un bloc d'un paquet, écrit dans un ou plusieurs fichiers (contenu en double).</summary>
    sealed record Piece(long Offset, long Size, string Sha256, List<(FileJob Job, long FileOffset)> Targets)
    {
        /// <summary>
        /// Exclusive end offset within the pack.
        /// </summary>
        public long End => Offset + Size;
    }

    /// <summary>Une requête de plage sur un paquet : des blocs voisins, les trous courts compris.</summary>
    sealed record RangeJob(string Url, List<Piece> Pieces);

    /// <summary>
    /// Holds the counters and the list of files to rebuild for one execution. Counters touched by
    /// parallel downloads are updated with Interlocked.
    /// </summary>
    sealed class Run(InstallPlan plan, string baseUrl, HttpDownloader http, InstallState state,
        InstallerOptions options, IUpdateProgress progress)
    {
        /// <summary>
        /// Only files that need a rebuild become jobs; the others are left to ExecuteAsync's final
        /// recording.
        /// </summary>
        readonly List<FileJob> _jobs = plan.Files.Where(f => f.NeedsRebuild).Select(f => new FileJob(f)).ToList();
        readonly InstallPlanner.SpeedReporter _speed = new(progress, plan.BytesToDownload);
        readonly Stopwatch _sinceSave = Stopwatch.StartNew();
        /// <summary>
        /// _bytesDownloaded counts every byte received, including coalesced gaps and bytes thrown
        /// away by retries. _usefulBytes counts block bytes only, feeds the speed reporter and is
        /// rolled back when a range is retried.
        /// </summary>
        long _bytesDownloaded, _bytesReused, _usefulBytes;
        /// <summary>
        /// _filesRebuilt changes under the state lock; _filesPruned is touched only by the
        /// sequential prune loop.
        /// </summary>
        int _filesRebuilt, _filesPruned, _requests;

        public long BytesDownloaded => _bytesDownloaded;
        public long BytesReused => _bytesReused;
        public int FilesRebuilt => _filesRebuilt;
        public int FilesPruned => _filesPruned;
        public int Requests => _requests;

        /// <summary>
        /// Without force, a save is skipped if the last one was less than 2 seconds ago, so a burst
        /// of finished files costs about one write. Locking state also keeps a save from racing a
        /// Record call.
        /// </summary>
        public void SaveState(bool force)
        {
            lock (state)
            {
                // The timer restarts only after a successful save, so a failed save does not reset
                // the throttle.
                if (!force && _sinceSave.Elapsed < TimeSpan.FromSeconds(2)) return;
                try { state.Save(plan.ClientDirectory); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw LocalFailure(ex, InstallState.PathFor(plan.ClientDirectory));
                }
                _sinceSave.Restart();
            }
        }

        public async Task RebuildAsync(CancellationToken cancellationToken)
        {
            progress.Stage(UpdateStage.Download);
            // The key merges identical blocks, whether in the same file or in different ones, so
            // each block is downloaded once and written to every target position.
            var pieces = new Dictionary<(int Pack, long Offset, long Size), Piece>();
            for (var i = 0; i < _jobs.Count; i++)
            {
                var job = _jobs[i];
                progress.Detail($"Preparation {i + 1}/{_jobs.Count} : {job.Plan.File.Path}");
                var downloads = await PrepareAsync(job.Plan, cancellationToken);
                // Remaining is set before any download begins, because all range requests start
                // only after this loop. The decrements therefore never race the assignment.
                job.Remaining = downloads.Count;
                foreach (var chunk in downloads)
                {
                    var key = (chunk.Pack, chunk.PackOffset, chunk.Size);
                    if (!pieces.TryGetValue(key, out var piece))
                        pieces[key] = piece = new Piece(chunk.PackOffset, chunk.Size, chunk.Sha256, new());
                    piece.Targets.Add((job, chunk.FileOffset));
                }
                // A file built entirely from local or partial blocks is finished straight away.
                if (job.Remaining == 0) await FinishFileAsync(job, cancellationToken);
            }

            var ranges = new List<RangeJob>();
            foreach (var pack in pieces.GroupBy(p => p.Key.Pack).OrderBy(g => g.Key))
            {
                // The pack URL is derived from the SHA-256 of the pack.
                var url = ObjectUrls.ObjectUrl(baseUrl, plan.Manifest.Packs[pack.Key].Sha256);
                RangeJob? current = null;
                foreach (var piece in pack.Select(p => p.Value).OrderBy(p => p.Offset))
                {
                    // Deux blocs proches partagent une requête : les octets du trou coûtent moins
                    // qu'un aller-retour.
                    if (current is null || piece.Offset - current.Pieces[^1].End > options.CoalesceGapBytes
                        || piece.End - current.Pieces[0].Offset > MaxRangeBytes)
                        ranges.Add(current = new RangeJob(url, new()));
                    current.Pieces.Add(piece);
                }
            }

            await Parallel.ForEachAsync(ranges,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.DownloadParallelism), CancellationToken = cancellationToken },
                FetchRangeAsync);
            // Forced so that the final total is reported even when the last update was throttled.
            _speed.Report(Interlocked.Read(ref _usefulBytes), force: true);
        }

        /// <summary>
        /// Prépare le fichier partiel à la taille finale, y recopie les blocs locaux sains et rend
        /// les blocs à télécharger. Un bloc local qui ne correspond plus est téléchargé.
        /// </summary>
        async Task<List<ChunkInfo>> PrepareAsync(FilePlan file, CancellationToken cancellationToken)
        {
            var downloads = new List<ChunkInfo>();
            long reused = 0;
            await OnDiskAsync(file.LocalPath, async () =>
            {
                // These resets are needed because OnDiskAsync may rerun this lambda after a
                // transient lock, and a retry must not add a block twice.
                downloads.Clear();
                reused = 0;
                Directory.CreateDirectory(Path.GetDirectoryName(file.PartialPath)!);
                // The existing partial file is opened only when the plan reuses some of its
                // blocks; otherwise Create truncates any stale content.
                var keepPartial = file.Chunks.Any(c => c.Source == ChunkSource.PartialFile);
                await using var output = new FileStream(file.PartialPath, keepPartial ? FileMode.OpenOrCreate : FileMode.Create,
                    FileAccess.ReadWrite, FileShare.ReadWrite, 1024 * 1024, FileOptions.Asynchronous);
                // Sizing to the final length lets downloaded blocks be written at their offsets in
                // any order, and cuts off any excess from an older, longer partial file.
                output.SetLength(file.File.Size);
                FileStream? local = null;
                try
                {
                    foreach (var decision in file.Chunks)
                    {
                        var chunk = decision.Chunk;
                        if (decision.Source == ChunkSource.PartialFile)
                        {
                            reused += chunk.Size;
                            continue;
                        }
                        if (decision.Source == ChunkSource.LocalFile)
                        {
                            // The local file is opened lazily, once, and only if some block comes
                            // from it.
                            local ??= Hashing.OpenRead(file.LocalPath);
                            // The pool may return a larger array, which is why every read, hash
                            // and write is sliced to chunk.Size.
                            var buffer = ArrayPool<byte>.Shared.Rent((int)chunk.Size);
                            try
                            {
                                local.Position = chunk.FileOffset;
                                await local.ReadExactlyAsync(buffer.AsMemory(0, (int)chunk.Size), cancellationToken);
                                if (Hashing.ToHex(SHA256.HashData(buffer.AsSpan(0, (int)chunk.Size))).Equals(chunk.Sha256, StringComparison.OrdinalIgnoreCase))
                                {
                                    output.Position = chunk.FileOffset;
                                    await output.WriteAsync(buffer.AsMemory(0, (int)chunk.Size), cancellationToken);
                                    reused += chunk.Size;
                                    progress.Activity();
                                    continue;
                                }
                            }
                            catch (EndOfStreamException) { }
                            finally { ArrayPool<byte>.Shared.Return(buffer); }
                        }
                        // Reached both for blocks planned as downloads and for local blocks whose
                        // hash no longer matches.
                        downloads.Add(chunk);
                    }
                }
                finally
                {
                    if (local is not null) await local.DisposeAsync();
                }
            }, cancellationToken);
            // Added only after the lambda succeeds, so failed attempts are not counted.
            // Preparation runs sequentially, so no Interlocked is needed.
            _bytesReused += reused;
            return downloads;
        }

        /// <summary>
        /// Télécharge une plage et écrit ses blocs. Un nouvel essai reprend au premier bloc non
        /// écrit ; 404 et une réponse sans plage échouent tout de suite.
        /// </summary>
        async ValueTask FetchRangeAsync(RangeJob range, CancellationToken cancellationToken)
        {
            // next survives across attempts, so a retry requests only from the first block not yet
            // written onward.
            var next = 0;
            for (var attempt = 1; ; attempt++)
            {
                // Useful bytes of the current, unfinished block; they are subtracted from
                // _usefulBytes if this attempt fails.
                long counted = 0;
                try
                {
                    var start = range.Pieces[next].Offset;
                    var end = range.Pieces[^1].End;
                    Interlocked.Increment(ref _requests);
                    using var response = await http.OpenAsync(range.Url, (start, end - start), null, cancellationToken);
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        throw new UpdateException(UpdateErrorKind.ObjectUnavailable, "Paquet absent du CDN.", null, range.Url);
                    // A 200 means the server ignored the Range header and sent the whole pack, and
                    // a 206 starting at another offset cannot be lined up with the blocks. Both
                    // are rejected as RangeNotSupported.
                    if (response.StatusCode == HttpStatusCode.OK
                        || (response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange?.From != start))
                        throw new UpdateException(UpdateErrorKind.RangeNotSupported,
                            "Le CDN ne respecte pas les requetes de plage (HTTP Range).", null, $"HTTP {(int)response.StatusCode} {range.Url}");
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                        throw new UpdateException(UpdateErrorKind.NetworkStalled, $"Reponse HTTP {(int)response.StatusCode}.", null, range.Url);

                    await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
                    var position = start;
                    // The buffer is sized for the largest block, which covers each block in one
                    // piece and every gap in slices.
                    var buffer = ArrayPool<byte>.Shared.Rent((int)range.Pieces.Max(p => p.Size));
                    try
                    {
                        while (next < range.Pieces.Count)
                        {
                            var piece = range.Pieces[next];
                            // Le trou avant le bloc est lu puis jeté.
                            await ReadAsync(body, buffer, piece.Offset - position, null, cancellationToken);
                            counted = 0;
                            await ReadAsync(body, buffer, piece.Size, read => counted += read, cancellationToken);
                            position = piece.End;
                            var data = buffer.AsMemory(0, (int)piece.Size);
                            // Each block is checked against its own hash before it is written
                            // anywhere.
                            if (!Hashing.ToHex(SHA256.HashData(data.Span)).Equals(piece.Sha256, StringComparison.OrdinalIgnoreCase))
                                throw new UpdateException(UpdateErrorKind.VerificationFailed, "Bloc telecharge non conforme.", null,
                                    $"{range.Url} offset={piece.Offset}");
                            // Once verified, the block's bytes stay counted as useful even if a
                            // later write fails.
                            counted = 0;
                            // Advanced before the writes, so a retry does not download this
                            // verified block again.
                            next++;
                            foreach (var (job, fileOffset) in piece.Targets)
                            {
                                await OnDiskAsync(job.Plan.LocalPath, async () =>
                                {
                                    // The handle is opened per write with shared access, since
                                    // several workers may write different blocks of the same
                                    // partial file at once.
                                    using var handle = File.OpenHandle(job.Plan.PartialPath, FileMode.Open, FileAccess.Write,
                                        FileShare.ReadWrite, FileOptions.Asynchronous);
                                    await RandomAccess.WriteAsync(handle, data, fileOffset, cancellationToken);
                                }, cancellationToken);
                                // The worker that writes a file's last missing block finishes that
                                // file itself.
                                if (Interlocked.Decrement(ref job.Remaining) == 0) await FinishFileAsync(job, cancellationToken);
                            }
                        }
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(buffer);
                    }
                    return;
                }
                // Les erreurs locales portent leurs fichiers : elles ne se règlent pas en retéléchargeant.
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested && ObjectDownload.IsRetryable(ex)
                                           && ex is not UpdateException { Files.Count: > 0 })
                {
                    // Rolls back the useful bytes of the block that was cut off, keeping the speed
                    // estimate in step with what a retry will download again.
                    Interlocked.Add(ref _usefulBytes, -counted);
                    // On the last attempt the error is wrapped, and it may already be an
                    // UpdateException of another kind.
                    if (attempt >= options.MaxAttempts) throw UpdateException.Wrap(ex, UpdateErrorKind.NetworkStalled);
                    progress.Log($"Nouvel essai {attempt + 1}/{options.MaxAttempts} : {range.Url} ({ex.Message})");
                    await Task.Delay(ObjectDownload.RetryDelay(attempt), cancellationToken);
                }
            }
        }

        /// <summary>
        /// Lit exactement <paramref name="count"/> octets du corps. Un bloc utile
        /// (<paramref name="onUseful"/> donné) est rangé au début du tampon ; un trou y est lu par
        /// morceaux puis jeté.
        /// </summary>
        async Task ReadAsync(Stream body, byte[] buffer, long count, Action<long>? onUseful, CancellationToken cancellationToken)
        {
            long done = 0;
            while (done < count)
            {
                // A useful block fills the buffer contiguously from offset 0. Gap bytes reuse the
                // buffer from offset 0 in slices no larger than the buffer and are overwritten.
                var slice = onUseful is not null
                    ? buffer.AsMemory((int)done, (int)(count - done))
                    : buffer.AsMemory(0, (int)Math.Min(buffer.Length, count - done));
                var read = await http.ReadAsync(body, slice, cancellationToken);
                // An early end of body is raised as an IOException; FetchRangeAsync's retry filter
                // decides whether it is retried.
                if (read == 0) throw new IOException("Reponse tronquee par le CDN.");
                done += read;
                // All bytes received count as downloaded, gaps included.
                Interlocked.Add(ref _bytesDownloaded, read);
                if (onUseful is not null)
                {
                    onUseful(read);
                    _speed.Report(Interlocked.Add(ref _usefulBytes, read));
                }
                progress.Activity();
            }
        }

        /// <summary>Empreinte complète, bit d'exécution, mise en place, puis entrée d'état.</summary>
        async Task FinishFileAsync(FileJob job, CancellationToken cancellationToken)
        {
            var file = job.Plan;
            await OnDiskAsync(file.LocalPath, async () =>
            {
                var sha = await Hashing.Sha256FileAsync(file.PartialPath, cancellationToken, _ => progress.Activity());
                // On a mismatch the partial file is deleted so it is not reused later. Because the
                // exception lists a file, FetchRangeAsync does not retry it.
                if (!sha.Equals(file.File.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(file.PartialPath);
                    throw new UpdateException(UpdateErrorKind.VerificationFailed,
                        "Fichier reconstruit non conforme : " + file.File.Path, null, file.File.Path) { Files = [file.LocalPath] };
                }
                // The execute bit is added only when the option asks for it, the manifest marks
                // the file executable and the OS is not Windows.
                if (options.ApplyExecutableBits && file.File.Executable == true && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(file.PartialPath, File.GetUnixFileMode(file.PartialPath) | UnixFileMode.UserExecute);
                // Overwrite replaces the old local file in a single move.
                File.Move(file.PartialPath, file.LocalPath, overwrite: true);
            }, cancellationToken);

            int done;
            lock (state)
            {
                state.Record(file.File.Path, new FileInfo(file.LocalPath), file.File.Sha256);
                // done is read under the lock so every progress message gets a distinct count.
                done = ++_filesRebuilt;
            }
            // Throttled save: a crash loses at most the last couple of seconds of recorded files.
            SaveState(force: false);
            progress.Detail($"{(file.Status == FileStatus.Missing ? "Telechargement" : "Reparation")} {done}/{_jobs.Count} : {file.File.Path}");
        }

        /// <summary>Première passe de finalisation (0-50 %) : les orphelins que Miroro avait écrits.</summary>
        public async Task PruneAsync(CancellationToken cancellationToken)
        {
            progress.Stage(UpdateStage.Finalization);
            var prune = plan.PruneRelativePaths;
            for (var i = 0; i < prune.Count; i++)
            {
                string full;
                // Paths that PathRules.Resolve rejects are skipped silently rather than failing
                // the install.
                try { full = PathRules.Resolve(plan.ClientDirectory, prune[i]); }
                catch (UpdateException) { continue; }
                await OnDiskAsync(full, () =>
                {
                    File.Delete(full);
                    return Task.CompletedTask;
                }, cancellationToken);
                // The entry is removed only after the delete has succeeded.
                lock (state) state.Files.Remove(prune[i]);
                _filesPruned++;
                progress.Detail($"Finalisation {i + 1}/{prune.Count} : {prune[i]}");
                // For 4 paths, progress reads 12.5, 25, 37.5 and then 50.
                progress.StageProgress((i + 1) * 50.0 / prune.Count);
            }
            // Set explicitly so an empty prune list still reaches 50 without dividing by zero.
            progress.StageProgress(50);
            SaveState(force: true);
        }

        /// <summary>
        /// Seconde passe de finalisation : les fichiers refaits sont relus sur le disque (un
        /// antivirus a pu les retirer ou les modifier). Les fautifs sont sortis de l'état et listés.
        /// </summary>
        public async Task VerifyAsync(CancellationToken cancellationToken)
        {
            progress.Stage(UpdateStage.Finalization);
            var failed = new List<FilePlan>();
            var done = 0;
            // Only the rebuilt files are reread. An empty job list skips the loop and the progress
            // division entirely.
            await Parallel.ForEachAsync(_jobs.Select(j => j.Plan),
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.VerifyParallelism), CancellationToken = cancellationToken },
                async (file, token) =>
                {
                    string? sha = null;
                    try { sha = await Hashing.Sha256FileAsync(file.LocalPath, token, _ => progress.Activity()); }
                    catch (FileNotFoundException) { }
                    catch (DirectoryNotFoundException) { }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw LocalFailure(ex, file.LocalPath); }
                    var count = Interlocked.Increment(ref done);
                    if (sha is null || !sha.Equals(file.File.Sha256, StringComparison.OrdinalIgnoreCase))
                        lock (failed) failed.Add(file);
                    progress.Detail($"Verification {count}/{_jobs.Count} : {file.File.Path}");
                    progress.StageProgress(count * 100.0 / _jobs.Count);
                });
            if (failed.Count == 0) return;
            lock (state)
                foreach (var file in failed) state.Files.Remove(file.File.Path);
            // Every faulty file is listed in Files, and the detail joins their manifest paths.
            throw new UpdateException(UpdateErrorKind.VerificationFailed,
                $"{failed.Count} fichier(s) absent(s) ou modifie(s) juste apres leur installation.", null,
                string.Join(", ", failed.Select(f => f.File.Path))) { Files = failed.Select(f => f.LocalPath).ToList() };
        }
    }

    /// <summary>Taille lisible pour les journaux (o, Kio, Mio, Gio).</summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = ["o", "Kio", "Mio", "Gio", "Tio"];
        double value = bytes;
        var unit = 0;
        // The value is divided until it drops below 1024 or the last unit is reached. For example,
        // 1536 becomes "1.5 Kio", 512 stays "512 o", and negative sizes scale by their absolute
        // value.
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Plain bytes print as the exact integer; larger units print with one decimal, using the
        // invariant culture.
        return unit == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{bytes} {units[0]}")
            : string.Create(CultureInfo.InvariantCulture, $"{value:0.0} {units[unit]}");
    }
}
