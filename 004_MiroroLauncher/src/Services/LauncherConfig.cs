/*
 * Builds the launcher's settings from the compiled defaults given by Create, replaced by
 * launcher.config.json beside the executable when that file exists. Load then pins the state
 * profile to "server" and checks that the API and login URLs use HTTPS unless they point to a
 * loopback host. StateFileName turns that profile into per-profile state file names, and
 * SetupClientDirectory locates a bundled client folder.
 */
using System;
using System.IO;
using Miroro.Shared;

namespace Miroro.Launcher.Services;

public sealed class LauncherConfig : MiroroConfig
{
    public string StateProfile { get; internal set; } = "";
    public const string RealServerHost = "203.0.113.10";

    public bool IsLocalEnvironment { get; private set; }

    /// <summary>
    /// A blank profile gives "accounts.json" for "accounts"; the "server" profile set by Load gives
    /// "accounts.server.json".
    /// </summary>
    public string StateFileName(string baseName) =>
        string.IsNullOrWhiteSpace(StateProfile) ? $"{baseName}.json" : $"{baseName}.{StateProfile.Trim()}.json";

    public static LauncherConfig Load()
    {
        var config = Create<LauncherConfig>();
        // launcher.config.json beside the executable, when present, replaces the compiled defaults
        // section by section.
        var file = Path.Combine(AppContext.BaseDirectory, "launcher.config.json");
        if (File.Exists(file))
        {
            var loaded = Load<MiroroConfig>(file);
            (config.Brand, config.Cdn, config.Paths, config.Network, config.Update, config.DiscordRichPresence) =
                (loaded.Brand, loaded.Cdn, loaded.Paths, loaded.Network, loaded.Update, loaded.DiscordRichPresence);
            (config.LaunchMode, config.AutoLoginOnStartup, config.RememberPasswords) =
                (loaded.LaunchMode, loaded.AutoLoginOnStartup, loaded.RememberPasswords);
        }
        // Set after the file merge, so every config returned by Load uses the server profile.
        config.StateProfile = "server";
        // Throws InvalidOperationException out of Load when either URL is relative, or plain HTTP
        // to a non-loopback host.
        config.EnsureSecureTransport();
        return config;
    }

    public static string? SetupClientDirectory()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
            // The Client subfolder is returned only when miroro-setup.json sits beside the
            // executable; otherwise, or if the check throws, the result is null.
            return File.Exists(Path.Combine(baseDir, "miroro-setup.json"))
                ? Path.Combine(baseDir, "Client")
                : null;
        }
        catch
        {
            return null;
        }
    }

    public void EnsureSecureTransport()
    {
        EnsureSecureOrLoopback(Network.ApiBaseUrl, nameof(Network.ApiBaseUrl));
        EnsureSecureOrLoopback(Network.AuthLoginUrl, nameof(Network.AuthLoginUrl));
    }

    private static void EnsureSecureOrLoopback(string value, string settingName)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            throw new InvalidOperationException($"{settingName} doit être une URL absolue.");

        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return;

        if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
             uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
             (System.Net.IPAddress.TryParse(uri.Host, out var ip) && System.Net.IPAddress.IsLoopback(ip)))) return;

        throw new InvalidOperationException($"{settingName} refuse HTTP hors localhost/127.0.0.1.");
    }
}
