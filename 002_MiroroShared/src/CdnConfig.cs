namespace Miroro.Shared;

public sealed class CdnConfig
{
    public const string DefaultManifestPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBSwjO24qMD+BpLIVIJOml9EVidgbmr/t0L0lmvqI3MvLduI2BQRkwv+ZQ9QiVrLABYqCl8dAQOxj/9TlQZyF5A==";
    public const string HdPackUrlParDefaut = "https://files.cdn.example/pack-hd/";
    public const string ClientUpdateBaseUrlParDefaut = "https://files.cdn.example/client/";

    // Dossier public du client Dofus :
    // Data, Runtime, content, chemin.txt, version_playerIndex.txt, version.txt…
    public string ClientUpdateBaseUrl { get; set; } = ClientUpdateBaseUrlParDefaut;

    // Fichier source du calcul Remote :
    // data.info
    public string DataInfoUrl { get; set; } = "";

    // Archive application :
    // app.zip + checksumMd5.ch
    public string AppZipUrl { get; set; } = "";
    public string ChecksumUrl { get; set; } = "";

    // EXE du launcher natif.
    public string LauncherUpdateUrl { get; set; } = "https://play.example/telecharger/Miroro-Launcher.exe";
    public string LauncherExeUrl { get; set; } = "https://play.example/telecharger/Miroro-Launcher.exe";

    public string HdPackUrl { get; set; } = HdPackUrlParDefaut;

    public string ManifestPublicKey { get; set; } = DefaultManifestPublicKey;

    /// <summary>
    /// JsonIgnore keeps this flag out of the JSON file, so it stays true unless code sets it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ManifestCheckEnabled { get; set; } = true;

    public void Normalize()
    {
        // TrimEnd followed by "/" leaves exactly one trailing slash, and an empty value becomes
        // "/".
        ClientUpdateBaseUrl = ClientUpdateBaseUrl.TrimEnd('/') + "/";

        // A blank key in the file falls back to the built-in key rather than leaving nothing to
        // check against.
        if (string.IsNullOrWhiteSpace(ManifestPublicKey))
            ManifestPublicKey = DefaultManifestPublicKey;

        DataInfoUrl = string.IsNullOrWhiteSpace(DataInfoUrl)
            ? ClientUpdateBaseUrl + "data.info"
            : DataInfoUrl.Trim();

        AppZipUrl = string.IsNullOrWhiteSpace(AppZipUrl)
            ? ClientUpdateBaseUrl + "app.zip"
            : AppZipUrl.Trim();

        ChecksumUrl = string.IsNullOrWhiteSpace(ChecksumUrl)
            ? ClientUpdateBaseUrl + "checksumMd5.ch"
            : ChecksumUrl.Trim();

        // LauncherExeUrl is resolved before LauncherUpdateUrl, so a blank update URL takes the
        // already trimmed executable URL.
        LauncherExeUrl = string.IsNullOrWhiteSpace(LauncherExeUrl)
            ? LauncherUpdateUrl
            : LauncherExeUrl.Trim();

        LauncherUpdateUrl = string.IsNullOrWhiteSpace(LauncherUpdateUrl)
            ? LauncherExeUrl
            : LauncherUpdateUrl.Trim();
    }
}
