using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Miroro.Launcher.Models;
using Miroro.Update;

namespace Miroro.Launcher.Services;

/// <summary>
/// Mise à jour du jeu par delta à partir du manifeste du serveur :
/// 1) récupère le manifeste de la plateforme
/// 2) planifie les fichiers à reconstruire par rapport à l'état d'installation local
/// 3) télécharge uniquement ce qui diffère puis enregistre la version installée.
/// </summary>
public sealed class ClientUpdateService : IDisposable
{
    /// <summary>
    /// Batch folder under the game directory where foreign files are moved, not deleted.
    /// </summary>
    public const string DossierMisDeCote = "Fichiers-mis-de-cote";

    private readonly LauncherConfig _config;
    private readonly HttpDownloader _http;
    private readonly ManifestClient _manifests;
    public RemoteClientInfo? LastClientConfig { get; private set; }

    public Manifest? LastManifest { get; private set; }
    public event Action<string>? StatusChanged;
    public event Action<double>? ProgressChanged;
    public event Action<double>? StageProgressChanged;
    public event Action<long, long>? BytesProgressChanged;
    public event Action<long, long, long>? DownloadSample; // current, total, bytesPerSecond
    public event Action<double>? InstallProgressChanged;
    public event Action<string>? DetailsChanged;

    public string Platform { get; }
    public DateTime LastActivityUtc { get; private set; } = DateTime.UtcNow;

    public ClientUpdateService(LauncherConfig config)
    {
        _config = config;
        Platform = Manifest.PlatformOfCurrentMachine();
        // Without an entry assembly version, the user agent reports 1.0.0.
        var launcherVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";
        // The connection limit is at least 16, or twice the download parallelism if that is
        // higher: 4 gives 16, 12 gives 24.
        _http = new HttpDownloader(
            "Miroro-Launcher/" + launcherVersion + " (" + Platform + ")",
            _config.Update.DownloadTimeoutSeconds,
            Math.Max(16, _config.Update.MaxParallelDownloads * 2));
        _manifests = new ManifestClient(_http, _config.ClientUpdateBaseUrl, Platform,
            _config.Cdn.ManifestPublicKey, Path.Combine(_config.Paths.CachePath, "manifest"));
        _progress = new ProgressAdapter(this);
    }

    public void Dispose() => _http.Dispose();

    public Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
        => CheckAsync(cancellationToken, false, false);

    public Task<UpdateCheckResult> CheckQuietAsync(CancellationToken cancellationToken = default)
        => CheckAsync(cancellationToken, false, true);

    public async Task<UpdateCheckResult> CheckAsync(
        CancellationToken cancellationToken,
        bool verifyFiles,
        bool quiet = false)
    {
        Log("CHECK start verifyFiles=" + verifyFiles + (quiet ? " quiet" : ""));
        if (!quiet)
        {
            Status("VERIFICATION");
        }
        var manifest = await FetchManifestAsync(cancellationToken, quiet);
        var state = DetectInstallationState();
        // The local version counts only when it parses as a positive integer and the state is
        // Installed. Anything else, such as an unreadable version.info, resets it to 0 and gives
        // NeedInstall.
        var localVersionValid = int.TryParse(GetInstalledClientVersion(), out var localVersionValue) && localVersionValue > 0;
        var hasLocal = state == ClientInstallationState.Installed && localVersionValid;
        if (!hasLocal)
        {
            localVersionValue = 0;
        }

        var result = new UpdateCheckResult
        {
            RemoteClientVersion = manifest.Version.ToString(),
            LocalClientVersion = hasLocal ? localVersionValue.ToString() : "",
            HasLocalVersion = hasLocal,
            NeedInstall = !hasLocal,
            NeedClientUpdate = hasLocal && localVersionValue < manifest.Version,
            LocalVersionIsNewer = hasLocal && localVersionValue > manifest.Version
        };

        // Vérification approfondie des fichiers du jeu contre le manifeste,
        // sauf quand la version locale est plus récente que celle du serveur.
        if (verifyFiles && !result.LocalVersionIsNewer)
        {
            // This resets the progress counters so this check's verify pass uses the first band
            // again.
            _progress.BeginRun();
            var plan = await InstallPlanner.PlanAsync(manifest, GetClientDirectory(),
                InstallState.TryLoad(GetClientDirectory()),
                new PlannerOptions { HashParallelism = _config.Update.MaxParallelHashing },
                _progress, cancellationToken);
            // Files to prune count as invalid too, so surplus files alone make NeedUpdate true.
            result.MissingOrCorruptedFileCount = plan.RebuildCount + plan.PruneRelativePaths.Count;
            Log($"CHECK plan rebuild={plan.RebuildCount} trusted={plan.TrustedCount} prune={plan.PruneRelativePaths.Count} verifiedBytes={plan.BytesVerified} in {plan.Elapsed.TotalSeconds:F1}s");
        }

        result.NeedUpdate = result.NeedInstall || result.NeedClientUpdate || result.MissingOrCorruptedFileCount > 0;
        Log($"CHECK result local='{result.LocalClientVersion}' remote='{result.RemoteClientVersion}' state={state} " +
            $"needInstall={result.NeedInstall} needUpdate={result.NeedClientUpdate} invalid={result.MissingOrCorruptedFileCount}");
        return result;
    }

    public Task FullInstallAsync(CancellationToken cancellationToken = default)
        => InstallOrUpdateAsync(cancellationToken);

