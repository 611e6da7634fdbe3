using System.Text.Json;
using Miroro.Launcher.Models;
using System.IO;

namespace Miroro.Launcher.Services;

/// <summary>
/// Persiste les préférences utilisateur du lanceur dans <c>config/</c>, un fichier par
/// profil d'état (<c>StateProfile</c>). Sans profil, le fichier historique est utilisé.
/// </summary>
public sealed class LauncherUserSettingsService
{
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _folder;
    private readonly string _file;

    /// <summary>Fichier partagé pré-StateProfile utilisé en repli quand l'instance n'a pas
    /// encore le sien (la première lecture crée le fichier isolé).</summary>
    private readonly string? _sharedFile;

    public LauncherUserSettingsService(LauncherConfig config)
    {
        _folder = Path.Combine(config.Paths.InstallRoot, "config");
        _file = Path.Combine(_folder, config.StateFileName("launcher-settings"));
        // A shared fallback exists only when a StateProfile is set.
        _sharedFile = string.IsNullOrWhiteSpace(config.StateProfile)
            ? null
            : Path.Combine(_folder, "launcher-settings.json");
    }

    public LauncherUserSettings Load(LauncherConfig defaults)
    {
        try
        {
            if (File.Exists(_file))
            {
                // An existing profile file always wins over the shared file. A file holding JSON
                // null yields the config defaults.
                return Read(_file) ?? FromConfig(defaults);
            }

            LauncherUserSettings fallback = FromConfig(defaults);
            // Only ClientDirectory (when not blank), Language, RememberPasswords and
            // MinimizeToTray are taken from the shared file. AutoLoginOnStartup keeps the config
            // value. Saving seeds the profile file, so later loads no longer read the shared one.
            if (_sharedFile != null && File.Exists(_sharedFile))
            {
                LauncherUserSettings? shared = Read(_sharedFile);
                if (shared != null)
                {
                    if (!string.IsNullOrWhiteSpace(shared.ClientDirectory))
                    {
                        fallback.ClientDirectory = shared.ClientDirectory;
                    }

                    fallback.Language = shared.Language;
                    fallback.RememberPasswords = shared.RememberPasswords;
                    fallback.MinimizeToTray = shared.MinimizeToTray;

                    // Graine le fichier isolé.
                    Save(fallback);
                }
            }

            return fallback;
        }
        catch
        {
            return FromConfig(defaults);
        }
    }

    public void Save(LauncherUserSettings settings)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            AtomicFile.WriteAllText(_file, JsonSerializer.Serialize(settings, WriteOptions));
        }
        catch
        {
            // La persistance de préférences ne doit jamais empêcher le lanceur de démarrer ou se fermer.
        }
    }

    public void ApplyToConfig(LauncherUserSettings settings, LauncherConfig config)
    {
        // Dossier fixe imposé par le module de mise à jour : le choix de l'utilisateur est ignoré.
        string? forced = LauncherConfig.SetupClientDirectory();
        // Outside the local environment, a forced folder beats the user's choice. The executable
        // keeps its file name: "/old/Game.exe" with forced "/opt/game" becomes
        // "/opt/game/Game.exe".
        if (!config.IsLocalEnvironment && forced != null)
        {
            config.ClientDirectory = forced;
            config.GameExecutable = Path.Combine(forced, Path.GetFileName(config.GameExecutable));
        }
        else if (!config.IsLocalEnvironment && !string.IsNullOrWhiteSpace(settings.ClientDirectory))
        {
            config.ClientDirectory = settings.ClientDirectory.Trim();
        }

        // Copied in every environment. Language and MinimizeToTray are not applied here.
        config.AutoLoginOnStartup = settings.AutoLoginOnStartup;
        config.RememberPasswords = settings.RememberPasswords;
    }

    private static LauncherUserSettings? Read(string path) =>
        JsonSerializer.Deserialize<LauncherUserSettings>(File.ReadAllText(path), ReadOptions);

    /// <summary>
    /// MinimizeToTray does not come from config; it defaults to false.
    /// </summary>
    private static LauncherUserSettings FromConfig(LauncherConfig config) => new()
    {
        ClientDirectory = config.ClientDirectory,
        AutoLoginOnStartup = config.AutoLoginOnStartup,
        RememberPasswords = config.RememberPasswords,
        MinimizeToTray = false
    };
}
