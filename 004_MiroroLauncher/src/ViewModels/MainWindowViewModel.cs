using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Input;
using Miroro.Launcher.Models;
using Miroro.Launcher.Services;

namespace Miroro.Launcher.ViewModels;

// View-model principal du launcher : authentification, gestion des comptes, mise à jour du client,
// proxy Zaap, monitoring du monde. La grande taille est inhérente à ses responsabilités ; la
// réduire exigerait une extraction de services, en dehors du cadrage.
#pragma warning disable S3776
public partial class MainWindowViewModel : ObservableObject
{
    private readonly LauncherConfig _config;
    private readonly AuthService _authService;
    private readonly GameLauncher _gameLauncher;
    private readonly ClientProcessManager _clientProcessManager;
    private readonly ClientUpdateService _clientUpdateService;
    private readonly ILauncherSelfUpdater _launcherSelfUpdateService;
    private readonly ClientStatusService _clientStatusService;
    private readonly LauncherHealthService _launcherHealthService;
    private readonly WorldStatusService _worldStatusService;
    /// <summary>
    /// The status starts as Unknown, which keeps the banner text empty and HasWorldStatus false
    /// until the first probe returns.
    /// </summary>
    private WorldStatusKind _worldStatus = WorldStatusKind.Unknown;
    private readonly LauncherLogService _logs;
    private readonly MaintenanceService _maintenanceService;
    private readonly LauncherUserSettingsService _userSettingsService;
    private readonly LauncherLocalizationService _localizationService;
    private readonly ClientLanguageService _clientLanguageService;
    private readonly AccountStorageService _accountStorage;
    private readonly DiscordRichPresenceService _discordPresence;
    private readonly ZaapProxy _zaapProxy;
    private readonly ClientWarmupService _clientWarmup;
    private readonly ZaapLocalServer _zaapLocal;
    private readonly LauncherSessionService _launcherSessions;
    private readonly ClientConnectionConfigService _clientConnectionConfig;
    private readonly LocalClientConfigResponder _clientConfigResponder;
    private LauncherState _state;

    [ObservableProperty]
    private SavedAccount? selectedAccount;

    [ObservableProperty]
    private bool isErrorPanelOpen;

    [ObservableProperty]
    private bool isConfirmPanelOpen;

    /// <summary>
    /// Vrai une fois la fermeture du jeu acceptée par l'utilisateur (confirmation), même s'il vient de
    /// se reconnecter : on ne re-propose pas la fermeture pour le nouveau client. Remis à faux quand le
    /// joueur se déconnecte (retour au menu de connexion). Lu par Zaap pour répondre aux doublons.
    /// </summary>
    private bool _fermetureDuJeuAcceptee;

    [ObservableProperty]
    private LanguageOption? selectedLauncherLanguage;

    [ObservableProperty]
    private double progress;

    [ObservableProperty]
    private double stageProgress;

    [ObservableProperty]
    private bool isUpdateBusy;

    [ObservableProperty]
    private bool canPlay;

    [ObservableProperty]
    private bool isApiAccessible;

    [ObservableProperty]
    private bool isMaintenance;

    [ObservableProperty]
    private bool isLoginInProgress;

    [ObservableProperty]
    private bool isLoginRateLimited;

    [ObservableProperty]
    private bool isLaunchingGame;

    [ObservableProperty]
    private bool isClientInstalled;

    /// <summary>
    /// Vrai si l'install locale semble corrompue (fichier requis manquant) mais que des fichiers sont
    /// présents - le bouton « Réparer » guide alors l'utilisateur vers une réinstallation.
    /// <c>-setup</c> est désormais compatible avec un dossier existant (Plasma Player 0.3.2a), mais
    /// l'UI reprend le terme "Réparer" pour guider l'utilisateur après une install incomplète.
    /// </summary>
    [ObservableProperty]
    private bool isClientRepairable;

    [ObservableProperty]
    private bool isLoginUsernameFocused;

    [ObservableProperty]
    private bool isLoginPasswordFocused;

    [ObservableProperty]
    private bool isAccountUsernameFocused;

    [ObservableProperty]
    private bool isAccountPasswordFocused;

    [ObservableProperty]
    private bool autoLoginOnStartupSetting;

    [ObservableProperty]
    private bool rememberPasswordsSetting;

    [ObservableProperty]
    private bool minimizeToTraySetting;

    [ObservableProperty]
    private bool allowMultipleClientsSetting;

