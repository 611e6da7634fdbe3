namespace Miroro.Launcher.Models;

/// <summary>
/// Cause d'un échec de connexion. None (0) est la valeur d'une connexion réussie ; les autres
/// membres sont aussi lus tels quels dans la réponse de l'API.
/// </summary>
public enum LoginFailureKind
{
    None = 0,
    MissingCredentials,
    InvalidCredentials,
    Banned,
    PayloadTooLarge,
    RateLimited,
    LauncherRejected,
    AccountNotActivated,
    Unavailable
}

/// <summary>État du monde affiché dans le bandeau de l'écran de lancement.</summary>
public enum WorldStatusKind
{
    /// <summary>Pas encore sondé : le bandeau reste vide.</summary>
    Unknown,
    Online,
    Offline,
    Starting,
    AuthUnreachable
}

/// <summary>État du client installé sur le disque.</summary>
public enum ClientInstallationState
{
    NotInstalled,
    Installed,
    Broken,
    Resume,
    ManagedProfileRequired
}

/// <summary>Issue de l'écriture de la configuration de connexion du client.</summary>
public enum ClientConfigResult
{
    Failed,
    AlreadyCorrect,
    Written
}

/// <summary>À qui appartient la configuration servie sur le port local.</summary>
public enum ServedConfigTarget
{
    Unknown,
    OurServer,
    Other
}

/// <summary>Étape de vie d'un lancement de client.</summary>
public enum AccountLaunchStatus
{
    Starting,
    Running,
    Exited,
    Failed
}
