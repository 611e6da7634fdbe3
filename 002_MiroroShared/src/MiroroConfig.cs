/*
 * Holds launcher settings in grouped sections (Brand, Cdn, Paths, Network, Update,
 * DiscordRichPresence) plus top-level flags, and exposes flat JsonIgnore properties that read and
 * write through those sections, so only the sections reach JSON. Load reads a JSON file when given
 * a path, and Create builds defaults. Both end in Normalize, which settles the launcher version
 * first and then asks Paths, Cdn, Network and Update to normalize themselves. Static helpers
 * resolve the game executable against the client folder, expand path placeholders and pick a
 * per-OS install root.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Miroro.Shared;

public class MiroroConfig
{
    private const string DefaultAppName = "Miroro Launcher";

    /// <summary>
    /// These flat accessors are skipped by the serializer; the stored value lives only in the
    /// section they forward to.
    /// </summary>
    [JsonIgnore]
    public string ServerName
    {
        get => Brand.ServerName;
        set => Brand.ServerName = value;
    }

    [JsonIgnore]
    public string ApiBaseUrl
    {
        get => Network.ApiBaseUrl;
        set => Network.ApiBaseUrl = value;
    }

    [JsonIgnore]
    public string ClientUpdateBaseUrl
    {
        get => Cdn.ClientUpdateBaseUrl;
        set => Cdn.ClientUpdateBaseUrl = value;
    }

    [JsonIgnore]
    public string DiscordInviteUrl
    {
        get => Brand.DiscordInviteUrl;
        set => Brand.DiscordInviteUrl = value;
    }

    /// <summary>
    /// Same Brand field as DiscordInviteUrl, so a write through either name changes both.
    /// </summary>
    [JsonIgnore]
    public string DiscordUrl
    {
        get => Brand.DiscordInviteUrl;
        set => Brand.DiscordInviteUrl = value;
    }

    [JsonIgnore]
    public string WebsiteUrl
    {
        get => Brand.WebsiteUrl;
        set => Brand.WebsiteUrl = value;
    }

    [JsonIgnore]
    public string ClientDirectory
    {
        get => Paths.ClientAppPath;
        // Only the setter expands placeholders; the getter returns whatever Paths holds, which may
        // come unexpanded from JSON.
        set => Paths.ClientAppPath = ExpandPath(value);
    }

    [JsonIgnore]
    public int MaxParallelFileDownloads
    {
        get => Update.MaxDownloadParts;
        set => Update.MaxDownloadParts = value;
    }

    [JsonIgnore]
    public string GameExecutable
    {
        get => Paths.DofusExePath;
        set => Paths.DofusExePath = value;
    }

    /// <summary>
    /// Example on Windows with client folder C:\Client: "bin\Dofus.exe" gives
    /// C:\Client\bin\Dofus.exe. D:\Other\Dofus.exe lies outside the folder, so only its file name
    /// is kept, giving C:\Client\Dofus.exe. On macOS that fallback always uses the bundle path
    /// instead.
    /// </summary>
    public string ResolveGameExecutablePath()
    {
        var configured = Paths.DofusExePath;
        var clientDir = string.IsNullOrWhiteSpace(Paths.ClientAppPath)
            ? ""
            : Path.GetFullPath(Paths.ClientAppPath);

        if (string.IsNullOrWhiteSpace(configured))
            configured = OperatingSystem.IsMacOS()
                ? Path.Combine("Dofus.app", "Contents", "MacOS", "Dofus")
                : "Dofus.exe";

        // With no client folder, a relative name resolves against the process's current directory.
        if (clientDir.Length == 0) return Path.GetFullPath(configured);

        if (!Path.IsPathRooted(configured))
            return Path.GetFullPath(Path.Combine(clientDir, configured));

        var configuredFull = Path.GetFullPath(configured);
        // Across drives GetRelativePath returns a rooted path, and "." means the configured path
        // is the folder itself. Both cases, like "..", count as outside.
        var relative = Path.GetRelativePath(clientDir, configuredFull);
        if (!Path.IsPathRooted(relative) && !relative.StartsWith("..", StringComparison.Ordinal) && relative != ".")
            return configuredFull;

        return Path.GetFullPath(Path.Combine(
            clientDir,
            OperatingSystem.IsMacOS()
                ? Path.Combine("Dofus.app", "Contents", "MacOS", "Dofus")
                : Path.GetFileName(configuredFull)));
    }

    [JsonIgnore]
    public int ZaapPort
    {
        get => Network.ZaapPort;
        set => Network.ZaapPort = value;
    }

    [JsonIgnore]
    public string ArgumentsLaunchTemplate
    {
        get => Network.ArgumentsLaunchTemplate;
        set => Network.ArgumentsLaunchTemplate = value;
    }

    [JsonIgnore]
    public string ZaapLaunchTemplate
    {
        get => Network.ZaapLaunchTemplate;
        set => Network.ZaapLaunchTemplate = value;
    }

    public void Normalize()
    {
        // A blank version is replaced by the entry assembly's version, or "1.0.0" when that is
        // unavailable.
        Brand.LauncherVersion = !string.IsNullOrWhiteSpace(Brand.LauncherVersion)
            ? Brand.LauncherVersion.Trim()
            : Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";

        // Paths depends on Brand.AppName, so Brand must be filled before this call.
        Paths.Normalize(Brand.AppName);
        Cdn.Normalize();
        Network.Normalize();
        Update.Normalize();
    }

    public static T Create<T>() where T : MiroroConfig, new()
    {
        var config = new T();
        config.Normalize();
        return config;
    }

    /// <summary>
    /// Without a path, no file is read and compiled defaults are used. A missing file also falls
    /// back to defaults without error.
    /// </summary>
    public static T Load<T>(string? explicitPath = null) where T : MiroroConfig, new()
    {
        if (string.IsNullOrWhiteSpace(explicitPath))
            return Create<T>();

        var result = new T();
        var path = Path.GetFullPath(explicitPath);

        if (File.Exists(path))
            try
            {
                // The base type uses the source-generated context; a derived type is read with the
                // same options through reflection.
                MiroroConfig? loaded = typeof(T) == typeof(MiroroConfig)
                    ? JsonSerializer.Deserialize(File.ReadAllText(path),
                        MiroroConfigJsonContext.Default.MiroroConfig)
                    : JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions());

                result = loaded as T ?? new T();
            }
            catch
            {
                result = new T();
            }

        result.Normalize();
        return result;
    }

    public static JsonSerializerOptions JsonOptions()
    {
        // A new options object is built per call. Property names are matched ignoring case.
        return new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
    }

    public static string ResolveConfigPath(string? explicitPath = null)
    {
        // Without a path this returns a display label, not a usable file path.
        return !string.IsNullOrWhiteSpace(explicitPath) ? Path.GetFullPath(explicitPath) : "(compiled defaults)";
    }

    public static string ExpandPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";

        // Environment variables expand first, then "{LocalAppData}" and "{AppData}" are matched in
        // any letter case, so "{localappdata}\x" works too.
        return Environment.ExpandEnvironmentVariables(value)
            .Replace("{LocalAppData}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StringComparison.OrdinalIgnoreCase)
            .Replace("{AppData}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringComparison.OrdinalIgnoreCase);
    }

    public static string GetInstallRoot(string appName)
    {
        // macOS uses ~/Library/Application Support/<appName>. Linux uses the XDG data folder, and
        // any other OS uses LocalApplicationData.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                appName);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // An unset or blank XDG_DATA_HOME falls back to ~/.local/share.
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            return Path.Combine(
                !string.IsNullOrWhiteSpace(dataHome)
                    ? dataHome
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
                appName);
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            appName);
    }

    public BrandConfig Brand { get; set; } = new BrandConfig();

    public CdnConfig Cdn { get; set; } = new CdnConfig();

    public PathsConfig Paths { get; set; } = new PathsConfig();

    public NetworkConfig Network { get; set; } = new NetworkConfig();

    public UpdateConfig Update { get; set; } = new UpdateConfig();

    public DiscordRichPresenceConfig DiscordRichPresence { get; set; } = new DiscordRichPresenceConfig();

    public string LaunchMode { get; set; } = "Zaap";

    public bool AutoLoginOnStartup { get; set; } = true;

    public bool RememberPasswords { get; set; } = true;
}