    /// <summary>
    /// Résolution de textures sélectionnée par l'utilisateur (Standard 640x480, Haute 1280x960) - Phase 2 HD.
    /// <c>[ObservableProperty]</c> assure un re-rendu sûr du SelectionChanged de l'UI quel que soit le
    /// chemin de mutation.
    /// </summary>
    [ObservableProperty]
    private TextureResolutionOption? selectedTextureResolution;

    /// <summary>
    /// Verrou de boucle du combo résolution : évite qu'un changement programmatique de
    /// <see cref="SelectedTextureResolution"/> (fallback Standard) ne re-déclenche
    /// <c>OnSelectedTextureResolutionChanged</c> et ne provoque une sélection en boucle.
    /// </summary>
    private bool _settingTextureSelection;

    /// <summary>
    /// Cache du dictionnaire fichier → taille côté serveur. Récupéré une seule fois au
    /// <c>OnActivated</c> pour alimenter l'affichage du pack HD installé (octets disque vs MiB annoncé)
    /// et la décision par la prochaine passe install (fichier absent ou taille incohérente).
    /// </summary>
    private IReadOnlyDictionary<string, long>? _texturesOnServer;

    /// <summary>
    /// Progression globale 0..100 du téléchargement des textures HD (en plus du pourcentage du fichier
    /// en cours). Renseignée par <see cref="InstallerTexturesAsync"/> pour l'affichage dans le conteneur
    /// de statut du login pendant l'opération.
    /// </summary>
    [ObservableProperty]
    private double hdModeProgress;

    /// <summary>
    /// Vrai pendant le téléchargement ou la désinstallation des textures HD. Verrouille le combo de
    /// sélection et inverse <see cref="IsHdModeIdle"/> pour éviter les manipulations parallèles.
    /// </summary>
    [ObservableProperty]
    private bool isHdModeBusy;

    /// <summary>
    /// Service de téléchargement / désinstallation du pack HD instancié au premier usage - ouvre une
    /// <see cref="HttpClient"/> dédié en propriété pour éviter les conflits avec d'autres téléchargements.
    /// </summary>
    private HdPackService? _hdPackService;

    /// <summary>
    /// Token d'annulation pour l'opération HD en cours (installation / désinstallation des textures).
    /// </summary>
    private CancellationTokenSource? _hdPackCancellation;

    [ObservableProperty]
    private bool isUserMenuOpen;

    [ObservableProperty]
    private bool isAccountsPanelOpen;

    [ObservableProperty]
    private bool isSettingsPanelOpen;

    [ObservableProperty]
    private bool isLanguageMenuOpen;

    [ObservableProperty]
    private bool isAccountEditorOpen;

    private CancellationTokenSource? _updateCts;
    private CancellationTokenSource? _loginRateLimitCts;
    private DateTime _loginRateLimitUntilUtc;
    private bool _isAccountValidationInProgress;
    /// <summary>
    /// Starting at DateTime.MinValue makes this timestamp older than any real one until session
    /// info has been read.
    /// </summary>
    private DateTime _sessionInfoTime = DateTime.MinValue;
    private bool _clientNeedsRepair;
    private bool _clientNeedsInstall;
    private bool _clientNeedsUpdate;
    private bool _launcherUpdateBlocked;
    /// <summary>
    /// Version figée du launcher lors du dernier check ayant bloqué sur une mise à jour obligatoire.
    /// Sert à proposer une "remontée automatique" (Phase 13 audit série 2) quand la version
    /// s'aligne au fil des checks : la carte de confirmation devient obsolète et basculerait sur
    /// une erreur bloquante peu informative.
    /// </summary>
    private string? _launcherVersionObligatoire;
    private bool _apiStatusKnown;
    private bool _loadingSettings;
    private TaskCompletionSource? _updateCompletion;
    private bool _isClientMaintenanceInProgress;

    [ObservableProperty]
    private int connectionModeIndex;

    private bool _manifestCheckSkipLogged;
    private bool _miseAJourAutoEnCours;
    /// <summary>
    /// Volatile makes every read of this flag see the latest write without a lock.
    /// </summary>
    private volatile bool _controleApprofondiAuProchainJeu;
    private int _relancesSansMod;
    private const int EchantillonsMax = 60;
    private const double HauteurGraphique = 150;
    private const double LargeurGraphique = 330;
    private Avalonia.Threading.DispatcherTimer? _minuterieDebits;
    private long _dlCourant;
    private long _dlTotal;
    private long _dlDebit;
    private long _instCourantPrecedent;
    private double _instPourcent;
    private double _debitLisse;

