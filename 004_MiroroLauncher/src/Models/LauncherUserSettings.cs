/*
 * User preferences for the launcher and client. Auto-login and password remembering default to
 * true, the other flags to false, strings to empty and ConnectionMode to zero.
 */
namespace Miroro.Launcher.Models;

public sealed class LauncherUserSettings
{
    public string ClientDirectory { get; set; } = "";
    public string Language { get; set; } = "";
    public bool AutoLoginOnStartup { get; set; } = true;
    public bool RememberPasswords { get; set; } = true;
    public bool MinimizeToTray { get; set; }
    public bool AllowMultipleClients { get; set; }
    public string TextureResolution { get; set; } = "";
    public bool HdMode { get; set; }
    public int ConnectionMode { get; set; }
}
