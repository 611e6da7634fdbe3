namespace Miroro.Shared;

public sealed class BrandConfig
{
    public string AppName { get; set; } = "Miroro Launcher";
    public string CompanyName { get; set; } = "Miroro";
    public string ServerName { get; set; } = "Miroro";
    public string LauncherVersion { get; set; } = "";
    public string WindowTitle { get; set; } = "Miroro Launcher";
    public string DiscordInviteUrl { get; set; } = "https://discord.gg/example";
    public string WebsiteUrl { get; set; } = "https://play.example";

    // Compatibilité avec les anciens launcher.config.json.
    public string DiscordUrl
    {
        // Alias of DiscordInviteUrl: both names read and write the same value, so an old file
        // that sets only this key still gives the invite URL.
        get => DiscordInviteUrl;
        set => DiscordInviteUrl = value;
    }
}
