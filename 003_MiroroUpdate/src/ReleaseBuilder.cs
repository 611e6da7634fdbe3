/*
 * Builds a release folder from a client directory. It lists the client files, then hashes each
 * whole file and each fixed-size chunk in parallel. Chunks that the previous manifest can still
 * serve keep their old pack and offset. New chunks are streamed into new pack files, each named by
 * its SHA-256 under objects. It then writes a manifest that refers to packs by index, plus an
 * optional signature. Manifest and signature are staged in temporary files and moved into place. A
 * dry run computes the same placements and counts but writes no packs, objects or manifest.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Miroro.Update;

public static class ReleaseBuilder
{
    /// <summary>
    /// Build du dossier de publication : génère les paquets content-addressed (<c>objects/ab/&lt;sha256&gt;</c>),
    /// le manifeste et sa signature.
    /// </summary>
    public static async Task<ReleaseBuildReport> BuildAsync(ReleaseBuildOptions options, IUpdateProgress progress, CancellationToken cancellationToken)
    {
        // Measures the whole build, from validation to the final move, and is reported as Elapsed.
        var watch = Stopwatch.StartNew();
        var warnings = new List<string>();
        // Compared exactly, so only the lowercase values "win" and "mac" pass.
        if (options.Platform != "win" && options.Platform != "mac")
            throw new ArgumentException("Plateforme attendue : win ou mac.", nameof(options));
        if (options.Version <= 0)
            throw new ArgumentException("La version doit etre un entier positif.", nameof(options));

        // Default exclusions come first, then the caller's globs; Enumerate applies both lists the
        // same way.
        var excludes = PathRules.DefaultExcludedGlobs.Concat(options.ExcludeGlobs).ToList();
        // Enumerate returns files sorted by ordinal relative path, so packing order and manifest
        // order do not depend on disk enumeration order.
        var files = Enumerate(options.AppRoot, excludes, warnings);
        if (files.Count == 0)
            throw new InvalidOperationException("Aucun fichier a publier dans " + options.AppRoot);
        if (options.Platform == "mac")
        {
            // Only direct children of the app folder are searched, so a nested .app bundle is not
            // counted.
            var bundles = Directory.EnumerateDirectories(Path.GetFullPath(options.AppRoot), "*.app", SearchOption.TopDirectoryOnly).ToList();
            if (bundles.Count != 1)
                throw new InvalidOperationException("Pour macOS, --app doit designer le dossier qui contient exactement un bundle .app (trouve : "
                    + bundles.Count.ToString(CultureInfo.InvariantCulture) + ").");
            // Reads the link warnings that Enumerate produced. Any skipped reparse point leads to
            // a per-link warning, and more than 20 also add a total, so any link found blocks a
            // macOS build.
            if (warnings.Any(w => w.StartsWith("Lien ignore", StringComparison.Ordinal) || w.EndsWith("liens ignores au total.", StringComparison.Ordinal)))
                throw new InvalidOperationException("Le client macOS contient des liens symboliques : copiez-le avec « cp -RL » (liens resolus) avant publication.");
        }
        progress.Stage(UpdateStage.Verification);
        var totalSize = files.Sum(f => f.Size);
        var hashedBytes = 0L;
        var hashedCount = 0;
        // Receives the running total of hashed bytes and compares it against totalSize to show
        // throughput.
        var reporter = new InstallPlanner.SpeedReporter(progress, totalSize);
        await Parallel.ForEachAsync(files,
            new ParallelOptions { MaxDegreeOfParallelism = options.HashParallelism, CancellationToken = cancellationToken },
            async (file, token) =>
            {
                // Each read's byte count is added atomically to the shared counter, and the new
                // total is what gets reported. Each SourceFile is written by exactly one worker.
                var (sha, chunks) = await HashFileWithChunksAsync(file.FullPath, file.Size, options.ChunkSize, token,
                    bytes => reporter.Report(Interlocked.Add(ref hashedBytes, bytes)));
                file.Sha256 = sha;
                file.ChunkSha256 = chunks;
                file.Executable = IsExecutable(file, options.ExecutableGlobs);
                var done = Interlocked.Increment(ref hashedCount);
                // Interlocked.Increment gives each worker a distinct count, so progress is emitted
                // once per 100 files and exactly once for the last file, though possibly out of
                // order.
                if (done % 100 == 0 || done == files.Count)
                {
                    progress.StageProgress(done * 100.0 / files.Count);
                    progress.Detail($"Hachage {done}/{files.Count} : {file.RelativePath}");
                }
            });
        // All workers have finished at this point, so hashedBytes can be read without Interlocked.
        reporter.Report(hashedBytes, force: true); // total exact + 0 o/s : le hachage est fini

        // Placement des blocs : un bloc déjà présent dans le manifeste précédent retourne à sa place (zéro téléchargement
        // au prochain patch).
        var previousChunks = LoadPreviousPlacements(options, warnings);
        // Maps each reusable previous pack SHA to its size. Reused chunks carry that SHA as their
        // pack key, which EnsurePack resolves here.
        var previousPacks = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var previous in previousChunks.Values) previousPacks[previous.PackSha256] = previous.PackSize;

        if (!options.DryRun)
        {
            var needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long producedBytes = 0;
            // Estimates the bytes the new packs will hold, counting each distinct new chunk once.
            // Example: 4 MiB chunks in a 10 MiB file give 4, 4, then min(4, 10 - 8) = 2 MiB.
            foreach (var file in files)
                for (var i = 0; i < file.ChunkSha256.Length; i++)
                    if (!previousChunks.ContainsKey(file.ChunkSha256[i]) && needed.Add(file.ChunkSha256[i]))
                        producedBytes += Math.Min(options.ChunkSize, file.Size - (long)i * options.ChunkSize);
            // Launcher and updater sizes are added even if StoreObject later finds them already
            // stored, so the estimate can only be too high.
            if (options.Launcher != null && File.Exists(options.Launcher.Path))
                producedBytes += new FileInfo(options.Launcher.Path).Length;
            if (!string.IsNullOrWhiteSpace(options.Launcher?.UpdaterPath) && File.Exists(options.Launcher.UpdaterPath))
                producedBytes += new FileInfo(options.Launcher.UpdaterPath).Length;
            Directory.CreateDirectory(options.OutputRoot);
            // A negative value from the provider skips the check entirely.
            var free = options.FreeSpaceProvider?.Invoke(options.OutputRoot) ?? DiskSpace.GetAvailableBytes(options.OutputRoot);
            const long MarginBytes = 256L * 1024 * 1024;
            // Thrown before any pack or object is created.
            if (free >= 0 && free < producedBytes + MarginBytes)
                throw new InvalidOperationException($"Espace disque insuffisant sur le volume de {options.OutputRoot} : {ClientInstaller.FormatBytes(producedBytes + MarginBytes)} necessaires, {ClientInstaller.FormatBytes(free)} libres. Liberez de la place (anciens fichiers, objets orphelins) puis relancez : rien n a ete ecrit.");
        }

        progress.Stage(UpdateStage.Finalization);
        // Where each chunk SHA ended up in this build: a temporary "new:" key or a previous pack
        // SHA, plus its offset in that pack.
        var placements = new Dictionary<string, (string PackKey, long Offset)>(StringComparer.OrdinalIgnoreCase);
        // Filled by FinishCurrentAsync, mapping each temporary pack key to the pack's real SHA-256
        // and size.
        var newPacks = new Dictionary<string, (string Sha256, long Size)>(StringComparer.Ordinal);
        var chunksReused = 0;
        var chunksTotal = 0;
        var bytesWritten = 0L;
        // Counts the bytes of new chunks in both modes. Only dry runs report it, as BytesWritten
        // and for the pack estimate.
        var dryRunProducedBytes = 0L;
        var reusedPackShas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var objectsRoot = Path.Combine(options.OutputRoot, "objects");
        if (!options.DryRun) Directory.CreateDirectory(objectsRoot);

        // The pack currently being filled. It is closed when the next chunk would push it past
        // PackTargetSize, and once more after the last file.
        PackWriter? current = null;
        try
        {
            for (var fileIndex = 0; fileIndex < files.Count; fileIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = files[fileIndex];
                for (var chunkIndex = 0; chunkIndex < file.ChunkSha256.Length; chunkIndex++)
                {
                    chunksTotal++;
                    var chunkSha = file.ChunkSha256[chunkIndex];
                    var offset = (long)chunkIndex * options.ChunkSize;
                    var length = Math.Min(options.ChunkSize, file.Size - offset);
                    // Precedence is: already placed in this build, then the previous manifest,
                    // then the dry-run placeholder, then a new pack. A chunk repeated across files
                    // is therefore stored only once.
                    if (placements.TryGetValue(chunkSha, out var existing))
                    {
                        // bloc déjà produit (contenu dupliqué) : on le rejoue à son emplacement réel, pas à "l'actuel"
                    }
                    else if (previousChunks.TryGetValue(chunkSha, out var indexed))
                    {
                        // The pack key of a reused chunk is the previous pack's SHA itself.
                        existing = (indexed.PackSha256, indexed.Offset);
                        chunksReused++;
                        reusedPackShas.Add(indexed.PackSha256);
                    }
                    else if (options.DryRun)
                    {
                        // A placeholder key that EnsurePack accepts only through its DryRun
                        // branch.
                        existing = ("dry-run", 0);
                        dryRunProducedBytes += length;
                    }
                    else
                    {
                        // un bloc ne doit jamais chevaucher deux paquets : on clôture le paquet s'il déborderait la cible
                        dryRunProducedBytes += length;
                        // A pack is closed only if it already holds data, so a chunk larger than
                        // PackTargetSize still gets a pack of its own. Example: with a 64 MiB
                        // target, 62 MiB used and a 4 MiB chunk, 66 > 64, so the next pack starts
                        // at offset 0.
                        if (current != null && current.Size > 0 && current.Size + length > options.PackTargetSize)
                        {
                            await FinishCurrentAsync();
                        }
                        current ??= new PackWriter(objectsRoot);
                        // AppendAsync returns the offset where the chunk starts and re-checks the
                        // chunk's hash against the one computed during hashing.
                        var packOffset = await current.AppendAsync(file.FullPath, offset, length, chunkSha, cancellationToken);
                        existing = (current.Key, packOffset);
                    }
                    placements[chunkSha] = existing;
                    // One entry per chunk, in chunk order, so index i lines up with ChunkSha256[i]
                    // when the manifest is built.
                    file.Placements.Add(existing);
                }
                if (fileIndex % 200 == 0 || fileIndex == files.Count - 1)
                {
                    progress.StageProgress((fileIndex + 1) * 100.0 / files.Count);
                    progress.Detail($"Emballage {fileIndex + 1}/{files.Count} : {file.RelativePath}");
                }
                progress.Activity();
            }
            // Closes the last pack; this does nothing if no new chunk was written.
            await FinishCurrentAsync();
        }
        catch
        {
            // On any failure, cancellation included, only the open pack's temporary file is
            // removed. Packs already closed stay in objects.
            if (current != null) await current.AbortAsync();
            throw;
        }

        // Manifeste
        var manifest = new Manifest
        {
            Platform = options.Platform,
            Version = options.Version,
            CreatedUtc = DateTime.UtcNow.ToString("O"),
            ChunkSize = options.ChunkSize,
            DiscordUrl = options.DiscordUrl,
            WebsiteUrl = options.WebsiteUrl,
            Maintenance = options.Maintenance,
            MaintenanceMessage = options.MaintenanceMessage
        };
        // Deduplicates packs by SHA, so each pack appears once in manifest.Packs, in order of
        // first use. Two new packs with identical content share one index.
        var packIndexBySha = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int EnsurePack(string packKey)
        {
            string packSha; long packSize;
            // A new pack key resolves through newPacks. A previous pack SHA resolves through
            // previousPacks, with the key doubling as the SHA.
            if (newPacks.TryGetValue(packKey, out var created)) (packSha, packSize) = created;
            else if (previousPacks.TryGetValue(packKey, out var reused)) (packSha, packSize) = (packKey, reused);
            else if (options.DryRun) { (packSha, packSize) = (new string('0', 64), 1); }
            else throw new InvalidOperationException("Paquet inconnu : " + packKey);
            if (!packIndexBySha.TryGetValue(packSha, out var index))
            {
                manifest.Packs.Add(new ManifestPack { Sha256 = packSha, Size = packSize });
                index = manifest.Packs.Count - 1;
                packIndexBySha[packSha] = index;
            }
            return index;
        }
        foreach (var file in files)
        {
            var chunkRefs = new List<ManifestChunkRef>(file.Placements.Count);
            for (var i = 0; i < file.Placements.Count; i++)
            {
                var (packKey, offset) = file.Placements[i];
                chunkRefs.Add(new ManifestChunkRef { Sha256 = file.ChunkSha256[i], Pack = EnsurePack(packKey), Offset = offset });
            }
            // Executable is set to null rather than false for non-executable files.
            var entry = new ManifestFile { Path = file.RelativePath, Size = file.Size, Sha256 = file.Sha256, Executable = file.Executable ? true : null };
            // A single-chunk file stores its pack and offset directly, a multi-chunk file stores a
            // chunk list, and a zero-size file stores neither.
            if (chunkRefs.Count == 1) { entry.Pack = chunkRefs[0].Pack; entry.Offset = chunkRefs[0].Offset; }
            else if (chunkRefs.Count > 1) entry.Chunks = chunkRefs;
            manifest.Files.Add(entry);
        }
        manifest.TotalSize = totalSize;
        manifest.FileCount = manifest.Files.Count;
        // The launcher is hashed even in a dry run, so the manifest and report still carry its
        // size and SHA. It is stored as an object named by that SHA.
        if (options.Launcher != null)
        {
            var launcherPath = Path.GetFullPath(options.Launcher.Path);
            if (!File.Exists(launcherPath)) throw new FileNotFoundException("Launcher introuvable.", launcherPath);
            var launcherSha = await Hashing.Sha256FileAsync(launcherPath, cancellationToken);
            var launcherSize = new FileInfo(launcherPath).Length;
            // StoreObject returns 0 when an object of the same size already exists, so only real
            // copies count toward bytesWritten.
            if (!options.DryRun) bytesWritten += StoreObject(options.OutputRoot, launcherPath, launcherSha, launcherSize);
            manifest.Launcher = new ManifestLauncher
            {
                Version = options.Launcher.Version,
                FileName = options.Launcher.FileName,
                Size = launcherSize,
                Sha256 = launcherSha,
                Object = launcherSha
            };
            // An updater is published only together with a new launcher.
            if (!string.IsNullOrWhiteSpace(options.Launcher.UpdaterPath))
            {
                var updaterPath = Path.GetFullPath(options.Launcher.UpdaterPath);
                if (!File.Exists(updaterPath)) throw new FileNotFoundException("Updater introuvable.", updaterPath);
                var updaterSha = await Hashing.Sha256FileAsync(updaterPath, cancellationToken);
                var updaterSize = new FileInfo(updaterPath).Length;
                if (!options.DryRun) bytesWritten += StoreObject(options.OutputRoot, updaterPath, updaterSha, updaterSize);
                manifest.Launcher.Updater = new ManifestLauncherUpdater { Size = updaterSize, Sha256 = updaterSha, Object = updaterSha };
            }
        }
        else if (options.CarryOverLauncher != null)
        {
            // build sans changement de launcher : on reporte l'annonce publiée telle quelle
            manifest.Launcher = options.CarryOverLauncher;
        }

        // Validation is skipped in a dry run, where pack entries are placeholders.
        if (!options.DryRun) manifest.Validate();
        // The path is computed and reported even in a dry run, although nothing is written there.
        var manifestPath = Path.Combine(options.OutputRoot, Manifest.FileNameFor(options.Platform));
        string? signaturePath = null;
        if (!options.DryRun)
        {
            var manifestBytes = manifest.ToJsonBytes();
            Directory.CreateDirectory(options.OutputRoot);
            // A unique temporary name keeps a half-written manifest from ever appearing under the
            // real name.
            var stagedManifest = manifestPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string? stagedSignature = null;
            try
            {
                await File.WriteAllBytesAsync(stagedManifest, manifestBytes, cancellationToken);
                if (!string.IsNullOrWhiteSpace(options.PrivateKeyBase64))
                {
                    signaturePath = manifestPath + ".sig";
                    stagedSignature = signaturePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    // The signature covers exactly the bytes written to the manifest file.
                    var signature = ManifestSigning.Sign(manifestBytes, options.PrivateKeyBase64);
                    await File.WriteAllBytesAsync(stagedSignature, Encoding.ASCII.GetBytes(signature), cancellationToken);
                }
                else
                {
                    // un patch sans clé ne doit pas laisser un .sig périmé du patch précédent à côté d'un manifeste neuf
                    var staleSignature = manifestPath + ".sig";
                    // Any existing .sig is deleted before the new manifest is moved in, so it is
                    // never paired with the new file.
                    if (File.Exists(staleSignature)) File.Delete(staleSignature);
                    warnings.Add("Manifeste NON signe (aucune cle privee) : le launcher ne l acceptera que sans cle publique configuree.");
                }
                // The signature is moved before the manifest, so the new manifest only appears
                // once its signature is already in place.
                if (stagedSignature != null) File.Move(stagedSignature, signaturePath!, true);
                File.Move(stagedManifest, manifestPath, true);
            }
            finally
            {
                // After successful moves the staged files no longer exist; this only cleans up
                // after a failure.
                TryDelete(stagedManifest);
                if (stagedSignature != null) TryDelete(stagedSignature);
            }
        }

        watch.Stop();
        // In a dry run, PacksWritten is the ceiling of produced bytes over the target size: 150
        // MiB with a 64 MiB target gives (150 + 63) / 64 = 3.
        return new ReleaseBuildReport
        {
            Files = files.Count, TotalSize = totalSize, Chunks = chunksTotal, ChunksReused = chunksReused,
            PacksReused = reusedPackShas.Count, PacksWritten = options.DryRun ? (int)((dryRunProducedBytes + options.PackTargetSize - 1) / options.PackTargetSize) : newPacks.Count,
            BytesWritten = options.DryRun ? dryRunProducedBytes : bytesWritten,
            ManifestPath = manifestPath, SignaturePath = signaturePath, Elapsed = watch.Elapsed, Warnings = warnings
        };

        // Captures current and bytesWritten. Setting current to null makes the next new chunk open
        // a fresh pack and makes a second call do nothing.
        async Task FinishCurrentAsync()
        {
            if (current == null) return;
            var (sha, size) = await current.CloseAsync(cancellationToken);
            newPacks[current.Key] = (sha, size);
            // Adds the full pack size even when CloseAsync found an identical pack already stored.
            bytesWritten += size;
            current = null;
        }
    }

    /// <summary>Parcourt le dossier client : chemins relatifs normalisés, liens ignorés (avertis), exclusions appliquées.</summary>
    private static List<SourceFile> Enumerate(string appRoot, List<string> excludes, List<string> warnings)
    {
        var root = Path.GetFullPath(appRoot);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("Dossier client introuvable : " + root);
        var files = new List<SourceFile>();
        var skippedLinks = 0;
        Walk(root);
        // Per-link warnings stop at 20; beyond that, a single total is added.
        if (skippedLinks > 20) warnings.Add($"{skippedLinks} liens ignores au total.");
        // Ordinal ordering fixes the order of files, and therefore of chunks, packs and manifest
        // entries.
        return files.OrderBy(f => f.RelativePath, StringComparer.Ordinal).ToList();

        void Walk(string directory)
        {
            foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                var relative = PathRules.Normalize(Path.GetRelativePath(root, entry.FullName));
                // Reparse points are skipped before the directory test, so linked directories are
                // never entered.
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    if (++skippedLinks <= 20) warnings.Add("Lien ignore (non publie) : " + relative);
                    continue;
                }
                if (entry is DirectoryInfo dir) { Walk(dir.FullName); continue; }
                if (entry is not FileInfo file) continue;
                // Checked before exclusions, so excluding the key file does not hide it; the whole
                // build stops instead.
                if (string.Equals(file.Name, "miroro-manifest.private.key", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("La cle privee de signature se trouve dans le dossier client (" + relative + ") : deplacez-la hors du dossier publie avant de continuer.");
                // Excluded paths are skipped first; paths rejected by PathRules.IsSafeRelative are
                // then dropped without a warning.
                if (PathRules.IsExcluded(relative, excludes)) continue;
                if (!PathRules.IsSafeRelative(relative)) continue;
                files.Add(new SourceFile { FullPath = file.FullName, RelativePath = relative, Size = file.Length });
            }
        }
    }

    /// <summary>
    /// Per-file state shared by the build phases. Enumerate sets the path and size, the hashing
    /// phase sets the hashes and the executable flag, and the packing phase fills Placements.
    /// </summary>
    private sealed class SourceFile
    {
        public required string FullPath { get; init; }
        public required string RelativePath { get; init; }
        public required long Size { get; init; }
        public bool Executable { get; set; }
        public string Sha256 { get; set; } = "";
        /// <summary>
        /// Stays empty for a zero-size file, which therefore has no placements.
        /// </summary>
        public string[] ChunkSha256 { get; set; } = Array.Empty<string>();
        /// <summary>(pack key 'new:' temporaire | sha du paquet publié) + offset, dans l'ordre des blocs.</summary>
        public List<(string PackKey, long Offset)> Placements { get; } = new();
    }

    /// <summary>
    /// Where a previously published chunk lives: its pack's SHA and size, and the chunk's offset
    /// inside that pack.
    /// </summary>
    private readonly record struct PreviousChunk(string PackSha256, long PackSize, long Offset);

    private static Dictionary<string, PreviousChunk> LoadPreviousPlacements(ReleaseBuildOptions options, List<string> warnings)
    {
        var result = new Dictionary<string, PreviousChunk>(StringComparer.OrdinalIgnoreCase);
        // Without a usable previous manifest the result is empty, so every chunk is packed anew.
        if (string.IsNullOrWhiteSpace(options.PreviousManifestPath) || !File.Exists(options.PreviousManifestPath)) return result;
        Manifest previous;
        try { previous = Manifest.Parse(File.ReadAllBytes(options.PreviousManifestPath)); }
        catch (Exception ex) { warnings.Add("Manifeste precedent ignore (" + ex.Message + ")"); return result; }
        // With a different chunk size, chunk hashes could not match, so nothing is reused.
        if (previous.ChunkSize != options.ChunkSize) { warnings.Add("Manifeste precedent ignore : taille de bloc differente."); return result; }
        // un paquet n'est cité que s'il existe en objets avec sa taille, sauf si la confiance aux paquets précédents est demandée
        var reusablePacks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pack in previous.Packs)
        {
            var file = new FileInfo(ObjectUrls.ObjectFilePath(options.OutputRoot, pack.Sha256));
            // A pack is reusable if it is trusted outright, or if its object file exists with
            // exactly the recorded size.
            if (options.TrustPreviousPacks || (file.Exists && file.Length == pack.Size))
                reusablePacks.Add(pack.Sha256);
        }
        foreach (var file in previous.Files)
            foreach (var chunk in file.GetChunks(previous.ChunkSize))
            {
                // chunk.Pack is an index into the previous manifest's pack list.
                var pack = previous.Packs[chunk.Pack];
                if (!reusablePacks.Contains(pack.Sha256)) continue;
                // TryAdd keeps the first location found for a chunk SHA that appears several
                // times.
                result.TryAdd(chunk.Sha256, new PreviousChunk(pack.Sha256, pack.Size, chunk.PackOffset));
            }
        return result;
    }

    /// <summary>
    /// Explicit globs are checked first. Otherwise PathRules.LooksExecutable receives a reader it
    /// can call to get up to the first four bytes. This runs concurrently inside the hashing loop.
    /// </summary>
    private static bool IsExecutable(SourceFile file, IReadOnlyList<string> globs)
        => globs.Any(g => PathRules.MatchesGlob(file.RelativePath, g))
           || PathRules.LooksExecutable(file.RelativePath, () =>
           {
               using var source = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
               Span<byte> magic = stackalloc byte[4];
               // Read can return fewer than four bytes, for example for a short file, so only the
               // bytes actually read are returned.
               return magic[..source.Read(magic)].ToArray();
           });

    /// <summary>Hache le contenu (SHA-256 + SHA-256 par bloc en <b>un seul passage</b>) de façon asynchrone.</summary>
    public static async Task<(string FileSha256, string[] Chunks)> HashFileWithChunksAsync(string path, long size, int chunkSize, CancellationToken cancellationToken, Action<long>? onBytes = null)
    {
        // Ceiling division: 10 MiB with 4 MiB chunks gives 3 chunks, and an empty file gives none.
        var chunkCount = size == 0 ? 0 : (int)((size + chunkSize - 1) / chunkSize);
        var chunks = new string[chunkCount];
        using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var chunkHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var stream = Hashing.OpenRead(path);
        var buffer = new byte[1024 * 1024];
        long position = 0;
        var chunkIndex = 0;
        long chunkPos = 0;
        while (position < size)
        {
            // Never reads past the size found by Enumerate, so bytes added later are not hashed. A
            // file that shrank hits the check below.
            var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, size - position)), cancellationToken);
            if (read == 0) throw new IOException("Fichier tronque pendant le hachage : " + path);
            fileHash.AppendData(buffer, 0, read);
            onBytes?.Invoke(read);
            var offset = 0;
            while (offset < read)
            {
                // Splits a read across chunk boundaries. With 256 KiB chunks, one 1 MiB read
                // closes four chunks; with 4 MiB chunks, one chunk spans four reads.
                var take = (int)Math.Min(read - offset, chunkSize - chunkPos);
                chunkHash.AppendData(buffer, offset, take);
                chunkPos += take;
                offset += take;
                // The second test closes the final, shorter chunk when the file ends mid-chunk.
                if (chunkPos == chunkSize || position + offset == size)
                {
                    chunks[chunkIndex++] = Hashing.ToHex(chunkHash.GetHashAndReset());
                    chunkPos = 0;
                }
            }
            position += read;
        }
        return (Hashing.ToHex(fileHash.GetHashAndReset()), chunks);
    }

    /// <summary>
    /// Writes chunks back to back into one temporary file while hashing the whole pack. Key
    /// identifies the pack until CloseAsync yields its SHA and moves it to its final name.
    /// </summary>
    private sealed class PackWriter
    {
        private readonly string _objectsRoot;
        private readonly string _temporaryPath;
        private readonly FileStream _stream;
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public PackWriter(string objectsRoot)
        {
            _objectsRoot = objectsRoot;
            Key = "new:" + Guid.NewGuid().ToString("N");
            _temporaryPath = Path.Combine(objectsRoot, "pack-" + Key[4..] + ".tmp");
            // CreateNew raises an error instead of overwriting an existing temporary file.
            _stream = new FileStream(_temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        public string Key { get; }
        public long Size { get; private set; }

        public async Task<long> AppendAsync(string sourcePath, long offset, long size, string expectedSha256, CancellationToken cancellationToken)
        {
            // The chunk starts at the pack's size before appending.
            var packOffset = Size;
            await using var source = Hashing.OpenRead(sourcePath);
            using var chunkHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Seeks to the chunk's start in the source file; reading stops after size bytes.
            source.Position = offset;
            var buffer = new byte[1024 * 1024];
            var remaining = size;
            while (remaining > 0)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), cancellationToken);
                if (read == 0) throw new IOException("Fichier tronque pendant l emballage : " + sourcePath);
                _hash.AppendData(buffer, 0, read);
                chunkHash.AppendData(buffer, 0, read);
                await _stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                remaining -= read;
                Size += read;
            }
            // Re-hashing catches a file that changed between hashing and packing. The exception
            // reaches the catch in BuildAsync, which aborts this pack.
            if (!Hashing.ToHex(chunkHash.GetHashAndReset()).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Le fichier {sourcePath} a change pendant la publication (bloc a l offset {offset}) : attendez la fin des copies dans le dossier client puis relancez.");
            return packOffset;
        }

        public async Task AbortAsync()
        {
            // Errors here are swallowed so that BuildAsync rethrows the original exception.
            try { await _stream.DisposeAsync(); } catch { /* suppression best effort */ }
            try { _hash.Dispose(); } catch { /* dispose best effort */ }
            try { if (File.Exists(_temporaryPath)) File.Delete(_temporaryPath); } catch { /* ignore */ }
        }

        public async Task<(string Sha256, long Size)> CloseAsync(CancellationToken cancellationToken)
        {
            await _stream.FlushAsync(cancellationToken);
            await _stream.DisposeAsync();
            // The pack's final name is its content hash.
            var sha = Hashing.ToHex(_hash.GetHashAndReset());
            _hash.Dispose();
            var finalPath = Path.Combine(_objectsRoot, sha[..2], sha);
            Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
            // A stored object with the same name and size is kept, and the temporary file is
            // dropped.
            if (File.Exists(finalPath) && new FileInfo(finalPath).Length == Size) File.Delete(_temporaryPath); // paquet identique déjà publié
            else File.Move(_temporaryPath, finalPath, true);
            return (sha, Size);
        }
    }

    /// <summary>Copie et vérifie un objet-fichier (launcher/updater) sous son nom content-addressed. Retourne les octets écrits (0 si déjà présent).</summary>
    private static long StoreObject(string outputRoot, string sourcePath, string sha256, long size)
    {
        // The final path comes from ObjectUrls.ObjectFilePath, the same one LoadPreviousPlacements
        // checks.
        var final = ObjectUrls.ObjectFilePath(outputRoot, sha256);
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        if (File.Exists(final) && new FileInfo(final).Length == size) return 0;
        // Copying to a unique temporary name and then moving means the final name only ever holds
        // a complete copy.
        var temporary = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(sourcePath, temporary, true);
            File.Move(temporary, final, true);
        }
        finally
        {
            // After a successful move the temporary file is gone; this removes it only if the copy
            // or move failed.
            TryDelete(temporary);
        }
        return size;
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed so that cleanup never replaces the exception that triggered it.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* nettoyage best effort */ }
    }
}
