/*
 * Command-line entry for publishing the client to a CDN folder. The first argument picks build,
 * verify, restore or orphans, and the remaining arguments are parsed into --name value options. A
 * build first loads the currently published manifest and archives it into the history folder. It
 * then hands everything to ReleaseBuilder and finishes with the same audit as verify, using a
 * public key derived from the signing key. Exit codes are 0 on success, 1 on a reported error or
 * an invalid audit, and 2 when the command is missing or unknown.
 */
using System.Globalization;
using System.Security.Cryptography;
using Miroro.Update;

namespace Miroro.Publisher;

/// <summary>
/// Publie le client sur le CDN : build (archive du manifeste remplacé, paquets, manifeste signé,
/// audit), audit seul, restauration d'une archive et liste des objets orphelins.
/// </summary>
public static class Program
{
    const string Usage = """
        Usage :
          build    --app <dossier client> --out <racine CDN> --version <n> [--platform win|mac] [--key <cle privee>]
                   [--history <dossier>] [--exclude <glob>]... [--discord <url>] [--website <url>] [--maintenance <message>]
                   [--launcher <fichier> --launcher-version <v> [--updater <exe>]]
          verify   --out <racine CDN> [--platform win|mac] --public-key <fichier> [--deep]
          restore  --out <racine CDN> [--platform win|mac] --archive <manifeste archive>
          orphans  --out <racine CDN> [--history <dossier>]
        """;