    [ObservableProperty]
    private bool isTransferDetailsOpen;

    private bool _dlEnCours;
    private long _instDebit;

    // Inverse logique d'IsHdModeBusy exposée à l'UI pour l'IsEnabled du combo résolution sans converter croisé - suit la convention read-only des autres IsXxx du VM.
    public bool IsHdModeIdle => !IsHdModeBusy;
    /// <summary>
    /// This is true only when the HD status text contains at least one non-whitespace character.
    /// </summary>
    public bool HasHdModeStatus => !string.IsNullOrWhiteSpace(HdModeStatusText);
    /// <summary>
    /// Action de sélection du dossier client déléguée à la fenêtre (`MainWindow`).
    /// Le view-model ne connaît pas l'API Avalonia <c>IStorageProvider</c> ; la MainWindow
    /// ouvre le sélecteur natif, retourne le chemin choisi (ou <c>null</c> si annulé), déclenche
    /// <see cref="SaveClientFolder"/> puis applique le résultat à <see cref="ClientFolder"/>.
    /// </summary>
    public event Func<string, Task<string?>>? BrowseClientFolderRequested;
    public event Action<string>? AccountEditorFocusRequested;
    public string ApiUrl => _config.ApiBaseUrl;
    public string WindowTitle => _config.Brand.WindowTitle;
    /// <summary>
    /// The client directory is resolved again on every read rather than stored.
    /// </summary>
    public string ClientPath => _gameLauncher.ResolveClientDirectory();
    /// <summary>
    /// The login and account-editor watermarks read the same Username and Password fields and
    /// differ only in which focus flag hides them.
    /// </summary>
    public bool ShowLoginWatermark => string.IsNullOrEmpty(Username) && !IsLoginUsernameFocused;
    public bool ShowPasswordWatermark => string.IsNullOrEmpty(Password) && !IsLoginPasswordFocused;
    public bool ShowAccountUsernameWatermark => string.IsNullOrEmpty(Username) && !IsAccountUsernameFocused;
    public bool ShowAccountPasswordWatermark => string.IsNullOrEmpty(Password) && !IsAccountPasswordFocused;
    public string CdnUrl => _config.ClientUpdateBaseUrl;
    /// <summary>
    /// A non-blank website URL received from the server overrides the configured one. A blank or
    /// whitespace server value falls back to configuration.
    /// </summary>
    public string WebsiteUrl => string.IsNullOrWhiteSpace(_websiteUrlFromServer)
        ? _config.WebsiteUrl
        : _websiteUrlFromServer;
    public bool HasDiscordUrl => !string.IsNullOrWhiteSpace(DiscordUrl);
    public bool HasWebsiteUrl => !string.IsNullOrWhiteSpace(WebsiteUrl);
    public string LaunchModeInfo => _config.LaunchMode;
    /// <summary>
    /// "dev" is shown when the executing assembly carries no version.
    /// </summary>
    public string LauncherVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "dev";
    /// <summary>
    /// Both screens derive from CanPlay alone, so exactly one of the login screen and the main
    /// screen is visible at any time.
    /// </summary>
    public bool IsLoginScreenVisible => !CanPlay;
    public bool IsMainScreenVisible => CanPlay;
    public bool IsProgressVisible => IsUpdateBusy;
    /// <summary>
    /// Actions are disabled while either an update or a login is running.
    /// </summary>
    public bool AreInteractiveActionsEnabled => !IsUpdateBusy && !IsLoginInProgress;
    /// <summary>
    /// StageProgress is on a 0..100 scale and the bar expects 0..1. For example, 37 gives 0.37,
    /// while 150 clamps to 1 and -5 clamps to 0.
    /// </summary>
    public double StageProgressValue => Math.Clamp(StageProgress / 100.0, 0, 1);
    public bool IsAccountEditorClosed => !IsAccountEditorOpen;
    public bool HasAccountsPanelError => !string.IsNullOrWhiteSpace(AccountsPanelErrorText);
    public bool HasSavedAccounts => Accounts.Count > 0;
    public bool HasMultipleSavedAccounts => Accounts.Count > 1;
    /// <summary>
    /// Only exactly one account uses the singular text. Zero and every higher count use the plural
    /// format string with the count.
    /// </summary>
    public string AccountsCountText => Accounts.Count == 1 ? T("accounts.count.one") : string.Format(T("accounts.count.many"), Accounts.Count);
    /// <summary>
    /// The active-account count reuses the same text as the saved-account count.
    /// </summary>
    public string ActiveAccountsCountText => AccountsCountText;

