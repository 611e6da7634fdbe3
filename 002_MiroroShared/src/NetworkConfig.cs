/*
 * Holds the API, login, game-auth and local Zaap endpoints, the launch argument templates and the
 * launcher API key. Normalize tidies these values after loading, and its steps depend on their
 * order.
 */
namespace Miroro.Shared;

public sealed class NetworkConfig
{
    public string ApiBaseUrl { get; set; } = "https://api.play.example";
    public string AuthLoginUrl { get; set; } = "https://api.play.example/launcher/login";

    public string AuthServerHost { get; set; } = "jeu.play.example";
    public int AuthServerPort { get; set; } = 5555;

    public string ZaapHost { get; set; } = "127.0.0.1";
    public int ZaapPort { get; set; } = 26117;

    public string ArgumentsLaunchTemplate { get; set; } = "--username={username} --ticket={ticket}";

    public string ZaapLaunchTemplate { get; set; } =
        "-force-d3d11 --port {port} --gameName dofus --gameRelease dofus3 --instanceId 1 --hash {hash} --canLogin true --langCode fr --autoConnectType 0 --connectionPort {connectionPort}";

    public int LocalServerPort { get; set; } = 26117;

    public string LauncherApiKey { get; set; } =
        "YOUR_LAUNCHER_API_KEY";

    public void Normalize()
    {
        ApiBaseUrl = ApiBaseUrl.TrimEnd('/');

        // Outside Windows, the Direct3D 11 flag is removed. The first Replace drops it together
        // with its trailing space, and the second catches it at the end or without a space. Trim
        // then clears leftover edges, so the default template starts with "--port {port}".
        if (!OperatingSystem.IsWindows() &&
            ZaapLaunchTemplate.Contains("-force-d3d11", StringComparison.Ordinal))
        {
            ZaapLaunchTemplate = ZaapLaunchTemplate
                .Replace("-force-d3d11 ", "", StringComparison.Ordinal)
                .Replace("-force-d3d11", "", StringComparison.Ordinal)
                .Trim();
        }

        AuthLoginUrl = string.IsNullOrWhiteSpace(AuthLoginUrl)
            ? ApiBaseUrl + "/launcher/login"
            : AuthLoginUrl.Trim();

        // A value that is not an absolute URI loses its leading slashes, so "/launcher/login"
        // becomes "launcher/login".
        if (!Uri.TryCreate(AuthLoginUrl, UriKind.Absolute, out _))
            AuthLoginUrl = AuthLoginUrl.TrimStart('/');

        // A blank auth host falls back to the IPv4 loopback address.
        AuthServerHost = string.IsNullOrWhiteSpace(AuthServerHost)
            ? "127.0.0.1"
            : AuthServerHost.Trim();
    }
}
