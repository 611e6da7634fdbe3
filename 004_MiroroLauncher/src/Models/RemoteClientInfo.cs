/*
 * Data holder for a maintenance flag and message, a client version string and two URL strings.
 */
namespace Miroro.Launcher.Models;

public sealed class RemoteClientInfo
{
    public bool Maintenance { get; set; }
    public string ClientVersion { get; set; } = "";
    public string DiscordUrl { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    public string MaintenanceMessage { get; set; } = "";
}
