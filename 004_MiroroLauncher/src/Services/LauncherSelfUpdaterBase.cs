using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Miroro.Update;

namespace Miroro.Launcher.Services;

/// <summary>
/// Partie commune de la mise à jour du lanceur : lit la version publiée dans le manifeste de la
/// plateforme, télécharge le nouveau lanceur (taille et SHA-256 contrôlés) dans le dossier des
/// mises à jour, obtient l'utilitaire qui l'appliquera, puis lui passe la main. L'appelant quitte
/// ensuite pour libérer ses fichiers. Les sous-classes décrivent ce qui dépend du système.
/// </summary>
public abstract class LauncherSelfUpdaterBase : ILauncherSelfUpdater
{
    private readonly LauncherConfig _config;
    private readonly string _platform;

    protected LauncherSelfUpdaterBase(LauncherConfig config, string platform)
    {
        _config = config;
        _platform = platform;
    }

    /// <summary>Nom du fichier téléchargé dans le dossier des mises à jour.</summary>
    protected abstract string UpdateFileName { get; }

    /// <summary>Rend disponible l'utilitaire qui appliquera la mise à jour ; false si impossible.</summary>
    protected abstract Task<bool> EnsureUpdaterAsync(ManifestLauncher launcher, CancellationToken cancellationToken);

    /// <summary>Démarre l'utilitaire externe ; true quand il est lancé.</summary>
    protected abstract bool LaunchCore(LauncherSelfUpdateResult result);

    /// <summary>Chemin du lanceur à remplacer, ou null quand il ne peut pas l'être.</summary>
    protected abstract string? GetCurrentTargetPath();

    protected abstract string GetUpdaterPath();

    protected abstract string GetBackupPath();

    /// <summary>Range ce qu'une mise à jour précédente interrompue a pu laisser.</summary>
    protected abstract void CleanupIncompleteUpdate();

    /// <summary>Journal commun au lanceur et à l'utilitaire externe.</summary>
    protected internal string LogPath => Path.Combine(_config.Paths.LogsPath, "launcher-update.log");

    public async Task<LauncherSelfUpdateResult> CheckAndPrepareAsync()
    {
        var result = new LauncherSelfUpdateResult();
        if (!_config.Update.EnableSelfUpdate)
        {
            Log("SELF UPDATE disabled by configuration");
            return result;
        }

        CleanupIncompleteUpdate();

        // Un manifeste injoignable ou invalide remonte à l'appelant : la vérification a échoué.
        Manifest manifest;
        using (var http = CreateDownloader())
        {
            var client = new ManifestClient(http, _config.ClientUpdateBaseUrl, _platform,
                _config.Cdn.ManifestPublicKey, Path.Combine(_config.Paths.CachePath, "manifest"));
            manifest = (await client.FetchAsync(CancellationToken.None)).Manifest;
        }

        var local = VersionLocale();
        var launcher = manifest.Launcher;
        if (launcher == null || !IsRemoteVersionNewer(launcher.Version, local))
        {
            Log($"SELF UPDATE none remote={launcher?.Version ?? "-"} local={local}");
            return result;
        }

        // La version publiée est plus récente : le lanceur est bloqué même si la préparation
        // ci-dessous échoue.
        result.Obligatoire = true;
        result.RemoteVersion = launcher.Version;
        Log($"SELF UPDATE available remote={launcher.Version} local={local}");

        var target = GetCurrentTargetPath();
        if (target == null)
        {
            Log("SELF UPDATE no replaceable launcher: manual update needed");
            return result;
        }

        var updatePath = Path.Combine(GetUpdatesDirectory(), UpdateFileName);
        try
        {
            Directory.CreateDirectory(GetUpdatesDirectory());
            await DownloadObjectAsync(launcher.Object, launcher.Size, launcher.Sha256, updatePath, CancellationToken.None);
            if (!await EnsureUpdaterAsync(launcher, CancellationToken.None))
            {
                Log("SELF UPDATE updater unavailable: manual update needed");
                return result;
            }
        }
        catch (Exception ex)
        {
            // Le lanceur en cours reste en place ; un fichier partiel ne doit pas servir plus tard.
            Log("SELF UPDATE download failed: " + ex.GetType().Name + " " + ex.Message);
            SafeDelete(updatePath);
            return result;
        }

        result.UpdateRequired = true;
        result.UpdatePath = updatePath;
        result.TargetPath = target;
        result.BackupPath = GetBackupPath();
        result.Sha256 = launcher.Sha256;
        Log($"SELF UPDATE ready update={updatePath} target={target}");
        return result;
    }

