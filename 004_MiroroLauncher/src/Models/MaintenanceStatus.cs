/*
 * Whether maintenance is active, with the message to show for it.
 */
namespace Miroro.Launcher.Models;

public sealed class MaintenanceStatus
{
    public bool IsMaintenance { get; set; }
    public string MaintenanceMessage { get; set; } = "";
}
