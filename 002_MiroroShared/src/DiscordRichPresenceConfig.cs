/*
 * Holds the Discord Rich Presence settings: the on/off switch, the application id, two status
 * lines, large and small image keys with their hover text, and two labelled link buttons.
 */
namespace Miroro.Shared;

public sealed class DiscordRichPresenceConfig
{
    public bool Enabled { get; set; } = true;
    public string ApplicationId { get; set; } = "YOUR_DISCORD_APPLICATION_ID";

    public string Details { get; set; } = "Dans le launcher";
    public string State { get; set; } = "Connecté et prêt à jouer";

    public string LargeImageKey { get; set; } = "miroro";
    public string LargeImageText { get; set; } = "Miroro";

    public string SmallImageKey { get; set; } = "";
    public string SmallImageText { get; set; } = "";

    /// <summary>
    /// These button URLs match the default invite and website URLs in BrandConfig but are stored
    /// separately.
    /// </summary>
    public string Button1Label { get; set; } = "Discord";
    public string Button1Url { get; set; } = "https://discord.gg/example";

    public string Button2Label { get; set; } = "Site";
    public string Button2Url { get; set; } = "https://play.example";
}