    public Task InstallOrUpdateAsync(CancellationToken cancellationToken = default)
        => RunAsync("INSTALL/UPDATE", forceVerify: false, cancellationToken);

    public Task RepairAsync(CancellationToken cancellationToken = default)
        => RunAsync("REPAIR", forceVerify: true, cancellationToken);

    // ─── Fichiers du mod ───

    public static bool FichierDuMod(string path)
    {
        var chemin = PathRules.Normalize(path);
        return chemin.StartsWith("Mods/", StringComparison.OrdinalIgnoreCase)
            || chemin.StartsWith("MelonLoader/", StringComparison.OrdinalIgnoreCase)
            || chemin.Equals("winmm.dll", StringComparison.OrdinalIgnoreCase)
            || chemin.Equals("version.dll", StringComparison.OrdinalIgnoreCase)
            || chemin.Equals("MiroroLoader.dll", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Vérifie puis répare uniquement les fichiers du mod listés dans le manifeste.
    /// Retourne le nombre de fichiers reconstruits, 0 si tout est conforme,
    /// -1 si l'installation locale n'est pas à la version du manifeste.
    /// </summary>
    public static async Task<int> ReparerFichiersDuModAsync(
        Manifest manifest,
        string clientDirectory,
        InstallState? state,
        HttpDownloader http,
        string baseUrl,
        InstallerOptions options,
        int hashParallelism,
        IUpdateProgress progress,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        // Repair plans against the recorded state, so a missing state or a version mismatch skips
        // it with -1 rather than guessing.
        if (state is null || state.Version != manifest.Version)
        {
            log($"MOD-CHECK skip installed={state?.Version} manifest={manifest.Version}");
            return -1;
        }

        // Every field except Files is kept, so the planner sees the same version, chunk size and
        // packs as the full manifest.
        var manifestDuMod = new Manifest
        {
            Format = manifest.Format,
            Platform = manifest.Platform,
            Version = manifest.Version,
            ChunkSize = manifest.ChunkSize,
            Files = manifest.Files.Where(f => FichierDuMod(f.Path)).ToList(),
            Packs = manifest.Packs
        };
        // If the manifest lists no mod files, there is nothing to check, and 0 means conforming.
        if (manifestDuMod.Files.Count == 0)
        {
            log("MOD-CHECK aucun fichier du mod dans le manifeste");
            return 0;
        }

        var plan = await InstallPlanner.PlanAsync(manifestDuMod, clientDirectory, state,
            new PlannerOptions { HashParallelism = hashParallelism },
            progress, cancellationToken);
        if (plan.RebuildCount == 0)
        {
            log($"MOD-CHECK ok files={plan.Files.Count} in {plan.Elapsed.TotalSeconds:F1}s");
            return 0;
        }

        log("MOD-CHECK repair " + string.Join(", ", plan.Files
            .Where(f => f.NeedsRebuild)
            .Select(f => f.File.Path + "=" + f.Status)));
        // Manifeste partiel : aucun élagage, le reste du jeu n'est pas concerné
        var result = await ClientInstaller.ExecuteAsync(
            new InstallPlan
            {
                Manifest = plan.Manifest,
                ClientDirectory = plan.ClientDirectory,
                Files = plan.Files,
                PruneRelativePaths = Array.Empty<string>(),
                BytesVerified = plan.BytesVerified,
                Elapsed = plan.Elapsed
            },
            baseUrl, http, state, options, progress, cancellationToken);
        log($"MOD-CHECK repaired rebuilt={result.FilesRebuilt} downloaded={ClientInstaller.FormatBytes(result.BytesDownloaded)}");
        return result.FilesRebuilt;
    }

    // ─── Détection des fichiers étrangers au manifeste (mods non autorisés) ───

    // Chargeurs de mods connus : s'il y en a un de trop, c'est un mod (signal fort, fichier racine exact).
    private static readonly string[] ChargeursEtrangers =
    {
        "version.dll", "winhttp.dll", "winmm.dll", "dinput.dll", "dinput8.dll",
        "dsound.dll", "msacm32.dll", "psapi.dll", "dobby.dll",
        // Écrits par BepInEx à côté de l'exe : jamais dans notre pack, donc jamais légitimes.
        "doorstop_config.ini", ".doorstop_version"
    };

    private static readonly string[] DossiersDeModsEtrangers =
    {
        "Mods", "Plugins", "UserLibs"
    };

    // Si ce dossier entier est absent du manifeste, on le met de côté pour ne pas garder de payload inactif.
    private static readonly string[] DossiersEtrangersEntiers =
    {
        "BepInEx", "doorstop_libs"
    };

    /// <summary>
    /// Met de côté les fichiers du jeu qui ne sont pas dans le manifeste : ce sont des mods ajoutés
    /// (non autorisés), le pack étant exactement ce qu'on sert. Déplacement
    /// vers <c>Fichiers-mis-de-cote</c> : récupérable, jamais une vraie suppression.
    /// </summary>
    public static List<string> MettreDeCoteFichiersEtrangers(Manifest manifest, string clientDirectory, Action<string> log)
    {
        var misDeCote = new List<string>();
        // An empty manifest would make every present loader look foreign, so nothing is moved.
        if (!Directory.Exists(clientDirectory) || manifest.Files.Count == 0)
        {
            return misDeCote;
        }

        // Manifest paths are normalized and compared case-insensitively. Entries added below must
        // use the same normalized form.
        var attendus = new HashSet<string>(
            manifest.Files.Select(f => PathRules.Normalize(f.Path)), StringComparer.OrdinalIgnoreCase);

        var aTraiter = new List<string>(); // chemins normalisés de fichiers, ou « Dossier/ » pour un dossier entier
        foreach (var racine in ChargeursEtrangers)
        {
            // The root loader name is looked up directly in the manifest set, so a loader that the
            // manifest lists, such as a served version.dll, is kept.
            if (File.Exists(Path.Combine(clientDirectory, racine)) && !attendus.Contains(racine))
            {
                aTraiter.Add(racine);
            }
        }
        foreach (var dossier in DossiersDeModsEtrangers)
        {
            var chemin = Path.Combine(clientDirectory, dossier);
            if (!Directory.Exists(chemin))
            {
                continue;
            }

            // Only .dll files under these folders are considered. Other files in them stay in
            // place.
            foreach (var fichier in Directory.EnumerateFiles(chemin, "*.dll", SearchOption.AllDirectories))
            {
                var relatif = PathRules.Normalize(Path.GetRelativePath(clientDirectory, fichier));
                if (!attendus.Contains(relatif))
                {
                    aTraiter.Add(relatif);
                }
            }
        }
        foreach (var dossier in DossiersEtrangersEntiers)
        {
            if (Directory.Exists(Path.Combine(clientDirectory, dossier)) &&
                !attendus.Any(c => c.StartsWith(dossier + "/", StringComparison.OrdinalIgnoreCase)))
            {
                // A trailing slash marks a whole-folder entry. The move loop relies on this
                // marker.
                aTraiter.Add(dossier + "/");
            }
        }
        if (aTraiter.Count == 0)
        {
            return misDeCote;
        }

        // Un lot = un dossier horodaté : deux passes ne s'écrasent jamais.
        var lot = Path.Combine(clientDirectory, DossierMisDeCote, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        foreach (var entree in aTraiter)
        {
            // Each entry is moved on its own, so a locked file is logged and skipped without
            // stopping the rest. The returned list holds only entries that actually moved.
            try
            {
                var dossierEtranger = entree.EndsWith('/');
                // The marker slash is dropped, and the normalized separators are converted to the
                // OS separator for disk paths.
                var relatif = entree.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar);
                var source = Path.Combine(clientDirectory, relatif);
                var cible = Path.Combine(lot, relatif);
                // The target's parent folders are created first, because neither move call creates
                // them.
                Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
                if (dossierEtranger)
                {
                    Directory.Move(source, cible); // dossier entier
                }
                else
                {
                    File.Move(source, cible);
                }
                misDeCote.Add(entree);
            }
            catch (Exception ex)
            {
                log($"MOD-CHECK foreign file could not be moved {entree}: {ex.GetType().Name} {ex.Message}");
            }
        }
        if (misDeCote.Count > 0)
        {
            // The log lists at most 20 entries, while the count covers all of them.
            log($"MOD-CHECK foreign files moved to '{lot}' ({misDeCote.Count}): {string.Join(", ", misDeCote.Take(20))}");
        }
        return misDeCote;
    }

    /// <summary>
    /// Garantit que les fichiers du mod correspondent au manifeste (auto-réparation), en utilisant
    /// l'état d'installation déjà enregistré. Les fichiers modifiés/manquants sont téléchargés depuis
    /// le serveur sans jamais réinstaller le jeu. false si la réparation elle-même échoue (réseau, …).
    /// </summary>
    public async Task<bool> EnsureModFilesAsync(CancellationToken cancellationToken = default)
    {
        var dossier = GetClientDirectory();
        try
        {
            var manifest = await FetchManifestAsync(cancellationToken);

            // Fichiers étrangers (mods non autorisés) AVANT la vérif, uniquement si l'état
            // correspond à la version du manifeste.
            var etat = InstallState.TryLoad(dossier);
            // If the installed version differs from the manifest, files absent from the manifest
            // may still belong to the installed version, so the sweep is skipped.
            if (etat is not null && etat.Version == manifest.Version)
            {
                MettreDeCoteFichiersEtrangers(manifest, dossier, Log);
            }

            // The state is loaded again after the sweep. The repair count, including the -1 skip,
            // is not used: true only means no exception was thrown. The progress counters start
            // again for this run, as for a check or an install.
            _progress.BeginRun();
            await ReparerFichiersDuModAsync(manifest, dossier, InstallState.TryLoad(dossier), _http,
                _config.ClientUpdateBaseUrl,
                new InstallerOptions
                {
                    DownloadParallelism = Math.Clamp(_config.Update.MaxParallelDownloads, 1, 32),
                    MaxAttempts = Math.Max(8, _config.Update.RetryCount + 1)
                },
                _config.Update.MaxParallelHashing, _progress, Log, cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of being reported as a failed repair.
            throw;
        }
        catch (Exception ex)
        {
            Log("MOD-CHECK FAILED " + UpdateException.Wrap(ex, UpdateErrorKind.Unknown));
            return false;
        }
    }

    // ─── Vérification des fichiers critiques ───

    /// <summary>
    /// Vérifie les fichiers critiques et, s'ils diffèrent du manifeste, lance une mise à jour.
    /// Retourne le nombre de fichiers concernés encore incorrects à la fin de la réparation
    /// (0 = installation saine pour l'injection).
    /// </summary>
    public async Task<int> RepairCriticalFilesAsync(bool deep = false, CancellationToken cancellationToken = default)
    {
        // The cached manifest is reused when present, so a repeat check does not hit the network.
        var manifest = LastManifest ?? await FetchManifestAsync(cancellationToken, quiet: true);
        var manquants = await CriticalFilesNotMatchingAsync(manifest, deep, cancellationToken);
        // Set from the first pass. The retry loop reads this value after each repair call.
        LastCriticalFilesBroken = manquants.Count;
        if (manquants.Count == 0)
        {
            return 0;
        }
        Log($"PLAY critical files{(deep ? " (deep)" : "")} missing or changed ({manquants.Count}): {string.Join(", ", manquants.Take(12))}");
        // MAJ delta : re-télécharge les fichiers qui diffèrent du manifeste
        await InstallOrUpdateAsync(cancellationToken);
        // The second check uses the manifest that the update just fetched, if one was stored.
        var restants = await CriticalFilesNotMatchingAsync(LastManifest ?? manifest, deep, cancellationToken);
        Log($"PLAY critical files after repair: {restants.Count} still missing or changed"
            + (restants.Count > 0 ? ": " + string.Join(", ", restants.Take(12)) : ""));
        return restants.Count;
    }

    /// <summary>
    /// Dernier regard avant le passage au jeu : tous les fichiers critiques du manifeste
    /// correspondent-ils bien sur le disque (chemin + taille) ?
    /// Renvoie true s'il n'y a rien à réparer.
    /// </summary>
    public Task<bool> CriticalFilesPresentAsync()
    {
        var manifest = LastManifest;
        if (manifest is null)
        {
            // Pas de manifeste en cache : inutile d'attendre le réseau, on laisse démarrer.
            return Task.FromResult(true);
        }
        var dossier = GetClientDirectory();
        return Task.Run(() =>
        {
            var abimes = manifest.Files
                .Where(f => IsCriticalFile(f.Path))
                .Where(f =>
                {
                    var path = Path.Combine(dossier, f.Path.Replace('/', Path.DirectorySeparatorChar));
                    var info = new FileInfo(path);
                    // Only presence and size are checked here, with no hashing, to keep the last
                    // look fast.
                    return !info.Exists || info.Length != f.Size;
                })
                .Select(f => f.Path)
                .ToList();
            if (abimes.Count > 0)
            {
                Log("PLAY last look: " + string.Join(", ", abimes.Take(8)));
            }
            return abimes.Count == 0;
        });
    }

    /// <summary>Nombre de fichiers critiques restants de la passe précédente de vérification.</summary>
    public int LastCriticalFilesBroken { get; private set; }

    /// <summary>
    /// Boucle complète « vérifier → réparer → vérifier », bornée, à utiliser juste avant
    /// le passage au jeu. Renvoie 0 si tout est réparé, sinon le nombre de fichiers encore
    /// incorrects après la dernière tentative.
    /// </summary>
    public Task<int> RepairCriticalFilesWithRetriesAsync(
        bool deep,
        Action<int, int>? onAttempt = null,
        CancellationToken cancellationToken = default)
    {
        return ModLoadWatch.RepairWithRetriesAsync(
            async () => (await RepairCriticalFilesAsync(deep, cancellationToken), LastCriticalFilesBroken),
            async () =>
            {
                var manifest = LastManifest ?? await FetchManifestAsync(cancellationToken, quiet: true);
                return (await CriticalFilesNotMatchingAsync(manifest, deep, cancellationToken)).Count;
            },
            async essai =>
            {
                // The back-off grows linearly: attempt 1 waits 2 s and attempt 3 waits 6 s.
                // Cancellation interrupts the wait.
                await Task.Delay(TimeSpan.FromSeconds(2 * essai), cancellationToken);
            },
            onAttempt,
            Log);
    }

    private static bool IsCriticalFile(string path)
    {
        // Backslashes become '/', so manifest paths written either way match the prefixes below.
        var chemin = path.Replace('\\', '/');
        // The bare file name lets the name checks match at any depth, for example
        // "sub/version.dll".
        var nom = chemin.Contains('/') ? chemin[(chemin.LastIndexOf('/') + 1)..] : chemin;
        return chemin.StartsWith("Mods/", StringComparison.OrdinalIgnoreCase)
            || chemin.Contains("MelonLoader/", StringComparison.OrdinalIgnoreCase)
            || chemin.StartsWith("UserLibs/", StringComparison.OrdinalIgnoreCase)
            || chemin.StartsWith("Plugins/", StringComparison.OrdinalIgnoreCase)            // BepInEx
            || nom.Equals("version.dll", StringComparison.OrdinalIgnoreCase)                // doorstop
            || nom.Equals("winhttp.dll", StringComparison.OrdinalIgnoreCase)
            || nom.Equals("MiroroLoader.dll", StringComparison.OrdinalIgnoreCase)
            || nom.Equals("Dofus.exe", StringComparison.OrdinalIgnoreCase)
            || nom.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase)
            || nom.Equals("GameAssembly.dylib", StringComparison.OrdinalIgnoreCase)
            || nom.Equals("global-metadata.dat", StringComparison.OrdinalIgnoreCase)
            || nom.Equals("UnityPlayer.dll", StringComparison.OrdinalIgnoreCase)
            || nom.Equals("UnityPlayer.dylib", StringComparison.OrdinalIgnoreCase);
    }

    // Au-delà de ce poids, en vérification « rapide », on s'en tient à la taille du fichier.
    // Un passage « deep » recalcule tous les hash.
    private const long CriticalHashMaxBytes = 32 * 1024 * 1024;

    private async Task<List<string>> CriticalFilesNotMatchingAsync(Manifest manifest, bool deep, CancellationToken cancellationToken)
    {
        var dossier = GetClientDirectory();
        var abimes = new List<string>();
        foreach (var f in manifest.Files)
        {
            if (!IsCriticalFile(f.Path))
            {
                continue;
            }
            var path = Path.Combine(dossier, f.Path.Replace('/', Path.DirectorySeparatorChar));
            var info = new FileInfo(path);
            // A size mismatch is conclusive, so the file is flagged without hashing.
            if (!info.Exists || info.Length != f.Size)
            {
                abimes.Add(f.Path);
                continue;
            }
            // Without a hash in the manifest, a matching size is accepted as correct.
            if (string.IsNullOrEmpty(f.Sha256))
            {
                continue;
            }
            if (!deep && (f.Size > CriticalHashMaxBytes ||
                          f.Path.Contains("Il2CppAssemblies", StringComparison.OrdinalIgnoreCase)))
            {
                continue; // contrôle rapide : la taille suffit sur les gros binaires
            }
            try
            {
                var sha = await Hashing.Sha256FileAsync(path, cancellationToken);
                if (!sha.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    abimes.Add(f.Path);
                }
            }
            catch (IOException) { abimes.Add(f.Path); }
            catch (UnauthorizedAccessException) { abimes.Add(f.Path); }
        }
        return abimes;
    }

    // ─── Pipeline partagé INSTALL/UPDATE et REPAIR ───

    private async Task RunAsync(string operation, bool forceVerify, CancellationToken cancellationToken)
    {
        var dossierJeu = GetClientDirectory();
        Log($"{operation} start dir='{dossierJeu}' platform={Platform} base={_config.ClientUpdateBaseUrl}");
        try
        {
            Status(forceVerify ? "REPARATION" : "MISE A JOUR");
            var manifest = await FetchManifestAsync(cancellationToken);
            // A missing state starts a fresh one, so a first install goes through the same
            // planning path.
            var state = InstallState.TryLoad(dossierJeu) ?? new InstallState();

            // The progress counters are reset before planning, so this run's first verify pass
            // maps to the first band.
            _progress.BeginRun();
            var plan = await InstallPlanner.PlanAsync(manifest, dossierJeu, state,
                new PlannerOptions
                {
                    ForceVerify = forceVerify,
                    HashParallelism = _config.Update.MaxParallelHashing
                },
                _progress, cancellationToken);
            // This must run after planning and before the download stage begins. Otherwise the bar
            // starts at 0 instead of at the share of reused bytes.
            _progress.SetDownloadContext(plan.BytesToReuse, plan.BytesToDownload);
            Log($"{operation} plan files={plan.Files.Count} rebuild={plan.RebuildCount} trusted={plan.TrustedCount} " +
                $"prune={plan.PruneRelativePaths.Count} download={ClientInstaller.FormatBytes(plan.BytesToDownload)} " +
                $"reuse={ClientInstaller.FormatBytes(plan.BytesToReuse)} verified={ClientInstaller.FormatBytes(plan.BytesVerified)} " +
                $"in {plan.Elapsed.TotalSeconds:F1}s");

            if (!plan.IsUpToDate)
            {
                // Aucun fichier local valide = première installation
                Status(forceVerify ? "REPARATION" : (plan.OkCount == 0 ? "INSTALLATION" : "MISE A JOUR"));
                var result = await ClientInstaller.ExecuteAsync(
                    plan, _config.ClientUpdateBaseUrl, _http, state,
                    new InstallerOptions
                    {
                        DownloadParallelism = Math.Clamp(_config.Update.MaxParallelDownloads, 1, 32),
                        MaxAttempts = Math.Max(8, _config.Update.RetryCount + 1)
                    },
                    _progress, cancellationToken);
                Log($"{operation} done rebuilt={result.FilesRebuilt} downloaded={ClientInstaller.FormatBytes(result.BytesDownloaded)} " +
                    $"reused={ClientInstaller.FormatBytes(result.BytesReused)} pruned={result.FilesPruned} " +
                    $"requests={result.Requests} in {result.Elapsed.TotalSeconds:F1}s");
            }
            else
            {
                // When nothing needs rebuilding, the state is still stamped with this version and
                // marked complete, so later checks see Installed.
                state.Version = manifest.Version;
                state.Platform = manifest.Platform;
                state.InProgress = false;
                foreach (var file in plan.Files)
                {
                    // Trusted files are skipped; only untrusted files are recorded from the disk.
                    if (file.Trusted)
                    {
                        continue;
                    }
                    // Adopte dans l'état le fichier présent sur le disque
                    try
                    {
                        state.Record(file.File.Path, new FileInfo(file.LocalPath), file.File.Sha256);
                    }
                    catch
                    {
                        // absent ou non conforme : le prochain passage le signalera
                    }
                }
                state.Save(dossierJeu);
                Log(operation + " nothing to do");
            }

            // Pas de MAJ signalée alors que le jeu manque : état corrompu à signaler,
            // jamais « à jour » sur un dossier vide
            if (!File.Exists(GetGameExecutablePath()))
            {
                throw new UpdateException(
                    UpdateErrorKind.ObjectUnavailable,
                    "Installation incomplete : executable du jeu introuvable.",
                    null, GetGameExecutablePath());
            }
            // The version is written only after the executable check, so a failed install never
            // records a version.
            SaveClientVersion(manifest.Version);
            CleanupLegacyArtifacts();

            // Cleanup's band is 99–100, and Emit reports install progress 100 for this stage.
            _progress.Stage(UpdateStage.Cleanup);
            ProgressChanged?.Invoke(100);
            StageProgressChanged?.Invoke(100);
            Status(forceVerify ? "VERIFICATION FINALE OK" : "INSTALLATION TERMINEE");
            Log($"{operation} SUCCESS version={manifest.Version}");
        }
        catch (OperationCanceledException)
        {
            Log(operation + " CANCELLED");
            throw;
        }
        catch (Exception ex)
        {
            // All non-cancellation errors are rethrown as an UpdateException with a kind.
            // Cancellation has already been rethrown unchanged.
            var wrapped = UpdateException.Wrap(ex);
            Log($"{operation} FAILED kind={wrapped.Kind} {wrapped}");
            throw wrapped;
        }
    }

    private async Task<Manifest> FetchManifestAsync(CancellationToken cancellationToken, bool quiet = false)
    {
        if (!quiet)
        {
            _progress.Stage(UpdateStage.Manifest);
        }
        var fetch = await _manifests.FetchAsync(cancellationToken);
        // Every fetch, quiet or not, replaces LastManifest, and CriticalFilesPresentAsync relies
        // on it.
        LastManifest = fetch.Manifest;
        // Blank URLs in the manifest fall back to the configured Discord and website URLs.
        LastClientConfig = new RemoteClientInfo
        {
            ClientVersion = fetch.Manifest.Version.ToString(),
            DiscordUrl = string.IsNullOrWhiteSpace(fetch.Manifest.DiscordUrl) ? _config.DiscordInviteUrl : fetch.Manifest.DiscordUrl,
            WebsiteUrl = string.IsNullOrWhiteSpace(fetch.Manifest.WebsiteUrl) ? _config.WebsiteUrl : fetch.Manifest.WebsiteUrl,
            Maintenance = fetch.Manifest.Maintenance,
            MaintenanceMessage = fetch.Manifest.MaintenanceMessage
        };
        Log($"MANIFEST version={fetch.Manifest.Version} files={fetch.Manifest.FileCount} size={ClientInstaller.FormatBytes(fetch.Manifest.TotalSize)} " +
            $"packs={fetch.Manifest.Packs.Count} signed={_manifests.RequiresSignature} cached={fetch.NotModified}");
        return fetch.Manifest;
    }

    /// <summary>
    /// Source de vérité de la version locale :
    /// 1) l'état d'installation écrit par le launcher, s'il est complet ;
    /// 2) sinon le contenu du fichier version.info.
    /// </summary>
    public string GetInstalledClientVersion()
    {
        var state = InstallState.TryLoad(GetClientDirectory());
        // The state is used only if its version is positive and no update is in progress. A
        // half-written state falls back to version.info.
        if (state is not null && state.Version > 0 && !state.InProgress)
        {
            return state.Version.ToString();
        }
        var versionPath = GetLocalVersionPath();
        try
        {
            // The file content is trimmed. A missing or unreadable file gives "", which callers
            // treat as no version.
            return File.Exists(versionPath) ? File.ReadAllText(versionPath).Trim() : "";
        }
        catch
        {
            return "";
        }
    }

    public ClientInstallationState DetectInstallationState()
    {
        try
        {
            var gameExe = File.Exists(GetGameExecutablePath());
            var state = InstallState.TryLoad(GetClientDirectory());
            var legacyVersionFile = File.Exists(GetLocalVersionPath());
            // An interrupted update takes priority, even when the executable and a version are
            // present.
            if (state is not null && state.InProgress)
            {
                return ClientInstallationState.Resume;
            }
            if (gameExe && ((state is not null && state.Version > 0) || legacyVersionFile))
            {
                return ClientInstallationState.Installed;
            }
            // An executable without any version record is Broken, not Installed.
            return gameExe
                ? ClientInstallationState.Broken
                : ClientInstallationState.NotInstalled;
        }
        catch (Exception ex)
        {
            // Any detection error is reported as Broken, so callers never treat the install as
            // healthy.
            Log("STATE detection failed " + ex.GetType().Name);
            return ClientInstallationState.Broken;
        }
    }

    /// <summary>Installation partielle : une mise à jour a été interrompue en cours.</summary>
    public bool HasIncompleteInstallation() => DetectInstallationState() == ClientInstallationState.Resume;

    public static bool IsVersionOlder(string localVersion, string remoteVersion)
    {
        // Versions entières : toujours comparées en strict numérique.
        if (int.TryParse(localVersion.Trim(), out var localInt)
            && int.TryParse(remoteVersion.Trim(), out var remoteInt))
        {
            return localInt < remoteInt;
        }
        // A dotted comparison gives "1.2" < "1.10". The ordinal fallback is used only when neither
        // form parses on both sides.
        if (Version.TryParse(localVersion, out var localV) && Version.TryParse(remoteVersion, out var remoteV))
        {
            return localV < remoteV;
        }
        return string.Compare(localVersion, remoteVersion, StringComparison.OrdinalIgnoreCase) < 0;
    }

    public void LogWatchdogStall(string stage, TimeSpan idle)
    {
        Log($"WATCHDOG stall stage='{stage}' idleSeconds={idle.TotalSeconds:F0}");
    }

    // ─── Compatibilité anciennes versions locales (version.info / AppData) ───

    private void SaveClientVersion(int version)
    {
        try
        {
            Directory.CreateDirectory(GetClientDirectory());
            // A write failure is only logged. The install still reports success, and the state
            // remains the primary version source.
            AtomicFile.WriteAllText(GetLocalVersionPath(), version.ToString());
        }
        catch (Exception ex)
        {
            Log("VERSION write failed " + ex.GetType().Name);
        }
    }

    /// <summary>Supprime les artefacts de l'ancien moteur (app.zip, sidecars .zip.download, dossier d'extraction).</summary>
    private void CleanupLegacyArtifacts()
    {
        foreach (var dossier in new[] { _config.Paths.CachePath, _config.Paths.TempPath })
        {
            try
            {
                if (!Directory.Exists(dossier))
                {
                    continue;
                }
                // Only the top level of each folder is scanned. The extraction folder is removed
                // separately below.
                foreach (var fichier in Directory.EnumerateFiles(dossier, "*", SearchOption.TopDirectoryOnly))
                {
                    var nom = Path.GetFileName(fichier);
                    if (nom.Equals("app.zip", StringComparison.OrdinalIgnoreCase)
                        || nom.Contains(".zip.download", StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(fichier);
                    }
                }
                var extraction = Path.Combine(dossier, "__app_extract");
                if (Directory.Exists(extraction))
                {
                    Directory.Delete(extraction, recursive: true);
                }
            }
            catch (Exception ex)
            {
                Log("CLEANUP legacy failed " + ex.GetType().Name);
            }
        }
    }

    private string GetLocalVersionPath()
    {
        // version.info dans le dossier du jeu ; à défaut, l'ancien chemin configuré.
        var legacy = _config.Paths.VersionInfoPath;
        var local = Path.Combine(GetClientDirectory(), "version.info");
        // The game-folder version.info wins. The configured legacy path is used only when that
        // file is absent and the path is set.
        if (!File.Exists(local) && !string.IsNullOrWhiteSpace(legacy))
        {
            return legacy;
        }
        return local;
    }

    private string GetGameExecutablePath()
    {
        return _config.ResolveGameExecutablePath();
    }

    private string GetClientDirectory()
    {
        // Resolution order is the configured directory, then the folder of a rooted executable
        // path, then the default client path.
        if (!string.IsNullOrWhiteSpace(_config.ClientDirectory))
        {
            return _config.ClientDirectory;
        }
        var exe = _config.GameExecutable;
        if (!Path.IsPathRooted(exe))
        {
            return _config.Paths.ClientAppPath;
        }
        return Path.GetDirectoryName(exe) ?? _config.Paths.ClientAppPath;
    }

    private void Status(string text) => StatusChanged?.Invoke(text);

    private void Log(string message)
    {
        // Every log line counts as activity for the stall watchdog.
        LastActivityUtc = DateTime.UtcNow;
        LogFiles.Append(Path.Combine(_config.Paths.LogsPath, "update.log"), message);
    }

    /// <summary>Répartit l'avancement global sur les étapes du pipeline.</summary>
    private readonly ProgressAdapter _progress;

    private sealed class ProgressAdapter : IUpdateProgress
    {
        /// <summary>
        /// Global progress bands per stage in percent. Each stage's 0–100 maps linearly into its
        /// band.
        /// </summary>
        private static readonly (UpdateStage Stage, double From, double To)[] Weights =
        {
            (UpdateStage.Manifest, 0, 2),
            (UpdateStage.Verification, 2, 12),
            (UpdateStage.Download, 12, 94),
            (UpdateStage.Finalization, 94, 99),
            (UpdateStage.Cleanup, 99, 100)
        };

        private readonly ClientUpdateService _owner;
        private UpdateStage _stage;
        /// <summary>
        /// These counters are reset only by BeginRun. Without it, a later run's first verify would
        /// use the 70–100 band.
        /// </summary>
        private int _verificationPasses;
        private int _finalisationPasses;
        // Deux analyses possibles : la seconde reprend la barre de l'étape à 70 %
        private double _verifFrom;
        private double _verifTo = 100;
        // Téléchargement, grand total multi-fichiers : octets déjà locaux (réutilisés) +
        // octets à télécharger. Sans contexte on retombe sur l'avancement par fichier.
        private long _downloadOffset;
        private long _downloadGrandTotal;
        private DateTime _lastDownloadLog = DateTime.MinValue;

        public ProgressAdapter(ClientUpdateService owner) => _owner = owner;

        /// <summary>Chaque exécution repart de zéro pour ses vérifications et son téléchargement.</summary>
        public void BeginRun()
        {
            _verificationPasses = 0;
            _finalisationPasses = 0;
            _verifFrom = 0;
            _verifTo = 100;
            _downloadOffset = 0;
            _downloadGrandTotal = 0;
        }

        /// <summary>Contexte du téléchargement de ce passage : octets déjà locaux + à télécharger.</summary>
        public void SetDownloadContext(long bytesAlreadyLocal, long bytesToDownload)
        {
            // Negative counts are treated as 0. A grand total of 0 means no context, and progress
            // falls back to per-file reporting.
            _downloadOffset = Math.Max(0, bytesAlreadyLocal);
            _downloadGrandTotal = _downloadOffset + Math.Max(0, bytesToDownload);
        }

        public void Stage(UpdateStage stage)
        {
            _stage = stage;
            // A stage change counts as activity for the watchdog.
            _owner.LastActivityUtc = DateTime.UtcNow;
            if (stage == UpdateStage.Verification)
            {
                _verificationPasses++;
                if (_verificationPasses >= 2)
                {
                    _verifFrom = 70;
                    _verifTo = 100;
                    Emit(_verifFrom);
                    // The second verify pass returns before the status text is raised, so the
                    // label does not flash again.
                    return;
                }
                _verifFrom = 0;
                _verifTo = 70;
            }
            if (stage == UpdateStage.Finalization)
            {
                _finalisationPasses++;
                if (_finalisationPasses >= 2)
                {
                    // Deuxième finalisation : 50 à 100 % de l'étape
                    Emit(50);
                    return;
                }
            }
            _owner.StatusChanged?.Invoke(stage switch
            {
                UpdateStage.Manifest => "VERIFICATION",
                UpdateStage.Verification => "VERIFICATION",
                UpdateStage.Download => "TELECHARGEMENT",
                UpdateStage.Finalization => "FINALISATION",
                _ => "NETTOYAGE"
            });
            // Téléchargement : la barre part des octets déjà locaux du grand total
            if (stage == UpdateStage.Download && _downloadGrandTotal > 0)
            {
                // The download bar starts at the reused share: 300 MB reused out of 400 MB shows
                // 75%.
                Emit(_downloadOffset * 100.0 / _downloadGrandTotal);
                return;
            }
            Emit(0);
        }

        public void StageProgress(double percent)
        {
            // Avec un contexte global, la barre de téléchargement suit les octets (Bytes)
            if (_stage == UpdateStage.Download && _downloadGrandTotal > 0)
            {
                // With a grand total, Bytes drives the bar. Ignoring per-file percentages keeps
                // the two sources from fighting.
                return;
            }
            if (_stage == UpdateStage.Verification)
            {
                // Scan/vérif peut avoir lieu deux fois ; la barre ne revient jamais en arrière
                percent = _verifFrom + ((_verifTo - _verifFrom) * Math.Clamp(percent, 0, 100) / 100);
            }
            else if (_stage == UpdateStage.Finalization && _finalisationPasses >= 2)
            {
                // On the second pass, 50% of the stage maps to 75.
                percent = 50 + (Math.Clamp(percent, 0, 100) / 2);
            }
            Emit(percent);
        }

        private void Emit(double percent)
        {
            // First throws if the current stage is missing from Weights, so every stage that is
            // emitted must be listed.
            var weight = Weights.First(w => w.Stage == _stage);
            if (_stage == UpdateStage.Finalization)
            {
                // Install progress is raised only during Finalization and Cleanup.
                _owner.InstallProgressChanged?.Invoke(Math.Clamp(percent, 0, 100));
            }
            else if (_stage == UpdateStage.Cleanup)
            {
                _owner.InstallProgressChanged?.Invoke(100);
            }
            _owner.StageProgressChanged?.Invoke(Math.Clamp(percent, 0, 100));
            // For example, 50% into Download gives 12 + 82 * 0.5 = 53 overall.
            _owner.ProgressChanged?.Invoke(weight.From + ((weight.To - weight.From) * Math.Clamp(percent, 0, 100) / 100));
        }

        public void Bytes(long current, long total, long bytesPerSecond)
        {
            _owner.LastActivityUtc = DateTime.UtcNow;
            if (_stage == UpdateStage.Download && _downloadGrandTotal > 0)
            {
                // Octets déjà locaux (réutilisés) + octets téléchargés
                var global = Math.Min(_downloadGrandTotal, _downloadOffset + Math.Max(0, current));
                _owner.BytesProgressChanged?.Invoke(global, _downloadGrandTotal);
                _owner.DownloadSample?.Invoke(global, _downloadGrandTotal, Math.Max(0, bytesPerSecond));
                Emit(global * 100.0 / _downloadGrandTotal);
            }
            else
            {
                _owner.BytesProgressChanged?.Invoke(current, total);
            }
            // Download log lines are throttled to one every 2 seconds.
            if (_stage == UpdateStage.Download && DateTime.UtcNow - _lastDownloadLog >= TimeSpan.FromSeconds(2))
            {
                _lastDownloadLog = DateTime.UtcNow;
                LogFiles.Append(Path.Combine(_owner._config.Paths.LogsPath, "download.log"),
                    $"DOWNLOAD {current}/{total} {ClientInstaller.FormatBytes(bytesPerSecond)}/s");
            }
        }
        public void Detail(string text)
        {
            _owner.LastActivityUtc = DateTime.UtcNow;
            _owner.DetailsChanged?.Invoke(text);
        }
        public void Activity() => _owner.LastActivityUtc = DateTime.UtcNow;
        public void Log(string message) => _owner.Log(message);
    }
}
