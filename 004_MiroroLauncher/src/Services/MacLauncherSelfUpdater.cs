/*
 * Updates the macOS launcher by swapping its whole .app bundle. LaunchCore extracts the downloaded
 * zip into a staging folder under the updates directory, checks the bundle, restores execute bits,
 * records the target path in a marker file, writes a shell script and starts it with /bin/sh. The
 * script waits for this process to exit, moves the current bundle to a backup, moves the new one
 * into place and relaunches it with open, putting the backup back if the move fails. When invoked
 * on a later start, CleanupIncompleteUpdate reads the marker to recover from a swap that stopped
 * halfway.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Miroro.Launcher.Services;

/// <summary>
/// Mise à jour du lanceur sous macOS : un .app n'est pas un fichier que l'on peut remplacer
/// pièce par pièce pendant son exécution. Le manifeste livre donc une archive du bundle, que
/// l'on extrait dans le dossier de travail. Un script shell attend la fin du processus
/// courant, garde l'ancien bundle, place le nouveau puis le relance.
/// </summary>
internal sealed class MacLauncherSelfUpdater : LauncherSelfUpdaterBase
{
    private const string MainExecutableName = "Miroro Launcher";

    public MacLauncherSelfUpdater(LauncherConfig config) : base(config, "mac") { }

    protected override string UpdateFileName => $"{MainExecutableName}.app.zip.update";

    private string TargetMarkerPath => Path.Combine(GetUpdatesDirectory(), "apply-target.txt");

    private string StagingPath => Path.Combine(GetUpdatesDirectory(), "staging");

    protected override Task<bool> EnsureUpdaterAsync(Miroro.Update.ManifestLauncher launcher, CancellationToken cancellationToken)
    {
        // Off macOS this reports true. On macOS the only requirement is /bin/sh, which runs the
        // swap script.
        return Task.FromResult(!OperatingSystem.IsMacOS() || File.Exists("/bin/sh"));
    }

    protected override bool LaunchCore(LauncherSelfUpdateResult result)
    {
        string staging = StagingPath;
        // Staging is wiped first so that a bundle left by an earlier attempt cannot be picked up
        // by the .app search below.
        SafeDeleteDirectory(staging);
        Directory.CreateDirectory(staging);

        ExtractBundleZip(result.UpdatePath, staging);

        // Only one top-level .app directory is used, and enumeration order is not sorted, so the
        // archive is expected to hold exactly one bundle.
        string? bundle = Directory.EnumerateDirectories(staging, "*.app", SearchOption.TopDirectoryOnly).FirstOrDefault();
        if (bundle == null)
        {
            Log("SELF UPDATE zip does not contain a .app bundle");
            return false;
        }

        string bundleMacOs = Path.Combine(bundle, "Contents", "MacOS");
        if (!File.Exists(Path.Combine(bundleMacOs, MainExecutableName)))
        {
            Log($"SELF UPDATE bundle has no main executable: {bundleMacOs}");
            return false;
        }

        // Each file directly in Contents/MacOS gets execute bits for user, group and other, added
        // to its existing mode. A failure on one file does not stop the others.
        if (!OperatingSystem.IsWindows())
        {
            foreach (string executable in Directory.EnumerateFiles(bundleMacOs, "*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.SetUnixFileMode(executable, File.GetUnixFileMode(executable) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                }
                catch
                {
                    // Un échec ici n'empêche pas la suite.
                }
            }
        }

        // The marker is written before the script starts, so a later cleanup still knows where the
        // bundle belongs if the script stops partway.
        File.WriteAllText(TargetMarkerPath, result.TargetPath);
        string script = Path.Combine(GetUpdatesDirectory(), "apply-update.sh");
        File.WriteAllText(script, BuildApplyScript(result, bundle, staging));

        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        }

        Log("SELF UPDATE launching bundle swap script");
        using Process? process = Process.Start(new ProcessStartInfo
        {
            FileName = "/bin/sh",
            ArgumentList = { script },
            UseShellExecute = false,
            CreateNoWindow = true
        });
        // True only means the shell process started. Whether the swap worked is recorded by the
        // script in the log file.
        return process != null;
    }

    /// <summary>Texte de apply-update.sh, produit sans rien lancer.</summary>
    internal string BuildApplyScript(LauncherSelfUpdateResult result, string bundle, string staging)
    {
        string logPath = LogPath;

        // The script polls the PID every half second until the launcher has exited. If the current
        // bundle cannot be moved to the backup, nothing changes. If the new bundle cannot be moved
        // in, the backup is moved back. The marker is deleted only on success, which leaves it for
        // CleanupIncompleteUpdate otherwise. In every branch the zip and staging are removed and
        // open relaunches whatever bundle is at the target path.
        return string.Join('\n',
            "#!/bin/sh",
            "PID=" + Environment.ProcessId,
            "while kill -0 \"$PID\" 2>/dev/null; do sleep 0.5; done",
            "echo \"[$(date '+%Y-%m-%d %H:%M:%S')] applying bundle update\" >> " + ShellQuote(logPath),
            "rm -rf " + ShellQuote(result.BackupPath),
            "if mv " + ShellQuote(result.TargetPath) + " " + ShellQuote(result.BackupPath) + " 2>>" + ShellQuote(logPath) + "; then",
            $"  if mv {ShellQuote(bundle)} {ShellQuote(result.TargetPath)} 2>>{ShellQuote(logPath)}; then",
            "    xattr -dr com.apple.quarantine " + ShellQuote(result.TargetPath) + " 2>/dev/null",
            "    rm -rf " + ShellQuote(result.BackupPath),
            "    rm -f " + ShellQuote(TargetMarkerPath),
            "    echo \"[$(date '+%Y-%m-%d %H:%M:%S')] bundle update applied\" >> " + ShellQuote(logPath),
            "  else",
            $"    mv {ShellQuote(result.BackupPath)} {ShellQuote(result.TargetPath)} 2>>{ShellQuote(logPath)}",
            "    echo \"[$(date '+%Y-%m-%d %H:%M:%S')] new bundle could not be moved, previous bundle restored\" >> " + ShellQuote(logPath),
            "  fi",
            "else",
            "  echo \"[$(date '+%Y-%m-%d %H:%M:%S')] current bundle could not be moved, nothing changed\" >> " + ShellQuote(logPath),
            "fi",
            "rm -f " + ShellQuote(result.UpdatePath),
            "rm -rf " + ShellQuote(staging),
            "open " + ShellQuote(result.TargetPath),
            "");
    }

    /// <summary>
    /// Extrait l'archive du bundle dans le dossier de travail en refusant toute entrée
    /// qui sortirait de ce dossier. Les bits d'exécution sont reposés ensuite par
    /// <see cref="LaunchCore"/>.
    /// </summary>
    internal static void ExtractBundleZip(string zipPath, string staging)
    {
        using ZipArchive archive = ZipFile.OpenRead(zipPath);
        // The trailing separator keeps the prefix check below exact. Without it, a target under
        // /u/staging2 would pass a check against /u/staging.
        string destination = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string relative = entry.FullName.Replace('\\', '/');
            // Backslashes are turned into slashes so that archives made on Windows split the same
            // way. Empty segments are dropped, so "a//b" becomes [a, b], and an entry of only "/"
            // gives no segments and is skipped.
            string[] segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                continue;
            }

            // Any "..", "." or colon segment, or a leading slash, rejects the whole archive rather
            // than skipping the entry.
            if (segments.Any(segment => segment == ".." || segment == "." || segment.Contains(':')) || relative.StartsWith('/'))
            {
                throw new IOException($"Entree de zip refusee : {entry.FullName}");
            }

            string target = Path.GetFullPath(Path.Combine(destination, string.Join(Path.DirectorySeparatorChar, segments)));
            // This second check runs on the fully resolved path, so anything the segment test
            // missed is still confined to staging.
            if (!target.StartsWith(destination, StringComparison.Ordinal))
            {
                throw new IOException($"Entree de zip hors du dossier de travail : {entry.FullName}");
            }

            // Entries whose name ends in a slash are directories and have no content to extract.
            if (relative.EndsWith('/'))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    /// <summary>
    /// Walks up three levels from the executable, following the layout
    /// X.app/Contents/MacOS/executable. It returns null unless the middle folder is named Contents
    /// and the top one ends in .app, for example when the launcher runs outside a bundle.
    /// </summary>
    private static string? GetCurrentBundlePath()
    {
        string executable = GetCurrentExecutablePath();
        string? macOsDirectory = Path.GetDirectoryName(executable);
        string? contentsDirectory = macOsDirectory == null ? null : Path.GetDirectoryName(macOsDirectory);
        string? bundlePath = contentsDirectory == null ? null : Path.GetDirectoryName(contentsDirectory);
        if (bundlePath == null
            || !bundlePath.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(contentsDirectory), "Contents", StringComparison.Ordinal))
        {
            return null;
        }

        return bundlePath;
    }

    protected override string? GetCurrentTargetPath()
    {
        string? bundlePath = GetCurrentBundlePath();
        if (bundlePath == null)
        {
            return null;
        }

        // Gatekeeper exécute une app non signée depuis un miroir en lecture seule
        // (/private/var/folders/…/AppTranslocation/) : remplacer ce chemin n'aurait aucun
        // effet et le prochain lancement depuis l'emplacement d'origine utiliserait l'ancien
        // bundle. Le swap n'est donc possible que depuis un vrai emplacement d'application.
        if (bundlePath.Contains("/AppTranslocation/", StringComparison.OrdinalIgnoreCase))
        {
            Log("SELF UPDATE skipped: application is translocated by Gatekeeper (move it to Applications first)");
            return null;
        }

        // Moving the bundle renames an entry in its parent folder, so that folder must be
        // writable.
        string? parent = Path.GetDirectoryName(bundlePath);
        if (parent == null || !IsDirectoryWritable(parent))
        {
            Log($"SELF UPDATE skipped: bundle folder not writable: {parent}");
            return null;
        }

        return bundlePath;
    }

    protected override string GetUpdaterPath() => "/bin/sh";

    /// <summary>
    /// The backup is kept in the updates directory, not beside the installed bundle.
    /// </summary>
    protected override string GetBackupPath() => Path.Combine(GetUpdatesDirectory(), $"{MainExecutableName}.previous.app");

    protected override void CleanupIncompleteUpdate()
    {
        try
        {
            string backupPath = GetBackupPath();
            string? current = GetCurrentBundlePath();
            // Full paths are compared without a trailing slash. If the running bundle is the
            // backup itself, deleting it would remove the running application.
            if (current != null && string.Equals(Path.GetFullPath(current).TrimEnd('/'), Path.GetFullPath(backupPath).TrimEnd('/'), StringComparison.Ordinal))
            {
                // On démarre depuis le backup : ne pas le jeter.
                Log("SELF UPDATE running from the backup bundle: nothing cleaned");
                return;
            }

            if (File.Exists(TargetMarkerPath))
            {
                string target = File.ReadAllText(TargetMarkerPath).Trim();
                // The backup is restored only when the marker names a path, nothing is at that
                // path and a backup exists. That is the state after the script moved the old
                // bundle away but the new one never arrived.
                if (target.Length > 0 && !Directory.Exists(target) && Directory.Exists(backupPath))
                {
                    // La cible a disparu : l'ancien bundle est remis en place.
                    Directory.Move(backupPath, target);
                    Log($"SELF UPDATE previous bundle restored to {target}");
                }

                // The marker is deleted whether or not a restore took place. Deleting the backup
                // afterwards does nothing if it has just been moved back.
                SafeDelete(TargetMarkerPath);
            }

            SafeDeleteDirectory(StagingPath);
            SafeDeleteDirectory(backupPath);
        }
        catch (Exception ex)
        {
            Log($"SELF UPDATE cleanup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
    /// quote, reopen). For example, it's becomes 'it'\''s'.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
}
