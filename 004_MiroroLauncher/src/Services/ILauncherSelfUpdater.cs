using System.Threading.Tasks;

namespace Miroro.Launcher.Services;

/// <summary>
/// Mise à jour du lanceur lui-même : vérifie la version publiée dans le manifeste, prépare la
/// nouvelle version puis passe la main à un utilitaire externe qui la met en place.
/// </summary>
public interface ILauncherSelfUpdater
{
    Task<LauncherSelfUpdateResult> CheckAndPrepareAsync();

    bool LaunchExternalUpdater(LauncherSelfUpdateResult result);
}
