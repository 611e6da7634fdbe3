namespace Miroro.Update;

/// <summary>État d'un fichier local vérifié.</summary>
public enum FileStatus
{
    Ok,
    Missing,
    SizeMismatch,
    HashMismatch
}

/// <summary>Avancement affiché à l'utilisateur (porte aussi les événements de progression).</summary>
public interface IUpdateProgress
{
    void Stage(UpdateStage stage);
    void StageProgress(double percent);
    void Bytes(long current, long total, long bytesPerSecond);
    void Detail(string text);
    void Activity();
    void Log(string message);
}

/// <summary>
/// No-op progress sink for callers that display nothing. It holds no state, so the shared Instance
/// can be reused anywhere.
/// </summary>
public sealed class NullUpdateProgress : IUpdateProgress
{
    public static readonly NullUpdateProgress Instance = new();
    public void Stage(UpdateStage stage) { }
    public void StageProgress(double percent) { }
    public void Bytes(long current, long total, long bytesPerSecond) { }
    public void Detail(string text) { }
    public void Activity() { }
    public void Log(string message) { }
}

/// <summary>Phase de l'automate de mise à jour.</summary>
public enum UpdateStage
{
    /// <summary>Obtention et contrôle du manifeste CDN.</summary>
    Manifest,

    /// <summary>Contrôle des empreintes des fichiers locaux.</summary>
    Verification,

    /// <summary>Synchronisation des fichiers nécessaires depuis le CDN.</summary>
    Download,

    /// <summary>Mise en place finale des fichiers.</summary>
    Finalization,

    /// <summary>Nettoyage des fichiers temporaires.</summary>
    Cleanup
}

/// <summary>Origine d'un morceau dans une stratégie d'installation.</summary>
public enum ChunkSource
{
    /// <summary>Téléchargé depuis le CDN.</summary>
    Download,

    /// <summary>Copie depuis un fichier local de même contenu.</summary>
    LocalFile,

    /// <summary>Reprise d'un fichier temporaire partiellement présent.</summary>
    PartialFile
}

/// <summary>Catégories d'erreur de mise à jour.</summary>
public enum UpdateErrorKind
{
    /// <summary>
    /// Unknown is the default fallback kind that UpdateException.Wrap uses when no more specific
    /// rule matches.
    /// </summary>
    Unknown,
    ManifestUnavailable,
    ManifestInvalid,
    ManifestSignatureInvalid,
    ManifestWrongPlatform,
    ManifestOutdated,
    InsufficientDiskSpace,
    ObjectUnavailable,
    RangeNotSupported,
    NetworkStalled,
    VerificationFailed,
    FileLocked,
    DirectoryNotWritable,
    AntivirusBlocked,
    /// <summary>
    /// Wrap assigns this to any OperationCanceledException, which keeps cancellations apart from
    /// real failures.
    /// </summary>
    Cancelled
}
