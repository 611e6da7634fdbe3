/*
 * Closes client processes owned by the launcher and clears client cache data from AppData. Every
 * action is logged to client-process.log under the configured logs path. Both the running check
 * and the close list come from GameLauncher.ActiveLaunches, filtered to launches marked as owned
 * by Miroro. Closing calls StopLaunchAsync on each one in turn. Cache clearing runs on the thread
 * pool and deletes top-level files and folders in AppData whose names contain "Dofus".
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Miroro.Launcher.Services;

public sealed class ClientProcessManager
{
    private readonly GameLauncher _gameLauncher;
    private readonly LauncherConfig _config;

    public ClientProcessManager(GameLauncher gameLauncher, LauncherConfig config)
    {
        _gameLauncher = gameLauncher;
        _config = config;
    }

    public bool IsClientRunning()
    {
        // A launch counts only if it is both owned by the launcher and in the Running state.
        return _gameLauncher.ActiveLaunches.Any(x => x.IsMiroroOwned && x.Status == Models.AccountLaunchStatus.Running);
    }

    public async Task<bool> EnsureClientClosedAsync(CancellationToken cancellationToken = default)
    {
        // The ids are copied into an array first, so stopping launches does not walk the live
        // collection.
        var ids = _gameLauncher.ActiveLaunches
            .Where(x => x.IsMiroroOwned)
            .Select(x => x.LaunchInstanceId)
            .ToArray();
        if (ids.Length == 0)
        {
            Log("CLIENT_CLOSE no_owned_process");
            // Returns false here when there is nothing to close, the same result as when no stop
            // succeeds.
            return false;
        }

        var closed = false;
        // Stops are awaited one after another. The result is true if at least one of them returned
        // true.
        foreach (var id in ids)
            closed |= await _gameLauncher.StopLaunchAsync(id, cancellationToken);
        return closed;
    }

    public Task<int> ClearClientCacheAsync(CancellationToken cancellationToken = default)
    {
        // Uses the current user's roaming AppData folder.
        return ClearClientCacheAtAsync(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), cancellationToken);
    }

    public Task<int> ClearClientCacheAtAsync(string appData, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // This throws inside the task, so the caller only sees the error when it awaits.
            if (string.IsNullOrWhiteSpace(appData) || !Directory.Exists(appData))
                throw new DirectoryNotFoundException("Dossier AppData introuvable : " + appData);
            int deleted = 0;
            // Matches on the name only, ignoring case and subfolders. For example,
            // "dofus-cache.dat" is deleted.
            foreach (string file in Directory.EnumerateFiles(appData, "*", SearchOption.TopDirectoryOnly)
                .Where(path => Path.GetFileName(path).Contains("Dofus", StringComparison.OrdinalIgnoreCase)))
            {
                // Cancellation is checked before each deletion. Items already deleted stay
                // deleted.
                cancellationToken.ThrowIfCancellationRequested();
                File.Delete(file);
                deleted++;
            }
            foreach (string directory in Directory.EnumerateDirectories(appData, "*", SearchOption.TopDirectoryOnly)
                .Where(path => Path.GetFileName(path).Contains("Dofus", StringComparison.OrdinalIgnoreCase)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Deletes the folder recursively, but counts it once no matter how many files it
                // held.
                Directory.Delete(directory, true);
                deleted++;
            }
            Log($"CACHE_CLEAR_OK deleted={deleted}");
            return deleted;
        }, cancellationToken);
    }

    public void LogLauncherEvent(string message)
    {
        Log(message);
    }

    private void Log(string message)
    {
        LogFiles.Append(Path.Combine(_config.Paths.LogsPath, "client-process.log"), message);
    }
}
