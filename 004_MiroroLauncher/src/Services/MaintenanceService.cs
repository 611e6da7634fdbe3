using Miroro.Launcher.Models;

namespace Miroro.Launcher.Services;

/// <summary>
/// Source locale de l'état de maintenance, lue au démarrage avant toute réponse du serveur : pas
/// de maintenance, pas de message. La maintenance annoncée par le serveur arrive ensuite avec le
/// manifeste du client.
/// </summary>
public sealed class MaintenanceService
{
    public MaintenanceStatus GetStatus()
    {
        return new MaintenanceStatus { IsMaintenance = false, MaintenanceMessage = "" };
    }
}
