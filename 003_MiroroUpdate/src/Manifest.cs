using System.Text.Json;
using System.Text.Json.Serialization;

namespace Miroro.Update;

/// <summary>
/// Manifeste CDN d'une plateforme (<c>manifest.&lt;platform&gt;.json</c>) : fichiers du client,
/// découpés en blocs rangés dans des paquets content-addressed, et annonce du launcher.
/// </summary>
public sealed class Manifest
{
    public const int CurrentFormat = 1;

    [JsonPropertyName("format")] public int Format { get; set; } = CurrentFormat;
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("createdUtc")] public string CreatedUtc { get; set; } = "";
    [JsonPropertyName("chunkSize")] public int ChunkSize { get; set; }
    [JsonPropertyName("discordUrl")] public string? DiscordUrl { get; set; }
    [JsonPropertyName("websiteUrl")] public string? WebsiteUrl { get; set; }
    [JsonPropertyName("maintenance")] public bool Maintenance { get; set; }
    [JsonPropertyName("maintenanceMessage")] public string? MaintenanceMessage { get; set; }
    [JsonPropertyName("totalSize")] public long TotalSize { get; set; }
    [JsonPropertyName("fileCount")] public int FileCount { get; set; }
    [JsonPropertyName("packs")] public List<ManifestPack> Packs { get; set; } = new();
    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = new();
    [JsonPropertyName("launcher")] public ManifestLauncher? Launcher { get; set; }

    static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    public static string FileNameFor(string platform) => $"manifest.{platform}.json";

    /// <summary>"mac" sur macOS, "win" partout ailleurs : ce sont les deux seules plateformes publiées.</summary>
    public static string PlatformOfCurrentMachine() => OperatingSystem.IsMacOS() ? "mac" : "win";

    public static bool IsHex64(string? value)
        => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>Lit un manifeste ; un JSON illisible ou un autre format lève <see cref="InvalidDataException"/>.</summary>
    public static Manifest Parse(byte[] bytes)
    {
        Manifest? manifest;
        try { manifest = JsonSerializer.Deserialize<Manifest>(bytes, Options); }
        catch (JsonException ex) { throw new InvalidDataException("JSON du manifeste illisible : " + ex.Message, ex); }
        if (manifest is null) throw new InvalidDataException("Manifeste vide.");
        if (manifest.Format != CurrentFormat)
            throw new InvalidDataException($"Format de manifeste {manifest.Format} non pris en charge (attendu {CurrentFormat}).");
        manifest.Packs ??= new();
        manifest.Files ??= new();
        return manifest;
    }

    /// <summary>Les octets exacts qui sont signés puis publiés.</summary>
    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Options);

    /// <summary>
    /// Contrôle la structure : chemins sûrs et uniques, empreintes, et chaque bloc dans les bornes
    /// de son paquet. Les totaux sont contrôlés à part par le vérificateur.
    /// </summary>
    public void Validate()
    {
        if (Platform != "win" && Platform != "mac") throw Invalid($"plateforme inconnue '{Platform}'");
        if (Version <= 0) throw Invalid("version non positive");
        if (ChunkSize <= 0) throw Invalid("taille de bloc non positive");
        for (var i = 0; i < Packs.Count; i++)
            if (!IsHex64(Packs[i].Sha256) || Packs[i].Size <= 0) throw Invalid($"paquet {i} invalide");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Files)
        {
            if (string.IsNullOrWhiteSpace(file.Path) || !PathRules.IsSafeRelative(file.Path)) throw Invalid($"chemin dangereux '{file.Path}'");
            if (!paths.Add(PathRules.Normalize(file.Path))) throw Invalid($"chemin en double '{file.Path}'");
            if (file.Size < 0 || !IsHex64(file.Sha256)) throw Invalid($"fichier '{file.Path}' : taille ou empreinte invalide");
            var expected = file.Size == 0 ? 0 : (file.Size + ChunkSize - 1) / ChunkSize;
            var chunks = file.GetChunks(ChunkSize);
            if (chunks.Count != expected) throw Invalid($"fichier '{file.Path}' : {chunks.Count} blocs au lieu de {expected}");
            foreach (var chunk in chunks)
            {
                if (chunk.Pack < 0 || chunk.Pack >= Packs.Count) throw Invalid($"fichier '{file.Path}' : paquet {chunk.Pack} inexistant");
                if (!IsHex64(chunk.Sha256) || chunk.PackOffset < 0 || chunk.PackOffset + chunk.Size > Packs[chunk.Pack].Size)
                    throw Invalid($"fichier '{file.Path}' : bloc hors de son paquet");
            }
        }
        if (Launcher != null && (!IsHex64(Launcher.Sha256) || !IsHex64(Launcher.Object) || string.IsNullOrWhiteSpace(Launcher.Version)))
            throw Invalid("annonce du launcher invalide");
        if (Launcher?.Updater is { } updater && (!IsHex64(updater.Sha256) || !IsHex64(updater.Object)))
            throw Invalid("annonce de l'updater invalide");
    }

    static InvalidDataException Invalid(string message) => new("Manifeste invalide : " + message);
}

public sealed class ManifestFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    /// <summary>Seul true est enregistré.</summary>
    [JsonPropertyName("executable")] public bool? Executable { get; set; }
    /// <summary>Bloc unique rangé en ligne.</summary>
    [JsonPropertyName("pack")] public int? Pack { get; set; }
    [JsonPropertyName("offset")] public long? Offset { get; set; }
    /// <summary>Blocs, quand le fichier en a plusieurs.</summary>
    [JsonPropertyName("chunks")] public List<ManifestChunkRef>? Chunks { get; set; }

    /// <summary>
    /// Blocs contigus depuis l'offset 0 : aucun pour un fichier vide, le bloc en ligne, sinon un
    /// bloc de <paramref name="chunkSize"/> octets par référence (le dernier plus court).
    /// </summary>
    public IReadOnlyList<ChunkInfo> GetChunks(int chunkSize)
    {
        if (Size == 0) return Array.Empty<ChunkInfo>();
        if (Chunks is { Count: > 0 })
            return Chunks.Select((c, i) => new ChunkInfo(c.Pack, c.Offset, (long)i * chunkSize,
                Math.Min(chunkSize, Size - (long)i * chunkSize), c.Sha256)).ToList();
        if (Pack is { } pack && Offset is { } offset)
            return new[] { new ChunkInfo(pack, offset, 0, Size, Sha256) };
        return Array.Empty<ChunkInfo>();
    }
}

/// <summary>Bloc d'un fichier : où le lire dans son paquet et où l'écrire dans le fichier.</summary>
public sealed record ChunkInfo(int Pack, long PackOffset, long FileOffset, long Size, string Sha256);

public sealed class ManifestChunkRef
{
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("pack")] public int Pack { get; set; }
    [JsonPropertyName("offset")] public long Offset { get; set; }
}

public sealed class ManifestPack
{
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
}

public sealed class ManifestLauncher
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("fileName")] public string FileName { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    /// <summary>Nom de l'objet sous <c>objects/</c> (son empreinte).</summary>
    [JsonPropertyName("object")] public string Object { get; set; } = "";
    [JsonPropertyName("updater")] public ManifestLauncherUpdater? Updater { get; set; }
}

public sealed class ManifestLauncherUpdater
{
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("object")] public string Object { get; set; } = "";
}
