using System.IO;

namespace Miroro.Launcher.Services;

/// <summary>
/// Journaux du launcher sous Paths.LogsPath : launcher.log (vie du launcher), auth.log
/// (connexions, sans mot de passe ni jeton) et download.log (téléchargements). Appelé depuis les
/// minuteurs et les tâches de fond : l'écriture est sérialisée par LogFiles et ne lève jamais.
/// </summary>
public sealed class LauncherLogService
{
    private readonly string _launcherLog;
    private readonly string _authLog;
    private readonly string _downloadLog;

    public LauncherLogService(LauncherConfig config)
    {
        var folder = config.Paths.LogsPath;
        _launcherLog = Path.Combine(folder, "launcher.log");
        _authLog = Path.Combine(folder, "auth.log");
        _downloadLog = Path.Combine(folder, "download.log");
    }

    public void Launcher(string message) => LogFiles.Append(_launcherLog, message);

    public void Auth(string message) => LogFiles.Append(_authLog, message);

    public void Download(string message) => LogFiles.Append(_downloadLog, message);
}
