namespace Miroro.Launcher.Services;

/// <summary>
/// Résultat de la vérification du lanceur. <see cref="Obligatoire"/> dit qu'une version plus
/// récente est publiée ; <see cref="UpdateRequired"/> dit qu'elle est en plus téléchargée,
/// vérifiée et prête à être appliquée par l'utilitaire externe.
/// </summary>
public sealed class LauncherSelfUpdateResult
{
    public bool UpdateRequired { get; set; }
    public bool Obligatoire { get; set; }
    public string RemoteVersion { get; set; } = "";

    /// <summary>Nouvelle version téléchargée dans le dossier des mises à jour.</summary>
    public string UpdatePath { get; set; } = "";

    /// <summary>Lanceur en cours d'exécution, remplacé par l'utilitaire.</summary>
    public string TargetPath { get; set; } = "";

    public string BackupPath { get; set; } = "";

    /// <summary>SHA-256 attendu du fichier téléchargé (hex), revérifié par l'utilitaire Windows.</summary>
    public string Sha256 { get; set; } = "";
}
