namespace Miroro.Update;

/// <summary>Réglages d'un build de publication (voir <see cref="ReleaseBuilder.BuildAsync"/>).</summary>
public sealed class ReleaseBuildOptions
{
    /// <summary>"win" ou "mac" ; choisit aussi le nom du manifeste.</summary>
    public string Platform { get; set; } = "win";
    public int Version { get; set; }
    /// <summary>Dossier du client à publier (sur macOS : le dossier qui contient le bundle .app).</summary>
    public string AppRoot { get; set; } = "";
    /// <summary>Racine du CDN : manifestes et <c>objects/</c>.</summary>
    public string OutputRoot { get; set; } = "";
    public IEnumerable<string> ExcludeGlobs { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> ExecutableGlobs { get; set; } = Array.Empty<string>();
    public int HashParallelism { get; set; } = Math.Max(1, Environment.ProcessorCount);
    public int ChunkSize { get; set; } = 4 * 1024 * 1024;
    public long PackTargetSize { get; set; } = 64L * 1024 * 1024;
    public bool DryRun { get; set; }
    /// <summary>Octets libres du volume de sortie ; négatif = inconnu.</summary>
    public Func<string, long>? FreeSpaceProvider { get; set; }
    /// <summary>Launcher (et updater) publiés avec cette version ; null pour n'en publier aucun.</summary>
    public ReleaseLauncherOptions? Launcher { get; set; }
    /// <summary>Annonce du launcher reportée telle quelle quand aucun launcher n'est publié.</summary>
    public ManifestLauncher? CarryOverLauncher { get; set; }
    public string? DiscordUrl { get; set; }
    public string? WebsiteUrl { get; set; }
    public bool Maintenance { get; set; }
    public string? MaintenanceMessage { get; set; }
    /// <summary>Clé privée PKCS#8 en base64 ; vide : manifeste non signé (avec un avertissement).</summary>
    public string? PrivateKeyBase64 { get; set; }
    /// <summary>Manifeste précédent, dont les blocs sont réutilisés à leur place.</summary>
    public string? PreviousManifestPath { get; set; }
    public bool TrustPreviousPacks { get; set; }
}

public sealed class ReleaseLauncherOptions
{
    public string Path { get; set; } = "";
    public string? UpdaterPath { get; set; }
    public string Version { get; set; } = "";
    public string FileName { get; set; } = "";
}

public sealed class ReleaseBuildReport
{
    public int Files { get; init; }
    public long TotalSize { get; init; }
    public int Chunks { get; init; }
    public int ChunksReused { get; init; }
    public int PacksReused { get; init; }
    public int PacksWritten { get; init; }
    public long BytesWritten { get; init; }
    public string ManifestPath { get; init; } = "";
    public string? SignaturePath { get; init; }
    public TimeSpan Elapsed { get; init; }
    public List<string> Warnings { get; init; } = new();
}