    /// <summary>
    /// This is a public entry point to the private T lookup, for callers outside the view-model.
    /// </summary>
    public string Translate(string key) => T(key);
    /// <summary>
    /// This queries the process manager on every read and is not cached.
    /// </summary>
    public bool HasRunningClient => _clientProcessManager.IsClientRunning();
    /// <summary>
    /// The multi-client option is offered only where the effective check in
    /// AllowMultipleClientsEffective can honour it.
    /// </summary>
    public bool IsMultiClientTestAvailable => _config.IsLocalEnvironment;
    /// <summary>
    /// The user setting takes effect only in the local environment, and elsewhere multiple clients
    /// stay disallowed whatever the setting says.
    /// </summary>
    private bool AllowMultipleClientsEffective => _config.IsLocalEnvironment && AllowMultipleClientsSetting;

    /// <summary>
    /// Nom du personnage actuellement en cours de connexion. Lu depuis le fichier
    /// partagé écrit par le client au mode AIR (<c>Plasma Player.sol</c>) ; fallback
    /// sur le pseudo launcher ou les champs de formulaire si rien n'est lu.
    /// Affiché dans le menu utilisateur et dans le bloc d'identité du login.
    /// </summary>
    public string ConnectedAccountText
    {
        get
        {
            // Priority order is the username read from session info, then the last saved username,
            // then the selected saved account, then the form field. The first non-blank value
            // wins, trimmed, and "-" is shown only when all four are blank.
            if (!string.IsNullOrWhiteSpace(_sessionInfoUsername))
            {
                return _sessionInfoUsername.Trim();
            }

            if (!string.IsNullOrWhiteSpace(_state.LastUsername))
            {
                return _state.LastUsername.Trim();
            }

            if (!string.IsNullOrWhiteSpace(SelectedAccount?.Username))
            {
                return SelectedAccount.Username.Trim();
            }

            if (!string.IsNullOrWhiteSpace(Username))
            {
                return Username.Trim();
            }

            return "-";
        }
    }

    /// <summary>
    /// Texte affiché sur le bouton "Connecté en tant que" du menu utilisateur.
    /// </summary>
    public string UserMenuText => ConnectedAsText + "<" + ConnectedAccountText + ">";

    /// <summary>
    /// A ready status shows nothing, and a technical status is replaced by the generic translated
    /// "unavailable" message, so raw technical text never reaches the login screen.
    /// </summary>
    public string LoginStatusText =>
        IsReadyStatus(Status) ? string.Empty :
        IsTechnicalLoginStatus(Status) ? T("login.error.unavailable") :
        Status;

    public bool HasLoginStatusMessage => !string.IsNullOrWhiteSpace(LoginStatusText);

    /// <summary>
    /// Quiet statuses are hidden on the main screen only. Every other status goes through the same
    /// ready and technical mapping as the login screen.
    /// </summary>
    public string MainStatusText => IsQuietMainStatus(Status) ? string.Empty : LoginStatusText;

    public bool HasMainStatusMessage => !string.IsNullOrWhiteSpace(MainStatusText);

    // ===== Bandeau état du monde (écran de lancement) =====

    /// <summary>Texte du bandeau d'état du monde (vide tant que l'état est inconnu).</summary>
    public string WorldStatusText => _worldStatus switch
    {
        WorldStatusKind.Online => T("world.status.online"),
        WorldStatusKind.Offline => T("world.status.offline"),
        WorldStatusKind.Starting => T("world.status.starting"),
        WorldStatusKind.AuthUnreachable => T("world.status.authUnreachable"),
        _ => string.Empty
    };

    /// <summary>Vrai quand un message d'état du monde est à afficher (sonde déjà passée).</summary>
    public bool HasWorldStatus => _worldStatus != WorldStatusKind.Unknown;

    /// <summary>Couleur du point et du texte d'état du monde.</summary>
    public Avalonia.Media.IBrush WorldStatusBrush => _worldStatus switch
    {
        WorldStatusKind.Online => WorldOnlineBrush,
        WorldStatusKind.Starting => WorldStartingBrush,
        _ => WorldOfflineBrush
    };