    public bool LaunchExternalUpdater(LauncherSelfUpdateResult result)
    {
        if (!result.UpdateRequired)
        {
            return false;
        }

        try
        {
            Log($"SELF UPDATE handing over to {GetUpdaterPath()} target={result.TargetPath}");
            return LaunchCore(result);
        }
        catch (Exception ex)
        {
            Log("SELF UPDATE launch failed: " + ex.GetType().Name + " " + ex.Message);
            return false;
        }
    }

    /// <summary>Version du lanceur en cours d'exécution.</summary>
    public static string VersionLocale()
        => typeof(LauncherSelfUpdaterBase).Assembly.GetName().Version?.ToString() ?? "1.0.0";

    /// <summary>
    /// Compares dotted numeric versions part by part, a missing part counting as 0 ("1.2" equals
    /// "1.2.0.0"). A blank or unreadable version on either side gives false, so it never blocks the
    /// launcher.
    /// </summary>
    public static bool IsRemoteVersionNewer(string remote, string local)
    {
        var remoteParts = ParseVersion(remote);
        var localParts = ParseVersion(local);
        if (remoteParts == null || localParts == null)
        {
            return false;
        }

        for (var i = 0; i < Math.Max(remoteParts.Length, localParts.Length); i++)
        {
            var r = i < remoteParts.Length ? remoteParts[i] : 0;
            var l = i < localParts.Length ? localParts[i] : 0;
            if (r != l)
            {
                return r > l;
            }
        }

        return false;
    }

    private static int[]? ParseVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var parts = value.Trim().Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
            {
                return null;
            }
        }

        return numbers;
    }

    protected string GetUpdatesDirectory() => _config.Paths.UpdatesPath;

    /// <summary>Télécharge un objet du CDN (objects/xx/&lt;sha&gt;) ; taille et SHA-256 sont contrôlés.</summary>
    protected async Task DownloadObjectAsync(string objectName, long size, string sha256, string destinationPath, CancellationToken cancellationToken)
    {
        using var http = CreateDownloader();
        await ObjectDownload.DownloadToFileAsync(http, ObjectUrls.ObjectUrl(_config.ClientUpdateBaseUrl, objectName),
            size, sha256, destinationPath, Math.Max(1, _config.Update.RetryCount), NullUpdateProgress.Instance, cancellationToken);
    }

    private HttpDownloader CreateDownloader()
        => new("Miroro-Launcher/" + VersionLocale() + " (" + _platform + ")", _config.Update.DownloadTimeoutSeconds);

    protected static string GetCurrentExecutablePath() => Environment.ProcessPath ?? "";

    protected void Log(string message) => LogFiles.Append(LogPath, message);

    protected void SafeDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Log($"SELF UPDATE delete failed for {path}: {ex.Message}");
        }
    }

    protected void SafeDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception ex)
        {
            Log($"SELF UPDATE delete failed for {path}: {ex.Message}");
        }
    }

    /// <summary>Essaie d'y créer un fichier, supprimé à la fermeture.</summary>
    protected static bool IsDirectoryWritable(string directory)
    {
        try
        {
            var probe = Path.Combine(directory, ".miroro-write-test-" + Guid.NewGuid().ToString("N"));
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