    public static async Task<int> Main(string[] args)
    {
        // Exit code 2 means a usage error; 1 is kept for failures caught below and for invalid
        // audits.
        if (args.Length == 0) { Console.Error.WriteLine(Usage); return 2; }
        // The command word is skipped, so only the options reach the parser.
        var options = Parse(args.Skip(1));
        // When an option is repeated, the last value wins, e.g. "--version 3 --version 4" gives
        // "4". A missing required option throws ArgumentException, which the catch below turns
        // into exit code 1.
        string Get(string name) => options.TryGetValue(name, out var v) && v.Count > 0 ? v[^1] : throw new ArgumentException("Option manquante : --" + name);
        string? Opt(string name) => options.TryGetValue(name, out var v) && v.Count > 0 ? v[^1] : null;
        // Every command defaults to the win platform when --platform is absent.
        var platform = Opt("platform") ?? "win";
        try
        {
            switch (args[0])
            {
                case "build":
                {
                    var cdnRoot = Get("out");
                    var history = Opt("history") ?? Path.Combine(cdnRoot, "history");
                    // Trim drops a trailing newline left in the key file, which would otherwise
                    // break the base64 decoding later.
                    var privateKey = Opt("key") is { } keyFile ? File.ReadAllText(keyFile).Trim() : null;
                    // The published manifest is read before archiving so that its launcher entry
                    // can be carried over. The archived path then serves as the previous manifest
                    // for the build.
                    var published = ManifestStore.TryLoad(cdnRoot, platform);
                    var archived = ManifestStore.ArchiveCurrent(cdnRoot, platform, history);
                    if (archived != null) Console.WriteLine("Manifeste precedent archive : " + archived);
                    var build = new ReleaseBuildOptions
                    {
                        Platform = platform,
                        Version = int.Parse(Get("version"), CultureInfo.InvariantCulture),
                        AppRoot = Get("app"),
                        OutputRoot = cdnRoot,
                        ExcludeGlobs = options.GetValueOrDefault("exclude") ?? new List<string>(),
                        DiscordUrl = Opt("discord"),
                        WebsiteUrl = Opt("website"),
                        Maintenance = Opt("maintenance") != null,
                        MaintenanceMessage = Opt("maintenance"),
                        PrivateKeyBase64 = privateKey,
                        PreviousManifestPath = archived,
                        CarryOverLauncher = published?.Manifest.Launcher,
                        Launcher = Opt("launcher") is { } launcher
                            ? new ReleaseLauncherOptions { Path = launcher, UpdaterPath = Opt("updater"), Version = Get("launcher-version"), FileName = Path.GetFileName(launcher) }
                            : null
                    };
                    var report = await ReleaseBuilder.BuildAsync(build, NullUpdateProgress.Instance, CancellationToken.None);
                    Console.WriteLine($"Build v{build.Version} ({platform}) : {report.Files} fichiers, {ClientInstaller.FormatBytes(report.TotalSize)}, "
                        + $"{report.Chunks} blocs dont {report.ChunksReused} reutilises, {report.PacksWritten} paquets ecrits, {report.PacksReused} reutilises, "
                        + $"{ClientInstaller.FormatBytes(report.BytesWritten)} ecrits en {report.Elapsed.TotalSeconds:0.0} s");
                    Console.WriteLine("Manifeste : " + report.ManifestPath + (report.SignaturePath != null ? " (signe)" : ""));
                    foreach (var warning in report.Warnings) Console.WriteLine("AVERTISSEMENT : " + warning);
                    // The post-build audit reuses VerifyAsync with deep off, so a build whose
                    // audit fails still exits with 1.
                    return await VerifyAsync(cdnRoot, platform, privateKey is null ? "" : PublicKeyOf(privateKey), deep: false);
                }
                case "verify":
                    // --deep is a flag: only its presence counts, whatever value follows it.
                    return await VerifyAsync(Get("out"), platform, File.ReadAllText(Get("public-key")).Trim(), options.ContainsKey("deep"));
                case "restore":
                    ManifestStore.RestoreFromArchive(Get("out"), platform, Get("archive"));
                    Console.WriteLine("Archive republiee : " + Get("archive"));
                    return 0;
                case "orphans":
                {
                    var cdnRoot = Get("out");
                    // The history folder defaults to "history" under the CDN root, the same
                    // default that build uses.
                    var report = ManifestStore.OrphanObjects(cdnRoot, Opt("history") ?? Path.Combine(cdnRoot, "history"), TimeSpan.FromDays(30), TimeSpan.FromHours(1));
                    foreach (var (path, size) in report.Objects) Console.WriteLine($"orphelin {ClientInstaller.FormatBytes(size)} {path}");
                    foreach (var (path, size) in report.TemporaryFiles) Console.WriteLine($"temporaire {ClientInstaller.FormatBytes(size)} {path}");
                    foreach (var manifest in report.UnreadableManifests) Console.WriteLine("manifeste illisible : " + manifest);
                    // The count covers orphan objects only; temporary files and unreadable
                    // manifests are listed but not counted.
                    Console.WriteLine($"{report.Objects.Count} objets orphelins" + (report.Reliable ? "" : " (liste non fiable)"));
                    return 0;
                }
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidDataException or InvalidOperationException or FormatException or CryptographicException)
        {
            Console.Error.WriteLine("ERREUR : " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Prints the verifier's report and turns report.Ok into the exit code, 0 or 1, for both the
    /// verify and build commands.
    /// </summary>
    static async Task<int> VerifyAsync(string cdnRoot, string platform, string publicKey, bool deep)
    {
        var report = await ReleaseVerifier.VerifyAsync(cdnRoot, platform, publicKey, deep, NullUpdateProgress.Instance, CancellationToken.None);
        Console.WriteLine($"Audit : {report.FileCount} fichiers, {report.ObjectCount} objets ({ClientInstaller.FormatBytes(report.ObjectBytes)}), "
            + (report.SignatureChecked ? "signature verifiee" : "signature non verifiee"));
        foreach (var warning in report.Warnings) Console.WriteLine("AVERTISSEMENT : " + warning);
        foreach (var error in report.Errors) Console.WriteLine("ERREUR : " + error);
        Console.WriteLine(report.Ok ? "Publication valide." : "Publication INVALIDE.");
        return report.Ok ? 0 : 1;
    }

    /// <summary>Clé publique (SubjectPublicKeyInfo, base64) de la clé privée de signature.</summary>
    static string PublicKeyOf(string privateKeyBase64)
    {
        // The private key is expected as base64 PKCS#8 for ECDSA. Bad base64 raises
        // FormatException and a bad key raises CryptographicException, and Main catches both.
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Options "--nom valeur" ; une option répétée garde toutes ses valeurs, une option seule vaut "".</summary>
    static Dictionary<string, List<string>> Parse(IEnumerable<string> args)
    {
        // Option names are case-insensitive, so --Out and --out fill the same list.
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var list = args.ToList();
        for (var i = 0; i < list.Count; i++)
        {
            // Any token that does not begin with "--" and does not follow an option is rejected as
            // unexpected.
            if (!list[i].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("Argument inattendu : " + list[i]);
            var name = list[i][2..];
            // The next token is taken as the value unless it is itself an option. For example,
            // "--exclude *.pdb --deep --exclude *.log" yields exclude = ["*.pdb", "*.log"] and
            // deep = [""].
            var value = i + 1 < list.Count && !list[i + 1].StartsWith("--", StringComparison.Ordinal) ? list[++i] : "";
            if (!result.TryGetValue(name, out var values)) result[name] = values = new List<string>();
            values.Add(value);
        }
        return result;
    }
}
