using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Miroro.Launcher.Services;

/// <summary>
/// Mise à jour du lanceur sous Windows : un exécutable en cours d'exécution ne peut pas être
/// remplacé par lui-même. L'utilitaire publié avec le lanceur (objet « updater » du manifeste)
/// attend la fin de ce processus, vérifie le SHA-256 du nouveau fichier, remplace l'exécutable en
/// gardant une sauvegarde, puis le relance. Linux lit aussi le manifeste « win » : il suit ce chemin
/// jusqu'au passage de main, que <see cref="LaunchCore"/> refuse hors Windows.
/// </summary>
internal sealed class WindowsLauncherSelfUpdater : LauncherSelfUpdaterBase
{
    private const string MainExecutableName = "Miroro Launcher";
    private const string UpdaterFileName = "Miroro.Launcher.Updater.exe";

    public WindowsLauncherSelfUpdater(LauncherConfig config) : base(config, "win") { }

    protected override string UpdateFileName => $"{MainExecutableName}.exe.update";

    protected override async Task<bool> EnsureUpdaterAsync(Miroro.Update.ManifestLauncher launcher, CancellationToken cancellationToken)
    {
        if (launcher.Updater is not { } updater)
        {
            Log("SELF UPDATE manifest has no updater object");
            return false;
        }

        // Téléchargé à chaque mise à jour, à côté du nouveau lanceur, taille et SHA-256 contrôlés.
        await DownloadObjectAsync(updater.Object, updater.Size, updater.Sha256, GetUpdaterPath(), cancellationToken);
        return true;
    }

    protected override bool LaunchCore(LauncherSelfUpdateResult result)
    {
        if (!OperatingSystem.IsWindows())
        {
            // L'utilitaire publié est un programme Windows : ici le passage de main s'arrête à ses arguments.
            Log("SELF UPDATE hand-over needs Windows, updater not started: " + string.Join(' ', BuildUpdaterArguments(result)));
            return false;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = GetUpdaterPath(),
            WorkingDirectory = GetUpdatesDirectory(),
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each value, so paths with spaces reach the updater intact.
        foreach (var argument in BuildUpdaterArguments(result))
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo);
        // True only means the updater started; the swap happens after this process exits.
        return process != null;
    }

    /// <summary>Arguments lus par UpdateOptions.Parse de l'utilitaire.</summary>
    internal IReadOnlyList<string> BuildUpdaterArguments(LauncherSelfUpdateResult result) => new[]
    {
        "--pid", Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
        "--target", result.TargetPath,
        "--update", result.UpdatePath,
        "--backup", result.BackupPath,
        "--updates-dir", GetUpdatesDirectory(),
        "--log", LogPath,
        "--sha256", result.Sha256
    };

    protected override string? GetCurrentTargetPath()
    {
        // Off Windows the process may be the "dotnet" host, so the target is the launcher beside
        // this assembly; it is never replaced there (see LaunchCore).
        string executable = OperatingSystem.IsWindows() ? GetCurrentExecutablePath() : Path.Combine(AppContext.BaseDirectory, MainExecutableName);
        if (executable.Length == 0 || !File.Exists(executable))
        {
            Log($"SELF UPDATE skipped: running executable not found: {executable}");
            return null;
        }

        // The updater stages the new file next to the target before the swap, so the folder must
        // be writable.
        string? folder = Path.GetDirectoryName(executable);
        if (folder == null || !IsDirectoryWritable(folder))
        {
            Log($"SELF UPDATE skipped: launcher folder not writable: {folder}");
            return null;
        }

        return executable;
    }

    protected override string GetUpdaterPath() => Path.Combine(GetUpdatesDirectory(), UpdaterFileName);

    protected override string GetBackupPath() => Path.Combine(GetUpdatesDirectory(), $"{MainExecutableName}.previous.exe");

    protected override void CleanupIncompleteUpdate()
    {
        try
        {
            string backupPath = GetBackupPath();
            string current = GetCurrentExecutablePath();
            // After a failed swap the updater may have relaunched the backup: it must not be deleted.
            if (current.Length > 0 && string.Equals(Path.GetFullPath(current), Path.GetFullPath(backupPath), StringComparison.OrdinalIgnoreCase))
            {
                Log("SELF UPDATE running from the backup launcher: nothing cleaned");
                return;
            }

            SafeDelete(backupPath);
            SafeDelete(Path.Combine(GetUpdatesDirectory(), UpdateFileName));
        }
        catch (Exception ex)
        {
            Log($"SELF UPDATE cleanup failed: {ex.Message}");
        }
    }
}
