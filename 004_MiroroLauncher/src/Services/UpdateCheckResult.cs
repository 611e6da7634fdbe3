/*
 * Holds the outcome of an update check: plain settable flags, a count of missing or corrupted
 * files, and local and remote client versions that default to empty.
 */
namespace Miroro.Launcher.Services;

public sealed class UpdateCheckResult
{
    public bool NeedUpdate { get; set; }
    public bool NeedInstall { get; set; }
    public bool NeedClientUpdate { get; set; }
    public bool LocalVersionIsNewer { get; set; }
    public bool HasLocalVersion { get; set; }
    public int MissingOrCorruptedFileCount { get; set; }
    public string LocalClientVersion { get; set; } = "";
    public string RemoteClientVersion { get; set; } = "";
}
