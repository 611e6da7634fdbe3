/*
 * Resolves every launcher folder and file path. Normalize(appName) fills blank entries with
 * defaults under InstallRoot and turns given values into full paths. Later defaults build on
 * earlier results: the client app folder sits under the client root, temp sits under cache, and
 * the game executable sits under the app folder, so the assignment order must be kept.
 */
namespace Miroro.Shared;

public sealed class PathsConfig
{
    public string InstallRoot { get; set; } = "";

    // Dossier contenant app/:
    // Dofus.app, dlls, installerManager, etc.
    public string ClientRoot { get; set; } = "";
    public string ClientAppPath { get; set; } = "";

    public string LogsPath { get; set; } = "";
    public string CachePath { get; set; } = "";
    public string UpdatesPath { get; set; } = "";
    public string TempPath { get; set; } = "";

    // Chemin relatif depuis app/.
    public string DofusExePath { get; set; } = OperatingSystem.IsMacOS()
        ? "Dofus.app/Contents/MacOS/Dofus"
        : "Dofus.exe";

    // Fichier version.info dans Client/, PAS dans app/.
    public string VersionInfoPath { get; set; } = "";

    public void Normalize(string appName)
    {
        // A blank root comes from MiroroConfig.GetInstallRoot with the app name. A given root is
        // only expanded and, unlike the other paths, is not passed through GetFullPath.
        InstallRoot = string.IsNullOrWhiteSpace(InstallRoot)
            ? MiroroConfig.GetInstallRoot(appName)
            : MiroroConfig.ExpandPath(InstallRoot);

        ClientRoot = NormalizeOrDefault(ClientRoot, Path.Combine(InstallRoot, "Client"));
        ClientAppPath = NormalizeOrDefault(ClientAppPath, Path.Combine(ClientRoot, "app"));

        LogsPath = NormalizeOrDefault(LogsPath, Path.Combine(InstallRoot, "logs"));
        CachePath = NormalizeOrDefault(CachePath, Path.Combine(InstallRoot, "cache"));
        UpdatesPath = NormalizeOrDefault(UpdatesPath, Path.Combine(InstallRoot, "Launcher", "Updates"));
        TempPath = NormalizeOrDefault(TempPath, Path.Combine(CachePath, "temp"));
        VersionInfoPath = NormalizeOrDefault(VersionInfoPath, Path.Combine(ClientRoot, "version.info"));

        // A blank value falls back to Dofus.exe even on macOS. A rooted value is expanded, and a
        // relative one is placed under the app folder, so the default "Dofus.exe" becomes
        // InstallRoot/Client/app/Dofus.exe. Rootedness is checked before expansion.
        DofusExePath = string.IsNullOrWhiteSpace(DofusExePath)
            ? Path.Combine(ClientAppPath, "Dofus.exe")
            : Path.IsPathRooted(DofusExePath)
                ? MiroroConfig.ExpandPath(DofusExePath)
                : Path.Combine(ClientAppPath, DofusExePath);
    }

    /// <summary>
    /// A blank value returns the fallback unchanged. Any other value is expanded and then made
    /// absolute, so a relative one is resolved against the current directory.
    /// </summary>
    private static string NormalizeOrDefault(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : Path.GetFullPath(MiroroConfig.ExpandPath(value));
    }
}
