/*
 * Audits a published release and maintains the offline CDN folder that holds it. VerifyAsync only
 * reads: it checks the manifest's signature and totals, then checks each referenced object for
 * existence and size, and for content when deep, collecting findings in a VerifyReport.
 * ManifestStore writes: Publish signs a manifest, archives the online one and writes the manifest
 * with its .sig through temporary files; StoreObjectAsync files objects under their content hash.
 * The grace windows that ReferencedObjects and OrphanObjects use depend on the archive write times
 * that ArchiveCurrent sets, and OrphanObjects only lists candidates and never deletes.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Miroro.Update;

/// <summary>Résultat d'un audit de version publiée. Rien n'est modifié pendant l'audit.</summary>
public sealed class VerifyReport
{
    /// <summary>
    /// Only errors count; a report with warnings alone, such as an unchecked signature or an unused
    /// pack, is still Ok.
    /// </summary>
    public bool Ok => Errors.Count == 0;
    public bool SignatureChecked { get; set; }
    public string SignatureSource { get; set; } = "";
    public int ObjectCount { get; set; }
    public long ObjectBytes { get; set; }
    public int FileCount { get; set; }
    public long FileBytes { get; set; }
    public long HashedBytes { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Stays null when the manifest is missing or fails to parse or validate, because VerifyAsync
    /// returns before setting it.
    /// </summary>
    public Manifest? Manifest { get; set; }
}

/// <summary>
/// Vérifie une version déjà publiée : signature du manifeste, cohérence de ses totaux, et relecture
/// des objets référencés (existence, taille, puis empreinte si <c>deep</c>).
/// </summary>
public static class ReleaseVerifier
{
    /// <param name="cdnRoot">Dossier CDN hors ligne (racine des manifestes et de <c>objects/</c>).</param>
    /// <param name="platform">Plateforme du manifeste ('win' ou 'mac').</param>
    /// <param name="publicKeyBase64">
    /// Clé publique en base64 ; si elle est vide, la signature n'est pas vérifiée.
    /// </param>
    /// <param name="deep">Relit et hache le contenu des objets.</param>
    /// <param name="manifestPathOverride">Audite un manifeste précis (archive) plutôt que le courant.</param>
    public static async Task<VerifyReport> VerifyAsync(
        string cdnRoot,
        string platform,
        string publicKeyBase64,
        bool deep,
        IUpdateProgress progress,
        CancellationToken cancellationToken,
        string? manifestPathOverride = null)
    {
        // Every return path goes through Finish, so Elapsed is filled in even on early exits.
        var report = new VerifyReport();
        var started = System.Diagnostics.Stopwatch.StartNew();

        string manifestPath = manifestPathOverride ?? Path.Combine(cdnRoot, Manifest.FileNameFor(platform));
        string signaturePath = manifestPath + ".sig";
        report.SignatureSource = signaturePath;

        // A missing or invalid manifest ends the audit at once, since no later check can run
        // without it.
        if (!File.Exists(manifestPath))
        {
            report.Errors.Add("manifeste absent : " + manifestPath);
            return Finish(report, started);
        }

        byte[] manifestBytes = await File.ReadAllBytesAsync(manifestPath, cancellationToken);
        Manifest manifest;
        try
        {
            manifest = Manifest.Parse(manifestBytes);
            manifest.Validate();
        }
        catch (Exception ex)
        {
            report.Errors.Add("manifeste invalide : " + ex.Message);
            return Finish(report, started);
        }
        report.Manifest = manifest;

        // A platform mismatch is recorded, but the audit goes on, so the report can still list
        // object problems.
        if (!manifest.Platform.Equals(platform, StringComparison.OrdinalIgnoreCase))
            report.Errors.Add($"plateforme du manifeste '{manifest.Platform}' != '{platform}'");

        // A blank key skips the check and leaves SignatureChecked false, so a caller can tell "not
        // checked" apart from "checked and valid".
        if (!string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            report.SignatureChecked = true;
            if (!File.Exists(signaturePath))
            {
                report.Errors.Add("signature absente : " + signaturePath);
            }
            else
            {
                // The signature is checked against the exact bytes on disk, not a re-serialized
                // manifest, so any byte change breaks it; surrounding whitespace in the .sig file
                // or the key is trimmed first.
                string signature = (await File.ReadAllTextAsync(signaturePath, cancellationToken)).Trim();
                if (!ManifestSigning.Verify(manifestBytes, signature, publicKeyBase64.Trim()))
                    report.Errors.Add("signature INVALIDE pour la cle publique fournie (les launchers refuseront ce manifeste)");
            }
        }
        else
        {
            report.Warnings.Add("aucune cle publique : signature non verifiee");
        }

        // Two cross-checks in one pass: the declared TotalSize must equal the sum of file sizes,
        // and every pack index used by a chunk is collected so unused packs can be flagged.
        long fromFiles = 0;
        var usedPacks = new HashSet<int>();
        foreach (var file in manifest.Files)
        {
            fromFiles += file.Size;
            foreach (var chunk in file.GetChunks(manifest.ChunkSize))
                usedPacks.Add(chunk.Pack);
        }

        report.FileCount = manifest.Files.Count;
        report.FileBytes = fromFiles;
        if (fromFiles != manifest.TotalSize)
            report.Errors.Add($"totalSize {manifest.TotalSize} != somme des fichiers {fromFiles}");
        if (manifest.Files.Count != manifest.FileCount)
            report.Errors.Add($"fileCount {manifest.FileCount} != {manifest.Files.Count}");

        // A pack that no chunk points to only gives a warning; its object is still audited below.
        for (int i = 0; i < manifest.Packs.Count; i++)
            if (!usedPacks.Contains(i))
                report.Warnings.Add($"paquet {i} ({manifest.Packs[i].Sha256[..12]}) reference par aucun fichier");

        // Objets à auditer : paquets + launcher + updater. Chaque entrée porte sa taille exacte,
        // ce qui permet de détecter un objet tronqué sans relire son contenu.
        var objects = manifest.Packs.Select(p => (Sha: p.Sha256, Size: p.Size, Label: "paquet"))
            .ToList();
        if (manifest.Launcher is { } launcher)
        {
            objects.Add((launcher.Object, launcher.Size, "launcher"));
            if (manifest.Launcher.Updater is { } updater)
                objects.Add((updater.Object, updater.Size, "updater"));
        }

        report.ObjectCount = objects.Count;
        report.ObjectBytes = objects.Sum(o => o.Size);

        long hashed = 0;
        // When deep is false the total is 0, as no bytes are hashed and there is no byte progress
        // to show.
        var reporter = new InstallPlanner.SpeedReporter(progress, deep ? report.ObjectBytes : 0);
        int done = 0;
        foreach (var (sha, size, label) in objects)
        {
            // Cancellation is checked once per object; hashing receives the same token, so a deep
            // read can also stop mid-object.
            cancellationToken.ThrowIfCancellationRequested();
            string path = ObjectUrls.ObjectFilePath(cdnRoot, sha);
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                report.Errors.Add(label + " manquant : " + path);
            }
            else if (info.Length != size)
            {
                // A size mismatch catches a truncated object without reading it; such an object is
                // not hashed.
                report.Errors.Add($"{label} {sha[..12]} : taille {info.Length} != {size}");
            }
            else
            {
                if (deep)
                {
                    // The callback adds each block's byte count to the shared hashed total with
                    // Interlocked.Add and reports the running sum, which becomes HashedBytes.
                    string actual = await Hashing.Sha256FileAsync(path, cancellationToken,
                        n => reporter.Report(Interlocked.Add(ref hashed, n), false));
                    if (!actual.Equals(sha, StringComparison.OrdinalIgnoreCase))
                        report.Errors.Add($"{label} {sha[..12]} : empreinte {actual[..12]} differente (objet corrompu)");
                }

                done++;
                // Progress is sent every 50 counted objects and on the last. For example, with 120
                // objects that all pass the checks, it is sent at 50 (41.7 %), 100 (83.3 %) and
                // 120 (100 %).
                if (done % 50 == 0 || done == objects.Count)
                {
                    progress.StageProgress(done * 100.0 / objects.Count);
                    progress.Detail(string.Format(CultureInfo.InvariantCulture, "Objets {0}/{1}", done, objects.Count));
                }
            }
        }

        report.HashedBytes = hashed;
        return Finish(report, started);
    }

    private static VerifyReport Finish(VerifyReport report, System.Diagnostics.Stopwatch started)
    {
        report.Elapsed = started.Elapsed;
        return report;
    }
}

    /// <summary>
    /// Signature is null when no .sig file sits next to the manifest; Bytes are the raw bytes that
    /// the signature covers.
    /// </summary>
    public sealed record PublishedManifest(Manifest Manifest, byte[] Bytes, string? Signature, string ManifestPath);

    public sealed class OrphanReport
    {
        public List<(string Path, long Size)> Objects { get; } = new();
        public List<(string Path, long Size)> TemporaryFiles { get; } = new();
        public List<string> UnreadableManifests { get; } = new();
        /// <summary>
        /// If any manifest could not be read, the set of referenced objects may be incomplete, so
        /// OrphanObjects lists no objects at all, only stale temporary files.
        /// </summary>
        public bool Reliable => UnreadableManifests.Count == 0;
    }

public static class ManifestStore
{
    public const string PrivateKeyFileName = "miroro-manifest.private.key";

    public static string ManifestPath(string cdnRoot, string platform)
        => Path.Combine(cdnRoot, Manifest.FileNameFor(platform));

    /// <summary>
    /// Returns null only when the manifest file is absent; read or parse errors reach the caller,
    /// since nothing here catches them.
    /// </summary>
    public static PublishedManifest? TryLoad(string cdnRoot, string platform)
    {
        string path = ManifestPath(cdnRoot, platform);
        if (!File.Exists(path)) return null;

        byte[] bytes = File.ReadAllBytes(path);
        var manifest = Manifest.Parse(bytes);
        string sigFile = path + ".sig";
        string? signature = File.Exists(sigFile) ? File.ReadAllText(sigFile).Trim() : null;
        return new PublishedManifest(manifest, bytes, signature, path);
    }

    /// <summary>Version publiée sans contrainte de schéma ; null si absente ou illisible.</summary>
    public static int? TryReadRawVersion(string manifestPath)
    {
        // Reads only the top-level "version" field, so it also works on manifests that fail full
        // parsing. A missing or non-integer version, an unreadable file or malformed JSON all give
        // null.
        try
        {
            if (!File.Exists(manifestPath)) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(manifestPath),
                new JsonDocumentOptions { AllowTrailingCommas = true });
            return document.RootElement.TryGetProperty("version", out var version) && version.TryGetInt32(out int v)
                ? v
                : (int?)null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Archives de <paramref name="platform"/> triées de la plus récente à la plus ancienne.</summary>
    public static List<string> ArchivedManifests(string historyDirectory, string platform)
    {
        if (string.IsNullOrWhiteSpace(historyDirectory) || !Directory.Exists(historyDirectory))
            return new List<string>();
        // The sort uses file write time, not the version in the name; ArchiveCurrent sets that
        // time to the moment of archiving, so the order follows archiving order.
        return Directory.EnumerateFiles(historyDirectory, "manifest." + platform + ".v*.json", SearchOption.TopDirectoryOnly)
            .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
            .ToList();
    }

    /// <summary>Plus haute version présente dans les archives ; 0 si aucune.</summary>
    public static int HighestArchivedVersion(string historyDirectory, string platform)
        => ArchivedManifests(historyDirectory, platform)
            .Select(TryReadRawVersion)
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .DefaultIfEmpty(0)
            .Max();

    /// <summary>Copie le manifeste courant (+ sa signature) dans l'historique ; chemin créé, ou null.</summary>
    public static string? ArchiveCurrent(string cdnRoot, string platform, string historyDirectory)
    {
        string path = ManifestPath(cdnRoot, platform);
        if (!File.Exists(path)) return null;
        Directory.CreateDirectory(historyDirectory);

        // For platform "win" and version 7, the name is manifest.win.v7.<UTC stamp>.json; an
        // unreadable version gives "vunknown", which still matches the pattern that
        // ArchivedManifests enumerates.
        string version = TryReadRawVersion(path)?.ToString() ?? "unknown";
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        string archived = Path.Combine(historyDirectory, $"manifest.{platform}.v{version}.{stamp}.json");
        File.Copy(path, archived, overwrite: true);
        // The copy's write time is set to now because ArchivedManifests sorts on it and
        // ReferencedObjects measures the archive grace window from it.
        File.SetLastWriteTimeUtc(archived, DateTime.UtcNow);

        string signature = path + ".sig";
        if (File.Exists(signature))
        {
            File.Copy(signature, archived + ".sig", overwrite: true);
            File.SetLastWriteTimeUtc(archived + ".sig", DateTime.UtcNow);
        }

        return archived;
    }

    /// <summary>
    /// Republie une version archivée ; refuse une archive d'une autre plateforme.
    /// </summary>
    public static void RestoreFromArchive(string cdnRoot, string platform, string archivedManifestPath)
    {
        if (!File.Exists(archivedManifestPath))
            throw new FileNotFoundException("Archive introuvable.", archivedManifestPath);

        // Only the platform is checked; the archived bytes are republished unchanged, so their own
        // archived signature still matches them.
        var manifest = Manifest.Parse(File.ReadAllBytes(archivedManifestPath));
        if (!manifest.Platform.Equals(platform, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Cette archive concerne la plateforme " + manifest.Platform + ".");

        string destinationManifest = ManifestPath(cdnRoot, platform);
        string archivedSignature = archivedManifestPath + ".sig";
        // Without an archived .sig, WriteAtomicPair deletes the current signature rather than
        // leaving it next to a manifest it does not cover.
        WriteAtomicPair(
            destinationManifest,
            File.ReadAllBytes(archivedManifestPath),
            File.Exists(archivedSignature) ? File.ReadAllBytes(archivedSignature) : null);
    }

    public static PublishedManifest Publish(
        string cdnRoot,
        Manifest manifest,
        string privateKeyBase64,
        string? historyDirectory,
        out string? archivedPrevious)
    {
        if (string.IsNullOrWhiteSpace(privateKeyBase64))
            throw new InvalidOperationException("Cle privee absente : impossible de signer le manifeste.");

        // The totals are recomputed from Files before validation and signing, so the totalSize and
        // fileCount checks in VerifyAsync hold for anything published here.
        manifest.FileCount = manifest.Files.Count;
        manifest.TotalSize = manifest.Files.Sum(f => f.Size);

        manifest.Validate();
        byte[] bytes = manifest.ToJsonBytes();
        // Signing happens before anything on disk changes, so if validation or signing throws, the
        // online manifest is neither archived nor replaced.
        string signature = ManifestSigning.Sign(bytes, privateKeyBase64.Trim());

        Directory.CreateDirectory(cdnRoot);

        // Archive la version encore en ligne avant de la remplacer.
        archivedPrevious = historyDirectory is null ? null : ArchiveCurrent(cdnRoot, manifest.Platform, historyDirectory);

        string path = ManifestPath(cdnRoot, manifest.Platform);
        WriteAtomicPair(path, bytes, Encoding.ASCII.GetBytes(signature));
        return new PublishedManifest(manifest, bytes, signature, path);
    }

    public static PublishedManifest Publish(
        string cdnRoot,
        Manifest manifest,
        string privateKeyBase64,
        string? historyDirectory)
        => Publish(cdnRoot, manifest, privateKeyBase64, historyDirectory, out _);

    /// <summary>Calcule l'empreinte puis stocke l'objet pendant la publication.</summary>
    public static async Task<(string Sha256, long Size)> StoreObjectAsync(
        string cdnRoot,
        string sourcePath,
        CancellationToken cancellationToken)
    {
        // Objects are content-addressed: the destination path comes from the SHA-256, so identical
        // files share one object.
        string sha = await Hashing.Sha256FileAsync(sourcePath, cancellationToken, null);
        long size = new FileInfo(sourcePath).Length;
        string destination = ObjectUrls.ObjectFilePath(cdnRoot, sha);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // An existing object of the right size is kept as is; its content is not re-hashed.
        if (!File.Exists(destination) || new FileInfo(destination).Length != size)
        {
            // The copy goes to a uniquely named temporary file and is then moved into place, so
            // the final name never holds a partial copy. After a successful move the finally block
            // finds nothing left to delete.
            string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(sourcePath, temp, overwrite: true);
                File.Move(temp, destination, overwrite: true);
            }
            finally
            {
                TryDelete(temp);
            }
        }

        return (sha, size);
    }

    /// <summary>Empreintes encore référencées par le manifeste courant et ses archives récentes.</summary>
    public static HashSet<string> ReferencedObjects(
        string cdnRoot,
        string? historyDirectory,
        TimeSpan archiveGrace,
        List<string> unreadable)
    {
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var manifestFiles = new List<string>();
        // Only the "win" and "mac" manifests are considered, each with its archives written within
        // archiveGrace.
        foreach (string platform in new[] { "win", "mac" })
        {
            string current = ManifestPath(cdnRoot, platform);
            if (File.Exists(current)) manifestFiles.Add(current);
            if (historyDirectory is not null)
                manifestFiles.AddRange(ArchivedManifests(historyDirectory, platform)
                    .Where(f => DateTime.UtcNow - File.GetLastWriteTimeUtc(f) <= archiveGrace));
        }

        foreach (string file in manifestFiles)
        {
            try
            {
                var manifest = Manifest.Parse(File.ReadAllBytes(file));
                foreach (var pack in manifest.Packs)
                    referenced.Add(pack.Sha256);
                if (manifest.Launcher is not null)
                {
                    referenced.Add(manifest.Launcher.Object);
                    if (manifest.Launcher.Updater is not null)
                        referenced.Add(manifest.Launcher.Updater.Object);
                }
            }
            catch (Exception exception)
            {
                // Unreadable manifests are collected instead of thrown, so the caller can decide
                // whether the set can be trusted.
                unreadable.Add(file + " (" + exception.Message + ")");
            }
        }
        return referenced;
    }

    /// <summary>Objets référencés par aucun manifeste courant ou archive récente.</summary>
    public static OrphanReport OrphanObjects(
        string cdnRoot,
        string? historyDirectory,
        TimeSpan archiveGrace,
        TimeSpan recentGrace)
    {
        var report = new OrphanReport();
        var referenced = ReferencedObjects(cdnRoot, historyDirectory, archiveGrace, report.UnreadableManifests);
        string objectsRoot = Path.Combine(cdnRoot, "objects");
        DateTime now = DateTime.UtcNow;

        if (Directory.Exists(cdnRoot))
        {
            // Top-level .tmp files here include those left by WriteAtomicPair; only those older
            // than recentGrace are listed.
            foreach (string file in Directory.EnumerateFiles(cdnRoot, "*.tmp", SearchOption.TopDirectoryOnly))
            {
                if (now - File.GetLastWriteTimeUtc(file) > recentGrace)
                    report.TemporaryFiles.Add((file, new FileInfo(file).Length));
            }
        }

        if (!Directory.Exists(objectsRoot)) return report;

        foreach (string file in Directory.EnumerateFiles(objectsRoot, "*", SearchOption.AllDirectories))
        {
            string name = Path.GetFileName(file);
            var info = new FileInfo(file);
            // Temporary files from StoreObjectAsync end in .tmp and are judged by age alone, never
            // by reference.
            if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            {
                if (now - info.LastWriteTimeUtc > recentGrace)
                    report.TemporaryFiles.Add((file, info.Length));
            }
            else if (report.Reliable
                     && Manifest.IsHex64(name)
                     && !referenced.Contains(name)
                     && now - info.LastWriteTimeUtc > recentGrace)
            {
                report.Objects.Add((file, info.Length));
            }
        }
        return report;
    }

    /// <summary>Écrit manifeste et signature via des fichiers temporaires, la signature en premier.</summary>
    private static void WriteAtomicPair(string manifestPath, byte[] manifestBytes, byte[]? signatureBytes)
    {
        string signaturePath = manifestPath + ".sig";
        string manifestTemp = manifestPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        string signatureTemp = signaturePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Both temporary files are written before any move, so a failed write leaves the
            // published pair untouched.
            File.WriteAllBytes(manifestTemp, manifestBytes);
            if (signatureBytes is not null) File.WriteAllBytes(signatureTemp, signatureBytes);

            // Between the two moves the old manifest sits next to the new signature; once the
            // manifest move completes, the pair matches again.
            if (signatureBytes is not null) File.Move(signatureTemp, signaturePath, overwrite: true);
            else TryDelete(signaturePath);
            File.Move(manifestTemp, manifestPath, overwrite: true);
        }
        finally
        {
            // After successful moves the temporary files no longer exist; on failure, this removes
            // whatever was written.
            TryDelete(manifestTemp);
            TryDelete(signatureTemp);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Failures are ignored, so cleanup never hides the exception that led here; leftover
            // .tmp files later show up in OrphanObjects.
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // nettoyage non critique ; une purge plus tard retentera
        }
    }
}
