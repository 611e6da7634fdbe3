using System.Diagnostics;
using System.Security.Cryptography;

namespace Miroro.Launcher.Updater;

internal static class Program
{
    private static int Main(string[] args)
    {
        var options = UpdateOptions.Parse(args);
        if (!options.IsValid)
        {
            // Exit codes are 0 for success, 1 for a failed update, 2 for missing arguments and 3
            // when the launcher never exited. Nothing is logged here because the log path may be
            // one of the missing arguments.
            return 2;
        }

        Directory.CreateDirectory(options.UpdatesDirectory);
        Log(options, "Updater started");
        var replaced = false;

        try
        {
            if (!WaitForProcessExit(options.ParentProcessId, options))
            {
                // The launcher never let go of its own executable. Replacing it would
                // fail anyway, and writing over a running process is never an option.
                Log(options, "Launcher still running after the wait: update postponed, nothing changed");
                return 3;
            }

            var result = ReplaceLauncher(options);
            replaced = result.Success;
            // After a failed replace the target can be missing while the backup still holds the
            // previous launcher, so the backup is started instead.
            var relaunch = File.Exists(options.TargetPath) ? options.TargetPath : options.BackupPath;

            if (!options.NoRelaunch)
            {
                Log(options, $"Relaunching {relaunch}");
                Process.Start(new ProcessStartInfo
                {
                    FileName = relaunch,
                    WorkingDirectory = Path.GetDirectoryName(relaunch) ?? AppContext.BaseDirectory,
                    UseShellExecute = true
                });
            }
            else
            {
                Log(options, "Relaunch skipped by test flag");
            }

            Cleanup(options, result.Success);
            return result.Success ? 0 : 1;
        }
        catch (Exception exception)
        {
            Log(options, $"Updater fatal error: {exception}");
            // An exception outside the retry loop can leave the target half-swapped, so the backup
            // is restored before the relaunch. A launcher already swapped in stays: only its
            // start failed.
            if (!replaced) TryRestoreBackup(options);
            Cleanup(options, replaced);
            var relaunch = File.Exists(options.TargetPath) ? options.TargetPath : options.BackupPath;
            if (!options.NoRelaunch && File.Exists(relaunch))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = relaunch,
                        WorkingDirectory = Path.GetDirectoryName(relaunch) ?? AppContext.BaseDirectory,
                        UseShellExecute = true
                    });
                }
                catch (Exception relaunchError)
                {
                    Log(options, $"Relaunch failed: {relaunchError.Message}");
                }
            }
            return replaced ? 0 : 1;
        }
    }

    private static UpdateResult ReplaceLauncher(UpdateOptions options)
    {
        if (!File.Exists(options.UpdatePath))
        {
            Log(options, $"Update file missing: {options.UpdatePath}");
            return new UpdateResult(false);
        }

        // Refuse anything that is not a Windows executable at all, whatever the hash says.
        if (!IsLikelyWindowsExecutable(options.UpdatePath))
        {
            Log(options, $"Update file is not a valid Windows executable: {options.UpdatePath}");
            return new UpdateResult(false);
        }

        if (string.IsNullOrWhiteSpace(options.Sha256))
        {
            Log(options, "No expected hash supplied for the update file: update refused");
            return new UpdateResult(false);
        }

        var actual = ComputeSha256(options.UpdatePath);
        if (!actual.Equals(options.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Log(options, $"Update file hash mismatch: expected {options.Sha256} actual {actual}");
            return new UpdateResult(false);
        }
        Log(options, "Update file hash verified");

        // An old backup left by an earlier run must go first: the restore after a failed attempt
        // would otherwise bring back that stale file in place of the launcher this run is
        // replacing.
        SafeDelete(options.BackupPath, options);
        var staged = options.TargetPath + ".new";

        // Eight attempts with a 500 ms pause after each failure give the file system about 4
        // seconds to let go of the files.
        for (var attempt = 1; attempt <= 8; attempt++)
        {
            try
            {
                Log(options, $"Staging update next to the launcher, attempt {attempt}");
                // Staging beside the target keeps both moves below on one volume, where a move is
                // a rename rather than a copy.
                File.Copy(options.UpdatePath, staged, true);

                if (File.Exists(options.TargetPath))
                {
                    // A read-only attribute on the target would make the replace or move fail. Any
                    // error here is ignored and left to the replace to surface.
                    try { File.SetAttributes(options.TargetPath, File.GetAttributes(options.TargetPath) & ~FileAttributes.ReadOnly); } catch { }
                    try
                    {
                        File.Replace(staged, options.TargetPath, options.BackupPath, true);
                    }
                    catch (Exception exception) when (exception is PlatformNotSupportedException or IOException or UnauthorizedAccessException)
                    {
                        // File.Replace is a real atomic swap on NTFS, but some volumes and
                        // security software refuse it. Fall back to the two-step move on
                        // the same volume, which is still contained to one directory.
                        Log(options, $"Atomic replace unavailable ({exception.Message}), falling back to move + move");
                        File.Move(options.TargetPath, options.BackupPath, true);
                        File.Move(staged, options.TargetPath, true);
                    }
                }
                else
                {
                    File.Move(staged, options.TargetPath, true);
                }

                // A missing or empty target is thrown as an error so the catch below restores the
                // backup like any other failure.
                if (!File.Exists(options.TargetPath) || new FileInfo(options.TargetPath).Length <= 0)
                {
                    throw new IOException("Target launcher was not written correctly.");
                }

                Log(options, "Replacement success");
                return new UpdateResult(true);
            }
            catch (Exception exception)
            {
                Log(options, $"Replacement attempt {attempt} failed: {exception.Message}");
                // Each failed attempt puts the backup back over the target, so the next attempt
                // starts from the original launcher and recreates the backup itself.
                TryRestoreBackup(options);
                SafeDelete(staged, options);
                Thread.Sleep(500);
            }
        }

        Log(options, "Replacement failed after retries");
        return new UpdateResult(false);
    }

    /// <summary>
    /// Waits for the parent launcher to release its own executable. Returns true when
    /// the process is gone (or was never parented), false if it is still running after
    /// the configured wait.
    /// </summary>
    private static bool WaitForProcessExit(int processId, UpdateOptions options)
    {
        // A pid of 0, which is what a missing or unparsable --pid gives, means there is no parent
        // to wait for.
        if (processId <= 0)
        {
            return true;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            Log(options, $"Waiting for launcher process {processId}");
            if (process.WaitForExit(options.WaitMilliseconds))
            {
                return true;
            }

            Log(options, $"Launcher process {processId} did not exit within {options.WaitMilliseconds} ms");
            return false;
        }
        catch (ArgumentException)
        {
            // Already exited by the time we looked: nothing to wait for.
            return true;
        }
        catch (Exception exception)
        {
            Log(options, $"Process wait failed: {exception.Message}");
            return true;
        }
    }

    private static bool IsLikelyWindowsExecutable(string path)
    {
        try
        {
            Span<byte> header = stackalloc byte[2];
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A file shorter than two bytes fails this check, like any file that cannot be opened.
            return stream.Read(header) == 2 && header[0] == (byte)'M' && header[1] == (byte)'Z';
        }
        catch
        {
            return false;
        }
    }

    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        // This gives 64 lowercase hex characters. The caller compares without regard to case, so
        // an uppercase expected hash also matches.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static void TryRestoreBackup(UpdateOptions options)
    {
        try
        {
            if (!File.Exists(options.BackupPath))
            {
                return;
            }
            if (File.Exists(options.TargetPath))
            {
                File.Delete(options.TargetPath);
            }
            File.Move(options.BackupPath, options.TargetPath, true);
            Log(options, "Backup restored");
        }
        catch (Exception exception)
        {
            Log(options, $"Backup restore failed: {exception}");
        }
    }

    private static void Cleanup(UpdateOptions options, bool success)
    {
        if (success)
        {
            // On failure the backup is kept, because the relaunch and any later restore may still
            // need it.
            SafeDelete(options.BackupPath, options);
        }
        SafeDelete(options.UpdatePath, options);
        SafeDelete(options.TargetPath + ".new", options);

        // Staging files left by interrupted downloads pile up otherwise. Keep the log.
        try
        {
            foreach (var file in Directory.EnumerateFiles(options.UpdatesDirectory, "*.tmp", SearchOption.TopDirectoryOnly))
            {
                SafeDelete(file, options);
            }
        }
        catch (Exception exception)
        {
            Log(options, $"Cleanup enumerate failed: {exception.Message}");
        }
    }

    private static void SafeDelete(string path, UpdateOptions options)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            Log(options, $"Delete failed for {path}: {exception.Message}");
        }
    }

    private static void Log(UpdateOptions options, string message)
    {
        // Logging never throws, so a log that cannot be written never stops an update or a
        // restore.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(options.LogPath)!);
            File.AppendAllText(options.LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private sealed record UpdateResult(bool Success);
}

internal sealed class UpdateOptions
{
    public int ParentProcessId { get; private init; }
    public string TargetPath { get; private init; } = "";
    public string UpdatePath { get; private init; } = "";
    public string BackupPath { get; private init; } = "";
    public string UpdatesDirectory { get; private init; } = "";
    public string LogPath { get; private init; } = "";
    public string Sha256 { get; private init; } = "";
    public int WaitMilliseconds { get; private init; } = 60_000;
    public bool NoRelaunch { get; private init; }
    public bool IsValid => !string.IsNullOrWhiteSpace(TargetPath) &&
                           !string.IsNullOrWhiteSpace(UpdatePath) &&
                           !string.IsNullOrWhiteSpace(BackupPath) &&
                           !string.IsNullOrWhiteSpace(UpdatesDirectory) &&
                           !string.IsNullOrWhiteSpace(LogPath);

    /// <summary>
    /// An unparsable or non-positive --wait-ms falls back to 60,000 ms. The expected hash is
    /// trimmed so stray whitespace does not cause a mismatch.
    /// </summary>
    public static UpdateOptions Parse(string[] args) => new()
    {
        ParentProcessId = int.TryParse(Get(args, "--pid"), out var parentProcessId) ? parentProcessId : 0,
        TargetPath = Get(args, "--target"),
        UpdatePath = Get(args, "--update"),
        BackupPath = Get(args, "--backup"),
        UpdatesDirectory = Get(args, "--updates-dir"),
        LogPath = Get(args, "--log"),
        Sha256 = Get(args, "--sha256").Trim(),
        WaitMilliseconds = int.TryParse(Get(args, "--wait-ms"), out var wait) && wait > 0 ? wait : 60_000,
        NoRelaunch = args.Any(x => x.Equals("--no-relaunch", StringComparison.OrdinalIgnoreCase))
    };

    private static string Get(string[] args, string name)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // The first match wins. A name given as the last argument has no value and yields an
            // empty string.
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }
        }
        return "";
    }
}
