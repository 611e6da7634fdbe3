/*
 * Result of a launcher health check: whether the API was reachable, plus a message.
 */
namespace Miroro.Launcher.Models;

public sealed class LauncherHealthStatus
{
    public bool ApiAccessible { get; set; }
    public string Message { get; set; } = "";
}