    /// <summary>
    /// Interroge périodiquement l'état du monde (auth) tant que le launcher est ouvert, pour mettre
    /// à jour le bandeau. Sonde rétrocompatible (ancien serveur) puis fréquence réduite. Best-effort.
    /// </summary>
    private async Task WatchWorldStatusAsync()
    {
        // Délai initial court (léger) avant même le premier test de connectivité.
        await Task.Delay(TimeSpan.FromMilliseconds(400));

        // Test de connectivité en tâche de fond (non bloquant) : sert de référence réseau à la sonde.
        var localHostTask = _worldStatusService.IsLocalServerRunningAsync();
        // The connectivity task is started once and passed to every probe, including those inside
        // the loop, so its single result is reused as the network reference for the launcher's
        // lifetime.
        var status = await _worldStatusService.GetStatusAsync(localHostTask);
        while (true)
        {
            // Change notifications go out only when the status actually changes, so an unchanged
            // status causes no rebinding of the three dependent banner properties.
            if (status != _worldStatus)
            {
                _worldStatus = status;
                OnPropertyChanged(nameof(WorldStatusText));
                OnPropertyChanged(nameof(HasWorldStatus));
                OnPropertyChanged(nameof(WorldStatusBrush));
            }

            // Statut stable (en ligne / hors ligne) : fréquence basse (8 s, comportement actuel).
            // Transition en cours (starting) : fréquence haute (2,5 s) pour suivre le démarrage.
            var delay = status == WorldStatusKind.Starting
                ? TimeSpan.FromSeconds(2.5)
                : TimeSpan.FromSeconds(8);
            // A world that is starting is polled every 2.5 s, while a stable or unknown status is
            // polled every 8 s. The loop never exits on its own.
            await Task.Delay(delay);
            status = await _worldStatusService.GetStatusAsync(localHostTask);
        }
    }

    /// <summary>
    /// While busy, the text is the current operation, or the "primary.check" translation when that
    /// is blank, followed by the rounded stage percentage, for example "Download 42%". Math.Round
    /// uses banker's rounding by default, so 42.5 shows as 42 and 43.5 as 44.
    /// </summary>
    public string PrimaryActionDisplayText => IsUpdateBusy
        ? $"{(string.IsNullOrWhiteSpace(CurrentOperationText) ? T("primary.check") : CurrentOperationText)} {Math.Round(StageProgress)}%"
        : PrimaryActionText;

    /// <summary>
    /// Texte court du bouton langue (drapeau + chevron). Pas de code ISO à côté
    /// (contrainte UX validée) - les codes figent l'affichage et trahissent un bouton
    /// stale si la mécanique de rendu renvoie un cache désynchronisé.
    /// </summary>
    public string CurrentLanguageButtonText => SelectedLauncherLanguage?.Code.ToLowerInvariant() switch
    {
        "en" => "🇬🇧 ▾",
        "es" => "🇪🇸 ▾",
        _ => "🇫🇷 ▾"
    };

    /// <summary>
    /// The code is lower-cased with the invariant culture, so "EN" and "en" match alike. A null
    /// selection or any unlisted code falls back to the French flag.
    /// </summary>
    public string CurrentLanguageFlagSource => SelectedLauncherLanguage?.Code.ToLowerInvariant() switch
    {
        "en" => "avares://Miroro%20Launcher/Assets/Flags/gb.png",
        "es" => "avares://Miroro%20Launcher/Assets/Flags/es.png",
        _ => "avares://Miroro%20Launcher/Assets/Flags/fr.png"
    };

    /// <summary>
    /// The bitmap follows the same code mapping and French fallback as the flag path above, so the
    /// two stay consistent.
    /// </summary>
    public Avalonia.Media.Imaging.Bitmap? CurrentLanguageFlag => SelectedLauncherLanguage?.Code.ToLowerInvariant() switch
    {
        "en" => EnglishFlag,
        "es" => SpanishFlag,
        _ => FrenchFlag
    };

    /// <summary>
    /// With no operation text this is just the rounded total, for example "63%". Otherwise it reads
    /// like "Update (63%)".
    /// </summary>
    public string ProgressHeadline =>
        string.IsNullOrWhiteSpace(CurrentOperationText)
            ? $"{Math.Round(Progress)}%"
            : $"{CurrentOperationText} ({Math.Round(Progress)}%)";
}
