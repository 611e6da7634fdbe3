/*
 * Runs the launcher's main window. The constructor builds each service and loads saved accounts
 * and settings. It then starts an API health check and a startup flow covering the launcher
 * self-update check, the remote client manifest, world-status polling, the local Zaap proxy and
 * auto-login. Observable properties generated by CommunityToolkit.Mvvm feed the view, and the
 * partial On...Changed hooks carry each change into derived texts, command states and
 * UpdatePrimaryAction, which decides what the main button does. Install, update, repair and cache
 * clearing share a one-slot semaphore and RunUpdateOperationAsync, whose completion source lets
 * ShutdownAsync wait for them. Service events are posted to the Avalonia UI thread before they
 * touch state.
 */
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Miroro.Launcher.Models;
using Miroro.Launcher.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Platform;
using Avalonia.Threading;
using Miroro.Update;
using System.Diagnostics;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Globalization;

namespace Miroro.Launcher.ViewModels;

// View-model principal du launcher : authentification, gestion des comptes, mise à jour du client,
// proxy Zaap, monitoring du monde. La grande taille est inhérente à ses responsabilités ; la
// réduire exigerait une extraction de services, en dehors du cadrage.
#pragma warning disable S3776
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Configuration loaded once in the constructor, where saved user settings are applied to it
    /// before any service is built. The settings change hooks later write ClientDirectory,
    /// GameExecutable, AutoLoginOnStartup and RememberPasswords straight into this same object.
    /// </summary>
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
    /// Last world status shown in the banner. It starts as Unknown, which keeps HasWorldStatus
    /// false and hides the banner until WatchWorldStatusAsync applies the first probe result.
    /// LancerJeuAsync also reads it to choose its "launched" message.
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
    /// <summary>
    /// Saved account and language state. It is replaced by a fresh load from _accountStorage after
    /// most account edits, and ReloadAccounts rebuilds Accounts from that fresh copy. T reads its
    /// LauncherLanguage for every translation.
    /// </summary>
    private LauncherState _state;

    /// <summary>
    /// Shows the centred error panel. Only OuvrirPanneauErreur sets it, always through a UI-thread
    /// post, and FermerPanneauErreur clears it.
    /// </summary>
    [ObservableProperty]
    private bool isErrorPanelOpen;

    /// <summary>
    /// Opened by MettreAJourLauncherMaintenantAsync when a game is running and closing it has not
    /// yet been accepted. ConfirmerMiseAJourLauncher and AnnulerMiseAJourLauncher both close it.
    /// </summary>
    [ObservableProperty]
    private bool isConfirmPanelOpen;

    /// <summary>
    /// Vrai une fois la fermeture du jeu acceptée par l'utilisateur (confirmation), même s'il vient de
    /// se reconnecter : on ne re-propose pas la fermeture pour le nouveau client. Remis à faux quand le
    /// joueur se déconnecte (retour au menu de connexion). Lu par Zaap pour répondre aux doublons.
    /// </summary>
    private bool _fermetureDuJeuAcceptee;

    /// <summary>
    /// Changing the selection runs OnSelectedLauncherLanguageChanged, which stores the code in
    /// _state, saves the settings and retranslates every text.
    /// </summary>
    [ObservableProperty]
    private LanguageOption? selectedLauncherLanguage;

    /// <summary>
    /// Overall operation progress from 0 to 100, taken from ClientUpdateService.ProgressChanged and
    /// clamped when posted. It feeds ProgressHeadline.
    /// </summary>
    [ObservableProperty]
    private double progress;

    /// <summary>
    /// Progress from 0 to 100 inside the current update step. While IsUpdateBusy is true, the
    /// primary button shows it rounded.
    /// </summary>
    [ObservableProperty]
    private double stageProgress;

    /// <summary>
    /// True for the whole RunUpdateOperationAsync call. OnIsUpdateBusyChanged then re-evaluates the
    /// commands, starts or stops transfer sampling and rebuilds the primary action.
    /// </summary>
    [ObservableProperty]
    private bool isUpdateBusy;

    /// <summary>
    /// True after a successful login, which switches from the login screen to the main screen. When
    /// it turns false, OnCanPlayChanged closes the menus and resets Status.
    /// </summary>
    [ObservableProperty]
    private bool canPlay;

    /// <summary>
    /// Written from the result of CheckApiStatusAsync. RefreshApiStatusText reads it together with
    /// _apiStatusKnown.
    /// </summary>
    [ObservableProperty]
    private bool isApiAccessible;

    /// <summary>
    /// Maintenance flag, set from MaintenanceService at startup and later from the remote client
    /// config. It disables the primary button and blocks new attempts in LoginInternalAsync.
    /// </summary>
    [ObservableProperty]
    private bool isMaintenance;

    /// <summary>
    /// Focus flags pushed by the view. Each one hides or shows the matching watermark through its
    /// change hook.
    /// </summary>
    [ObservableProperty]
    private bool isLoginUsernameFocused;

    [ObservableProperty]
    private bool isLoginPasswordFocused;

    [ObservableProperty]
    private bool isAccountUsernameFocused;

    [ObservableProperty]
    private bool isAccountPasswordFocused;

    /// <summary>
    /// These settings mirror LauncherUserSettings. Their change hooks save at once, except while
    /// _loadingSettings is true during LoadSettings.
    /// </summary>
    [ObservableProperty]
    private bool autoLoginOnStartupSetting;

    [ObservableProperty]
    private bool rememberPasswordsSetting;

    [ObservableProperty]
    private bool minimizeToTraySetting;

    /// <summary>
    /// Honoured only in the local environment, through AllowMultipleClientsEffective. Elsewhere any
    /// running client blocks Play.
    /// </summary>
    [ObservableProperty]
    private bool allowMultipleClientsSetting;

    /// <summary>
    /// Résolution de textures sélectionnée par l'utilisateur (Standard 640x480, Haute 1280x960).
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
    /// en cours). Renseignée par <see cref="InstallTexturePackAsync"/> pour l'affichage dans le conteneur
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

    /// <summary>
    /// Overlay flags. CloseOverlay clears them together, and each Open... command closes the other
    /// overlays before opening its own.
    /// </summary>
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

    /// <summary>
    /// Cancellation for the running update operation. RunUpdateOperationAsync creates and disposes
    /// it, it is null when idle, and CancelUpdate and ShutdownAsync cancel it.
    /// </summary>
    private CancellationTokenSource? _updateCts;
    /// <summary>
    /// Cancels the countdown of the current login rate limit. It is replaced whenever a later
    /// deadline starts a new countdown.
    /// </summary>
    private CancellationTokenSource? _loginRateLimitCts;
    /// <summary>
    /// UTC end of the login lockout. Each countdown keeps the value it started with and acts only
    /// while the field still equals it, so an older countdown never clears a newer lockout.
    /// </summary>
    private DateTime _loginRateLimitUntilUtc;
    /// <summary>
    /// Blocks a second AddOrUpdateAccount while its server validation is still pending.
    /// </summary>
    private bool _isAccountValidationInProgress;
    /// <summary>
    /// Local time of the last successful login, printed as HH:mm:ss in the session text.
    /// </summary>
    private DateTime _sessionInfoTime = DateTime.MinValue;
    /// <summary>
    /// Set when the install is broken or files are missing, and cleared after a repair or an
    /// install.
    /// </summary>
    private bool _clientNeedsRepair;
    private bool _clientNeedsInstall;
    private bool _clientNeedsUpdate;
    /// <summary>
    /// When true, UpdatePrimaryAction offers only a launcher update or a retry of the check, never
    /// install, update or play.
    /// </summary>
    private bool _launcherUpdateBlocked;
    /// <summary>
    /// Version figée du launcher lors du dernier check ayant bloqué sur une mise à jour obligatoire.
    /// Sert à proposer une "remontée automatique" quand la version
    /// s'aligne au fil des checks : la carte de confirmation devient obsolète et basculerait sur
    /// une erreur bloquante peu informative.
    /// </summary>
    private string? _launcherVersionObligatoire;
    /// <summary>Linux : version publiée du lanceur « win » déjà essayée ; elle ne bloque plus (rien à appliquer ici).</summary>
    private string? _versionLauncherNonApplicable;
    /// <summary>
    /// False until CheckApiStatusAsync has answered. RefreshApiStatusText keeps the "checking" text
    /// until then.
    /// </summary>
    private bool _apiStatusKnown;
    /// <summary>
    /// True while LoadSettings assigns setting properties. Every setting hook returns early on it,
    /// so loading neither saves half-filled settings nor triggers side effects.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// Completion signal of the running update operation. ShutdownAsync waits on it for at most 5
    /// seconds before closing the client; it is null when no operation runs.
    /// </summary>
    private TaskCompletionSource? _updateCompletion;
    /// <summary>
    /// True between TryBeginClientMaintenanceAsync and EndClientMaintenance. The CanExecute checks
    /// of the update, repair and cache commands read it.
    /// </summary>
    private bool _isClientMaintenanceInProgress;

    /// <summary>
    /// Index into ConnectionModes, clamped to 0..2 on load. The game launcher reads it through
    /// ConnectionModeProvider when it launches.
    /// </summary>
    [ObservableProperty]
    private int connectionModeIndex;

    /// <summary>
    /// Makes the "check skipped" log line appear only once, even though
    /// RefreshLauncherManifestAsync may run many times.
    /// </summary>
    private bool _manifestCheckSkipLogged;
    /// <summary>
    /// Prevents a second automatic launcher update while one started by
    /// BloquerPourMiseAJourLauncher is still running. Its continuation resets it whatever the
    /// outcome.
    /// </summary>
    private bool _miseAJourAutoEnCours;
    /// <summary>
    /// Set when the game quits right after starting. The next LancerJeuAsync then runs the deep mod
    /// check, and clears the flag once the checks have passed.
    /// </summary>
    private volatile bool _controleApprofondiAuProchainJeu;
    /// <summary>
    /// Automatic relaunches made after early exits. It is capped by RelancesSansModMax and reset on
    /// a normal exit or once the cap is reached.
    /// </summary>
    private int _relancesSansMod;
    /// <summary>
    /// At most 60 one-second samples are kept for the throughput graph, which is drawn in a 330 by
    /// 150 area.
    /// </summary>
    private const int EchantillonsMax = 60;
    private const double HauteurGraphique = 150;
    private const double LargeurGraphique = 330;
    /// <summary>
    /// One-second sampling timer. It is created on the first busy state and afterwards only started
    /// and stopped.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer? _minuterieDebits;
    /// <summary>
    /// Latest download sample from DownloadSample: bytes done, bytes total and rate. The timer
    /// reads these values; they are not displayed on each event.
    /// </summary>
    private long _dlCourant;
    private long _dlTotal;
    private long _dlDebit;
    /// <summary>
    /// Value of InstallOctets at the previous sample, used to turn install progress into bytes per
    /// second.
    /// </summary>
    private long _instCourantPrecedent;
    /// <summary>
    /// Install progress from 0 to 100, taken from InstallProgressChanged.
    /// </summary>
    private double _instPourcent;
    /// <summary>
    /// Smoothed download rate, shown as TransferDownloadSpeed.
    /// </summary>
    private double _debitLisse;

    /// <summary>
    /// Shows the transfer details panel. TransfertEtatOccupe closes it when the operation ends.
    /// </summary>
    [ObservableProperty]
    private bool isTransferDetailsOpen;

    /// <summary>
    /// True while the last download sample had fewer bytes than its total. An install progress
    /// event clears it, which switches the remaining-time text and the button text to install
    /// figures.
    /// </summary>
    private bool _dlEnCours;
    // Mot d'étape brut (non traduit) reçu de ClientUpdateService.StatusChanged, lu par le watchdog.
    private volatile string _etapeMiseAJourBrute = "";
    /// <summary>
    /// Installed bytes per second, measured at the last sample.
    /// </summary>
    private long _instDebit;

    // Inverse logique d'IsHdModeBusy exposée à l'UI pour l'IsEnabled du combo résolution sans converter croisé - suit la convention read-only des autres IsXxx du VM.
    public bool IsHdModeIdle => !IsHdModeBusy;
    /// <summary>
    /// Drives the visibility of the texture status line; OnHdModeStatusTextChanged refreshes it.
    /// </summary>
    public bool HasHdModeStatus => !string.IsNullOrWhiteSpace(HdModeStatusText);
    /// <summary>
    /// Action de sélection du dossier client déléguée à la fenêtre (`MainWindow`).
    /// Le view-model ne connaît pas l'API Avalonia <c>IStorageProvider</c> ; la MainWindow
    /// ouvre le sélecteur natif, retourne le chemin choisi (ou <c>null</c> si annulé), déclenche
    /// <see cref="SaveClientFolder"/> puis applique le résultat à <see cref="ClientFolder"/>.
    /// </summary>
    public event Func<string, Task<string?>>? BrowseClientFolderRequested;
    /// <summary>
    /// Raised with "username" or "password" so the view can focus that editor field, either after
    /// an error or when the editor opens.
    /// </summary>
    public event Action<string>? AccountEditorFocusRequested;
    public string ApiUrl => _config.ApiBaseUrl;
    public string WindowTitle => _config.Brand.WindowTitle;
    /// <summary>
    /// Resolved on each read, so OnClientDirectorySettingChanged raises a change for it after the
    /// directory moves.
    /// </summary>
    public string ClientPath => _gameLauncher.ResolveClientDirectory();
    public bool ShowLoginWatermark => string.IsNullOrEmpty(Username) && !IsLoginUsernameFocused;
    public bool ShowPasswordWatermark => string.IsNullOrEmpty(Password) && !IsLoginPasswordFocused;
    public bool ShowAccountUsernameWatermark => string.IsNullOrEmpty(Username) && !IsAccountUsernameFocused;
    public bool ShowAccountPasswordWatermark => string.IsNullOrEmpty(Password) && !IsAccountPasswordFocused;
    public string CdnUrl => _config.ClientUpdateBaseUrl;
    /// <summary>
    /// A server link is used only when ApplyRemoteClientConfig kept one that differs from the
    /// configured site; otherwise the configured URL is used.
    /// </summary>
    public string WebsiteUrl => string.IsNullOrWhiteSpace(_websiteUrlFromServer)
        ? _config.WebsiteUrl
        : _websiteUrlFromServer;
    public bool HasDiscordUrl => !string.IsNullOrWhiteSpace(DiscordUrl);
    public bool HasWebsiteUrl => !string.IsNullOrWhiteSpace(WebsiteUrl);
    public string LaunchModeInfo => _config.LaunchMode;
    /// <summary>
    /// Version of the running assembly, or "dev" when it has none.
    /// </summary>
    public string LauncherVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "dev";
    public bool IsLoginScreenVisible => !CanPlay;
    public bool IsMainScreenVisible => CanPlay;
    public bool IsProgressVisible => IsUpdateBusy;
    /// <summary>
    /// False during an update operation or during a login.
    /// </summary>
    public bool AreInteractiveActionsEnabled => !IsUpdateBusy && !IsLoginInProgress;
    /// <summary>
    /// Converts the 0..100 stage value to the 0..1 range of a progress bar; 42.5 gives 0.425, and
    /// values outside the range are clamped.
    /// </summary>
    public double StageProgressValue => Math.Clamp(StageProgress / 100.0, 0, 1);
    public bool IsAccountEditorClosed => !IsAccountEditorOpen;
    public bool HasAccountsPanelError => !string.IsNullOrWhiteSpace(AccountsPanelErrorText);
    public bool HasSavedAccounts => Accounts.Count > 0;
    public bool HasMultipleSavedAccounts => Accounts.Count > 1;
    /// <summary>
    /// Exactly one account uses the singular text. Any other count, zero included, formats the
    /// plural text with the number.
    /// </summary>
    public string AccountsCountText => Accounts.Count == 1 ? T("accounts.count.one") : string.Format(T("accounts.count.many"), Accounts.Count);
    public string ActiveAccountsCountText => AccountsCountText;

    /// <summary>
    /// Gives the view access to T.
    /// </summary>
    public string Translate(string key) => T(key);
    /// <summary>
    /// Queried live, so bindings refresh only when a change is raised for it, as Play and the
    /// client-exit handlers do.
    /// </summary>
    public bool HasRunningClient => _clientProcessManager.IsClientRunning();
    /// <summary>
    /// Multi-client testing is offered only in the local environment.
    /// </summary>
    public bool IsMultiClientTestAvailable => _config.IsLocalEnvironment;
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
            // The session name comes first, so a logged-in account stays shown even after the form
            // fields change. Then come the stored last-used name, the selected account and the
            // typed name, and "-" when all of them are blank.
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

    public string LoginStatusText =>
        IsReadyStatus(Status) ? string.Empty :
        // The launcher's own website link (launcher.update.manual) is no technical text.
        IsTechnicalLoginStatus(string.IsNullOrEmpty(_config.WebsiteUrl) ? Status : Status.Replace(_config.WebsiteUrl, "")) ? T("login.error.unavailable") :
        Status;

    /// <summary>
    /// Visibility flag for the login screen's status line.
    /// </summary>
    public bool HasLoginStatusMessage => !string.IsNullOrWhiteSpace(LoginStatusText);

    /// <summary>
    /// Also hides the "connected" text in any of the three languages, which the login screen still
    /// shows.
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
        var networkReferenceTask = _worldStatusService.IsNetworkReachableAsync();
        // The connectivity task is started once and passed to every probe, so each later probe
        // reuses its result instead of testing the network again.
        var status = await _worldStatusService.GetStatusAsync(networkReferenceTask);
        // The loop has no exit; it runs for the life of the process.
        while (true)
        {
            // Notifications are raised only on a real change, so an unchanged status causes no UI
            // work.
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
            // For example, probes run every 2.5 s while the status is Starting, and slow to every
            // 8 s once it is Online.
            await Task.Delay(delay);
            status = await _worldStatusService.GetStatusAsync(networkReferenceTask);
        }
    }

    /// <summary>
    /// While busy, shows the operation followed by the rounded stage percent, so StageProgress 36.6
    /// gives "... 37%". With no operation text, the check label is used instead.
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
    /// Same code mapping as the button text. A null selection or an unknown code falls back to the
    /// French flag.
    /// </summary>
    public string CurrentLanguageFlagSource => SelectedLauncherLanguage?.Code.ToLowerInvariant() switch
    {
        "en" => "avares://Miroro%20Launcher/Assets/Flags/gb.png",
        "es" => "avares://Miroro%20Launcher/Assets/Flags/es.png",
        _ => "avares://Miroro%20Launcher/Assets/Flags/fr.png"
    };

    /// <summary>
    /// Returns one of the static bitmaps loaded once at type initialization.
    /// </summary>
    public Avalonia.Media.Imaging.Bitmap? CurrentLanguageFlag => SelectedLauncherLanguage?.Code.ToLowerInvariant() switch
    {
        "en" => EnglishFlag,
        "es" => SpanishFlag,
        _ => FrenchFlag
    };

    /// <summary>
    /// For example, operation "Extraction" at Progress 57.6 gives "Extraction (58%)"; without an
    /// operation only "58%" is shown.
    /// </summary>
    public string ProgressHeadline =>
        string.IsNullOrWhiteSpace(CurrentOperationText)
            ? $"{Math.Round(Progress)}%"
            : $"{CurrentOperationText} ({Math.Round(Progress)}%)";

    /// <summary>
    /// Shared by the login form and the account editor, so both sets of watermarks depend on it.
    /// </summary>
    [ObservableProperty]
    private string username = "";

    [ObservableProperty]
    private string password = "";

    /// <summary>
    /// Main message line. OnStatusChanged refreshes LoginStatusText, MainStatusText and their
    /// visibility flags.
    /// </summary>
    [ObservableProperty]
    private string status = "";

    [ObservableProperty]
    private ObservableCollection<LanguageOption> launcherLanguages = new();

    [ObservableProperty]
    private string loginButtonText = "";

    /// <summary>
    /// Status of the update panel. ApplyLocalization retranslates it only while it still holds the
    /// idle text.
    /// </summary>
    [ObservableProperty]
    private string updateStatus = "";

    [ObservableProperty]
    private string updateDetails = "";

    [ObservableProperty]
    private string sessionInfo = "";

    [ObservableProperty]
    private string clientLanguageStatus = "";

    [ObservableProperty]
    private string confirmPanelTitleText = "";

    [ObservableProperty]
    private string confirmPanelText = "";

    [ObservableProperty]
    private string confirmPanelContinueText = "";

    [ObservableProperty]
    private string confirmPanelCancelText = "";

    [ObservableProperty]
    private string errorPanelText = "";

    [ObservableProperty]
    private string errorPanelTitleText = "";

    [ObservableProperty]
    private string errorPanelCloseText = "";

    [ObservableProperty]
    private string errorPanelLogsText = "";

    /// <summary>
    /// Last client version and last launcher version announced by a system notification.
    /// UpdatePrimaryAction compares against them, so each version is announced once.
    /// </summary>
    private string _versionClientNotifiee = "";
    private string _versionLauncherNotifiee = "";
    /// <summary>
    /// Process start time. MontrerNotification drops notifications during the first 60 seconds
    /// after it.
    /// </summary>
    private readonly DateTime _debutNotifications = DateTime.UtcNow;

    /// <summary>
    /// ApplyLocalization fills this block of *Text properties and refills it on each language
    /// change.
    /// </summary>
    [ObservableProperty]
    private string appSubtitleText = "";

    [ObservableProperty]
    private string launcherLanguageText = "";

    [ObservableProperty]
    private string accountsSavedText = "";

    [ObservableProperty]
    private string addSaveAccountText = "";

    [ObservableProperty]
    private string modifyAccountText = "";

    [ObservableProperty]
    private string deleteAccountText = "";

    [ObservableProperty]
    private string setDefaultAccountText = "";

    [ObservableProperty]
    private string loginLabelText = "";

    [ObservableProperty]
    private string loginWatermarkText = "";

    [ObservableProperty]
    private string passwordLabelText = "";

    [ObservableProperty]
    private string passwordWatermarkText = "";

    [ObservableProperty]
    private string passwordToggleText = "";

    [ObservableProperty]
    private string quickLoginText = "";

    [ObservableProperty]
    private string playText = "";

    [ObservableProperty]
    private string zaapTokenText = "";

    [ObservableProperty]
    private string welcomeTitleText = "";

    [ObservableProperty]
    private string welcomeSubtitleText = "";

    [ObservableProperty]
    private string authServerText = "";

    [ObservableProperty]
    private string clientText = "";

    [ObservableProperty]
    private string zaapLocalText = "";

    [ObservableProperty]
    private string launchModeText = "";

    [ObservableProperty]
    private string cdnUpdateText = "";

    [ObservableProperty]
    private string updateCheckText = "";

    [ObservableProperty]
    private string updateRepairText = "";

    [ObservableProperty]
    private string updateInstallText = "";

    [ObservableProperty]
    private string updateCancelText = "";

    [ObservableProperty]
    private string primaryActionText = "";

    [ObservableProperty]
    private bool isPrimaryActionEnabled = true;

    [ObservableProperty]
    private string clientStatusTitleText = "";

    [ObservableProperty]
    private string clientInstalledText = "";

    [ObservableProperty]
    private string clientStateText = "";

    [ObservableProperty]
    private string clientPathText = "";

    [ObservableProperty]
    private string apiStatusTitleText = "";

    [ObservableProperty]
    private string apiStatusText = "";

    [ObservableProperty]
    private string maintenanceTitleText = "";

    [ObservableProperty]
    private string maintenanceMessage = "";

    [ObservableProperty]
    private string toolsTitleText = "";

    [ObservableProperty]
    private string openClientFolderText = "";

    [ObservableProperty]
    private string openLogsFolderText = "";

    [ObservableProperty]
    private string launcherVersionLabelText = "";

    [ObservableProperty]
    private string launchModeLabelText = "";

    [ObservableProperty]
    private string settingsTitleText = "";

    [ObservableProperty]
    private string clientDirectoryLabelText = "";

    [ObservableProperty]
    private string browseText = "";

    [ObservableProperty]
    private string globalLanguageText = "";

    [ObservableProperty]
    private string autoLoginText = "";

    [ObservableProperty]
    private string rememberPasswordText = "";

    [ObservableProperty]
    private string debugLoggingText = "";

    [ObservableProperty]
    private string clientVersionLabelText = "";

    [ObservableProperty]
    private string repairClientSettingsText = "";

    [ObservableProperty]
    private string clearCacheSettingsText = "";

    [ObservableProperty]
    private string clientVersionText = "";

    [ObservableProperty]
    private string createAccountText = "";

    [ObservableProperty]
    private string forgotPasswordText = "";

    [ObservableProperty]
    private string connectedAsText = "";

    [ObservableProperty]
    private string manageAccountsText = "";

    [ObservableProperty]
    private string accountsDescriptionText = "";

    [ObservableProperty]
    private string addAccountText = "";

    [ObservableProperty]
    private string selectAccountText = "";

    [ObservableProperty]
    private string selectedAccountText = "";

    [ObservableProperty]
    private string saveText = "";

    [ObservableProperty]
    private string cancelText = "";

    [ObservableProperty]
    private string disconnectText = "";

    [ObservableProperty]
    private string forgetPasswordText = "";

    [ObservableProperty]
    private string closeText = "";

    [ObservableProperty]
    private string launcherUpdateAvailableText = "";

    [ObservableProperty]
    private string launcherUpdateActionText = "";

    [ObservableProperty]
    private string trayNotificationText = "";

    [ObservableProperty]
    private string trayOpenText = "";

    [ObservableProperty]
    private string trayQuitText = "";

    [ObservableProperty]
    private string websiteTooltipText = "";

    [ObservableProperty]
    private string discordTooltipText = "";

    [ObservableProperty]
    private string savedAccountsTooltipText = "";

    /// <summary>
    /// Edited through BrowseClientFolder or directly. Its change hook updates the config and saves.
    /// </summary>
    [ObservableProperty]
    private string clientDirectorySetting = "";

    [ObservableProperty]
    private string allowMultipleClientsText = "";

    [ObservableProperty]
    private string minimizeToTrayText = "";

    /// <summary>
    /// Id of the chosen texture set. "1x" is treated as always included, and SaveCurrentSettings
    /// writes HdMode as true only for "2x".
    /// </summary>
    [ObservableProperty]
    private string textureResolutionSetting = "1x";

    [ObservableProperty]
    private string textureResolutionText = "";

    [ObservableProperty]
    private string cancelTextureDownloadText = "";

    /// <summary>
    /// Rows are built once from HdPackService.Resolutions and relabelled in place by
    /// RefreshTextureResolutions.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TextureResolutionOption> textureResolutions = new();

    /// <summary>
    /// Id of the pack being downloaded. RefreshTextureResolutions skips that row so its progress
    /// label is not overwritten.
    /// </summary>
    private string _textureDownloadId = "";

    [ObservableProperty]
    private string hdModeStatusText = "";

    [ObservableProperty]
    private string accountUseText = "";

    [ObservableProperty]
    private string accountCurrentText = "";

    [ObservableProperty]
    private string accountsPanelErrorText = "";

    /// <summary>
    /// Display name of the running stage, set by the commands and by mapped StatusChanged events.
    /// Discord presence compares it with translated stage names.
    /// </summary>
    [ObservableProperty]
    private string currentOperationText = "";

    /// <summary>
    /// Invite link from the config, replaced by a server link when ApplyRemoteClientConfig accepts
    /// one.
    /// </summary>
    [ObservableProperty]
    private string discordUrl = "";

    /// <summary>
    /// Account name as it was when the editor loaded it. AddOrUpdateAccount and ModifyAccount use
    /// it as the source of a rename.
    /// </summary>
    private string _selectedAccountOriginalUsername = "";
    /// <summary>
    /// Key and argument of the client language status, kept so ApplyLocalization can retranslate
    /// it.
    /// </summary>
    private string _clientLanguageStatusKey = "";
    private string _clientLanguageStatusArgument = "";
    /// <summary>
    /// Last accounts-panel error and the credentials that caused it. IsSameAccountsPanelError uses
    /// them to skip re-submitting the same rejected pair.
    /// </summary>
    private string _accountsPanelErrorKey = "";
    private string _lastAccountsPanelErrorUsername = "";
    private string _lastAccountsPanelErrorPassword = "";
    /// <summary>
    /// Account of the current session; empty means there is no session. Play,
    /// IsPlayBlockedByOpenClient and OnLauncherSessionLost read it.
    /// </summary>
    private string _sessionInfoUsername = "";
    private string _sessionPassword = "";
    /// <summary>
    /// Client version published remotely. It stays empty until the manifest or a check supplies
    /// one, and no update is flagged while it is empty.
    /// </summary>
    private string _remoteClientVersion = "";
    /// <summary>
    /// Key chosen by UpdatePrimaryAction and dispatched by ExecutePrimaryAction: "login",
    /// "install", "update", "play", "maintenance", "launcher-update-now" or "launcher-check-retry".
    /// </summary>
    private string _primaryActionKind = "login";
    /// <summary>
    /// Error message of the last failed API health check. The value "api_unreachable" gets a
    /// translated text.
    /// </summary>
    private string _apiStatusError = "";
    /// <summary>
    /// One-slot gate. TryBeginClientMaintenanceAsync takes it without waiting, so a second request
    /// is dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _clientMaintenanceGate = new(1, 1);
    /// <summary>
    /// Website link accepted from the server. It is empty when there is none or when it equals the
    /// configured one.
    /// </summary>
    private string _websiteUrlFromServer = "";

    [ObservableProperty]
    private string connectionModeText = "";

    /// <summary>
    /// Labels of the three connection modes, rebuilt on each language change.
    /// </summary>
    [ObservableProperty]
    private string[] connectionModes = Array.Empty<string>();

    /// <summary>
    /// Per-second samples of download rate and install rate, trimmed to EchantillonsMax entries.
    /// </summary>
    private readonly List<(double, double)> _debits = new();

    /// <summary>
    /// Bars redrawn from _debits on each sample.
    /// </summary>
    public ObservableCollection<DebitEchantillon> DebitBarres { get; } = new();

    /// <summary>
    /// Points of the install-rate line in graph coordinates, replaced by a new list on each sample.
    /// </summary>
    [ObservableProperty]
    private AvaloniaList<Point> debitLigneInstallation = new();

    /// <summary>
    /// Sliding window of (tick count in ms, downloaded bytes, install percent) with at most
    /// FenetreRestant entries. TransferRemainingText reads it.
    /// </summary>
    private readonly Queue<(long, long, double)> _fenetre = new();

    /// <summary>
    /// Order matters here. User settings are applied to the config before any service is built,
    /// _state is loaded before LoadSettings writes the language into it, and the background tasks
    /// start only after the UI state is complete.
    /// </summary>
    public MainWindowViewModel()
    {
        _config = LauncherConfig.Load();
        _logs = new LauncherLogService(_config);
        _logs.Launcher("START");
        _userSettingsService = new LauncherUserSettingsService(_config);
        var userSettings = _userSettingsService.Load(_config);
        _userSettingsService.ApplyToConfig(userSettings, _config);
        LogNetworkConfiguration();

        _authService = new AuthService(_config, _logs, null, null, null);
        _gameLauncher = new GameLauncher(_config);
        _clientProcessManager = new ClientProcessManager(_gameLauncher, _config);
        _clientUpdateService = new ClientUpdateService(_config);
        _launcherSelfUpdateService = LauncherSelfUpdaterFactory.Create(_config);
        _clientStatusService = new ClientStatusService(_gameLauncher);
        _launcherHealthService = new LauncherHealthService(_config);
        _worldStatusService = new WorldStatusService(_config);
        _maintenanceService = new MaintenanceService();
        _localizationService = new LauncherLocalizationService();
        _clientLanguageService = new ClientLanguageService(_config);
        _accountStorage = new AccountStorageService(_config);
        _discordPresence = new DiscordRichPresenceService(_config, _logs);
        _zaapProxy = new ZaapProxy(_config, _logs);
        _clientWarmup = new ClientWarmupService(_logs);
        _zaapLocal = new ZaapLocalServer(_logs);
        _launcherSessions = new LauncherSessionService(_authService, _logs);
        // The handler is attached before Start, so a session loss reported on the first timer tick
        // reaches it.
        _launcherSessions.SessionLost += OnLauncherSessionLost;
        _launcherSessions.Start();
        _clientConnectionConfig = new ClientConnectionConfigService(_logs);
        // The responder receives BuildClientConfigDocument as a delegate, not a finished document.
        _clientConfigResponder = new LocalClientConfigResponder(BuildClientConfigDocument, _logs, 18080);

        _gameLauncher.ClientExited += OnOwnedClientExited;
        _gameLauncher.ClientExitedEarly += OnOwnedClientExitedEarly;
        // These providers read _state lazily with a null check, because _state is only assigned
        // further down.
        _gameLauncher.ClientLanguageProvider = () => _state?.ClientLanguage;
        _authService.LanguageProvider = () => _state?.ClientLanguage;

        // The pack service resolves the client directory on each call, so a later directory change
        // also applies to it.
        _hdPackService = new HdPackService(
            _config,
            () => _gameLauncher.ResolveClientDirectory(),
            text => _logs.Download(text));

        // Formats launch log lines for the game launcher. For the summary line, the third argument
        // is a launch flag turned into a texture name: "--hdReady" gives the 2x name, "--4kReady"
        // the 4x name, and anything else the 1x name.
        _gameLauncher.ReadableLogProvider = (key, args) =>
        {
            if (key != "launchlog.summary")
                return string.Format(T(key), args);

            var format = T(key);
            var resolution = (args[2] as string) switch
            {
                "--hdReady" => "2x",
                "--4kReady" => "4x",
                _ => "1x"
            };
            return string.Format(format, args[0], args[1], TextureName(resolution));
        };

        _gameLauncher.ConnectionModeProvider = () => ConnectionModeIndex;
        // Returns the argument of the selected set only when that pack is installed; otherwise it
        // returns null.
        _gameLauncher.TextureArgumentProvider = () =>
            _hdPackService.IsInstalled(TextureResolutionSetting)
                ? HdPackService.ArgumentOf(TextureResolutionSetting)
                : null;

        DiscordUrl = _config.DiscordInviteUrl;
        _discordPresence.Initialize();
        // Update events are wired before the startup flow can raise them.
        WireUpdateEvents();

        _state = _accountStorage.Load();
        LoadSettings(userSettings);
        // Loading the languages assigns SelectedLauncherLanguage, whose hook saves and
        // retranslates.
        LoadLauncherLanguages();
        ApplyLocalization();
        ApplyGlobalLanguageToClientIfAvailable();
        LoadMaintenanceStatus();
        RefreshClientStatus();
        ApiStatusText = T("api.status.checking");
        ReloadAccounts(PickStartupUsername());
        UpdatePrimaryAction();
        // Fills the form from the selected account, so auto-login and Login have credentials.
        if (SelectedAccount != null)
            LoadSelectedAccount();

        // Both tasks run in the background; the constructor does not wait for them.
        _ = CheckApiStatusAsync();
        _ = RunStartupUpdateFlowAsync();
    }

    /// <summary>
    /// Writes the environment, each network endpoint and each path to the launcher log at startup.
    /// </summary>
    private void LogNetworkConfiguration()
    {
        _logs.Launcher(
            "ENVIRONMENT=" + (_config.IsLocalEnvironment ? "LOCAL" : "PRODUCTION"));
        _logs.Launcher("NETWORK ApiBaseUrl=" + _config.ApiBaseUrl);
        _logs.Launcher("NETWORK AuthLoginUrl=" + _config.Network.AuthLoginUrl);
        _logs.Launcher("NETWORK AuthServerHost=" + _config.Network.AuthServerHost);
        _logs.Launcher("NETWORK AuthServerPort=" + _config.Network.AuthServerPort);
        _logs.Launcher("NETWORK ZaapHost=" + _config.Network.ZaapHost);
        _logs.Launcher("NETWORK ZaapPort=" + _config.Network.ZaapPort);
        _logs.Launcher("NETWORK LocalServerPort=" + _config.Network.LocalServerPort);
        _logs.Launcher("NETWORK EnableSelfUpdate=" + _config.Update.EnableSelfUpdate);
        _logs.Launcher("NETWORK ZaapLaunchTemplate=" + _config.Network.ZaapLaunchTemplate);
        _logs.Launcher("PATH InstallRoot=" + _config.Paths.InstallRoot);
        _logs.Launcher("PATH ClientRoot=" + _config.Paths.ClientRoot);
        _logs.Launcher("PATH ClientAppPath=" + _config.Paths.ClientAppPath);
        _logs.Launcher("PATH VersionInfoPath=" + _config.Paths.VersionInfoPath);
        _logs.Launcher("PATH DofusExePath=" + _config.Paths.DofusExePath);
        _logs.Launcher("PATH CachePath=" + _config.Paths.CachePath);
        _logs.Launcher("PATH LogsPath=" + _config.Paths.LogsPath);
        _logs.Launcher("PATH UpdatesPath=" + _config.Paths.UpdatesPath);
    }

    /// <summary>
    /// Maps a failure kind to the login screen text. A rate limit includes the wait in minutes, and
    /// any other kind gives the generic unavailable text.
    /// </summary>
    private string GetLoginErrorText(LoginResult result)
    {
        return result.FailureKind switch
        {
            LoginFailureKind.MissingCredentials => T("login.error.missingCredentials"),
            LoginFailureKind.InvalidCredentials => T("login.error.invalidCredentials"),
            LoginFailureKind.Banned => T("login.error.banned"),
            LoginFailureKind.LauncherRejected => T("login.error.launcherRejected"),
            LoginFailureKind.AccountNotActivated => T("login.error.notActivated"),
            LoginFailureKind.PayloadTooLarge => T("login.error.payloadTooLarge"),
            LoginFailureKind.RateLimited => FormatRateLimitText(result.RetryAfter),
            _ => T("login.error.unavailable")
        };
    }

    /// <summary>
    /// Same mapping for the account editor, except that unknown kinds fall back to "invalid
    /// credentials" instead of "unavailable". Unavailable is mapped explicitly.
    /// </summary>
    private string GetAccountLoginErrorKey(LoginResult result)
    {
        return result.FailureKind switch
        {
            LoginFailureKind.MissingCredentials => "account.missingCredentials",
            LoginFailureKind.Banned => "account.banned",
            LoginFailureKind.LauncherRejected => "account.launcherRejected",
            LoginFailureKind.AccountNotActivated => "account.notActivated",
            LoginFailureKind.PayloadTooLarge => "account.payloadTooLarge",
            LoginFailureKind.RateLimited => "account.rateLimited",
            LoginFailureKind.Unavailable => "account.serverUnavailable",
            _ => "account.invalidCredentials"
        };
    }

    private string FormatRateLimitText(TimeSpan? retryAfter = null)
    {
        // Without an explicit delay, the time left until the stored deadline is used.
        var delay = retryAfter ?? _loginRateLimitUntilUtc - DateTime.UtcNow;
        // Minutes are rounded up and never go below one: 61 s gives 2, and 0 or a past deadline
        // gives 1.
        var minutes = Math.Max(1, (int)Math.Ceiling(Math.Max(0, delay.TotalSeconds) / 60d));
        return string.Format(T("login.error.rateLimited"), minutes);
    }

    private void ApplyLoginFailure(LoginResult result)
    {
        // A rate limit starts or extends the lockout instead of showing a plain error;
        // BeginLoginRateLimit sets Status itself.
        if (result.FailureKind == LoginFailureKind.RateLimited)
        {
            BeginLoginRateLimit(result.RetryAfter ?? TimeSpan.FromMinutes(5));
            return;
        }

        Status = GetLoginErrorText(result);
    }

    private void BeginLoginRateLimit(TimeSpan retryAfter)
    {
        // A zero or negative delay is replaced by five minutes.
        if (retryAfter <= TimeSpan.Zero) retryAfter = TimeSpan.FromMinutes(5);

        var until = DateTime.UtcNow + retryAfter;
        // A deadline no later than the running one keeps the current countdown and only refreshes
        // the text.
        if (IsLoginRateLimited && until <= _loginRateLimitUntilUtc)
        {
            Status = FormatRateLimitText();
            return;
        }

        _loginRateLimitUntilUtc = until;
        // The previous countdown is cancelled before the new one starts, so only one loop updates
        // Status.
        _loginRateLimitCts?.Cancel();
        _loginRateLimitCts?.Dispose();
        _loginRateLimitCts = new CancellationTokenSource();
        IsLoginRateLimited = true;
        Status = FormatRateLimitText();
        _ = RunLoginRateLimitCountdownAsync(until, _loginRateLimitCts.Token);
    }

    /// <summary>
    /// Loops on a 1 s delay and refreshes the text on the UI thread while this countdown is still
    /// the current one. At the end it lifts the lockout and restores the ready or connected text.
    /// </summary>
    private async Task RunLoginRateLimitCountdownAsync(
        DateTime expectedUntilUtc,
        CancellationToken cancellationToken)
    {
        try
        {
            while (DateTime.UtcNow < expectedUntilUtc)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (IsLoginRateLimited && _loginRateLimitUntilUtc == expectedUntilUtc)
                        Status = FormatRateLimitText();
                });
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A newer lockout has replaced this one, so it is left in place.
                if (_loginRateLimitUntilUtc != expectedUntilUtc) return;
                IsLoginRateLimited = false;
                Status = CanPlay ? T("status.connected") : T("status.ready");
            });
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Check, cache clearing and install need a logged-in user, an installed client and no running
    /// operation.
    /// </summary>
    private bool CanRunUpdateCommand()
        => CanPlay && !IsUpdateBusy && !IsLoginInProgress
           && IsClientInstalled && !_isClientMaintenanceInProgress;

    /// <summary>
    /// Repair is also allowed when the install is only repairable.
    /// </summary>
    private bool CanRepairClient()
        => CanPlay && !IsUpdateBusy && !IsLoginInProgress
           && (IsClientInstalled || IsClientRepairable) && !_isClientMaintenanceInProgress;

    /// <summary>
    /// The rate limit blocks the main button only while the button is in login mode.
    /// </summary>
    private bool CanRunPrimaryAction()
        => !IsUpdateBusy && !IsLoginInProgress && !IsLaunchingGame
           && (_primaryActionKind != "login" || !IsLoginRateLimited);

    private bool CanRunLogin()
        => !IsUpdateBusy && !IsLoginInProgress && !IsLoginRateLimited;

    /// <summary>
    /// Each handler posts to the UI thread, since the service raises these events from its worker.
    /// </summary>
    private void WireUpdateEvents()
    {
        _clientUpdateService.StatusChanged += text => Dispatcher.UIThread.Post(() =>
        {
            // The raw stage word is kept for the watchdog, which allows a longer idle time outside
            // the download stage.
            _etapeMiseAJourBrute = text;
            var displayText = MapUpdateOperationText(text);
            UpdateStatus = displayText;
            CurrentOperationText = displayText;
        });

        _clientUpdateService.ProgressChanged += value => Dispatcher.UIThread.Post(() =>
            Progress = Math.Clamp(value, 0, 100));

        _clientUpdateService.StageProgressChanged += value => Dispatcher.UIThread.Post(() =>
            StageProgress = Math.Clamp(value, 0, 100));

        _clientUpdateService.DetailsChanged += text => Dispatcher.UIThread.Post(() =>
            UpdateDetails = MapUpdateDetailsText(text));

        WireTransfer();

        // Byte totals do not replace details that contain "ETA", so the richer text from
        // DetailsChanged stays. For example, 52428800 of 209715200 bytes gives "50,0 Mo / 200 Mo"
        // in French.
        _clientUpdateService.BytesProgressChanged += (current, total) => Dispatcher.UIThread.Post(() =>
        {
            if (!string.IsNullOrWhiteSpace(UpdateDetails)
                && UpdateDetails.Contains("ETA", StringComparison.OrdinalIgnoreCase))
                return;
            UpdateDetails = total > 0
                ? Taille(current) + " / " + Taille(total)
                : Taille(current);
        });
    }

    // Etapes exposees a l'utilisateur. Les messages internes ne montrent que l'etape generale.
    private string MapUpdateOperationText(string status)
    {
        // Checks run in order and the first match wins. "VERIFICATION FINALE" gives final
        // verification rather than plain verification, and "MISE A JOUR TERMINEE" gives the done
        // text because "TERMINEE" is tested before "MISE". Unknown words give the installation
        // stage.
        if (status.Contains("FINALE", StringComparison.OrdinalIgnoreCase))
            return T("update.stage.finalVerification");
        if (status.Contains("FINALISATION", StringComparison.OrdinalIgnoreCase))
            return T("update.stage.finalization");
        if (status.Contains("NETTOYAGE", StringComparison.OrdinalIgnoreCase))
            return T("update.stage.cleanup");
        if (status.Contains("TERMINEE", StringComparison.OrdinalIgnoreCase))
            return T("update.install.done");
        if (status.Contains("FUSION", StringComparison.OrdinalIgnoreCase))
            return T("update.stage.extraction");
        if (status.Contains("TELECHARGEMENT", StringComparison.OrdinalIgnoreCase))
            return T("update.stage.download");
        if (status.Contains("EXTRACTION", StringComparison.OrdinalIgnoreCase))
            return T("update.stage.extraction");
        if (status.Contains("VERIFICATION", StringComparison.OrdinalIgnoreCase)
            || status.Contains("SHA", StringComparison.OrdinalIgnoreCase))
            return T("update.stage.verification");
        if (status.Contains("REPARATION", StringComparison.OrdinalIgnoreCase))
            return T("update.stage.repair");
        if (status.Contains("MISE", StringComparison.OrdinalIgnoreCase))
            return T("update.stage.update");

        return T("update.stage.installation");
    }

    private string DetailEspaceDisque(UpdateException ex)
    {
        // Reads byte counts from the exception detail. For example, "required=5368709120
        // free=1073741824" gives "5,0 Go" and "1,0 Go" in French. The result is empty when either
        // value is absent.
        var required = System.Text.RegularExpressions.Regex.Match(ex.Detail, "required=(\\d+)");
        var free = System.Text.RegularExpressions.Regex.Match(ex.Detail, "free=(\\d+)");
        return required.Success && free.Success
            ? string.Format(T("update.error.diskDetail"), Taille(long.Parse(required.Groups[1].Value)), Taille(long.Parse(free.Groups[1].Value)))
            : "";
    }

    private string MapUpdateDetailsText(string details)
    {
        // Replaces a known leading stage word with its translation and keeps the rest, so
        // "Telechargement 3/10" becomes the translated download word plus " 3/10". The first
        // matching prefix wins, and other text is returned as it is.
        foreach (var prefix in new[]
        {
            ("Verification ", T("update.detail.verification") + " "),
            ("Reparation ", T("update.detail.repair") + " "),
            ("Extraction ", T("update.detail.extraction") + " "),
            ("Telechargement ", T("update.detail.download") + " "),
            ("Preparation ", T("update.detail.preparation") + " "),
            ("Finalisation ", T("update.detail.finalization") + " ")
        })
        {
            if (details.StartsWith(prefix.Item1, StringComparison.OrdinalIgnoreCase))
                return prefix.Item2 + details[prefix.Item1.Length..];
        }
        return details;
    }

    private string TextureName(string id) => T("settings.textures.name." + id);
    /// <summary>
    /// Label of a texture row: name, size and state.
    /// </summary>
    private string TextureLabel(string id, string? state = null)
    {
        var service = _hdPackService;
        // The 1x set is always labelled as included, with no size.
        if (id == "1x" || service == null) return TextureName(id) + " · " + T("settings.textures.state.included");
        // A pack that is not installed is "missing" when the service is configured and the server
        // list is either not loaded yet or contains the id; otherwise it is "unavailable".
        state ??= service.IsInstalled(id) ? T("settings.textures.state.installed")
            : service.IsConfigured && _texturesOnServer?.ContainsKey(id) != false ? T("settings.textures.state.missing")
            : T("settings.textures.state.unavailable");
        // The size is shown in GiB with one decimal, using the current culture's decimal sign;
        // 3221225472 bytes gives 3.0.
        return TextureName(id) + " · " + string.Format(T("settings.textures.size"), (service.SizeOf(id) / 1073741824d).ToString("0.0")) + " · " + state;
    }

    private void RefreshTextureResolutions()
    {
        if (_hdPackService == null) return;
        // The flag stays set for the whole refresh, so the selection assignment below does not
        // start an install through OnSelectedTextureResolutionChanged.
        _settingTextureSelection = true;
        try
        {
            if (TextureResolutions.Count == 0)
                TextureResolutions = new(HdPackService.Resolutions.Select(id => new TextureResolutionOption { Id = id }));
            // The row being downloaded keeps its progress label while IsHdModeBusy is true.
            foreach (var row in TextureResolutions)
                if (!IsHdModeBusy || row.Id != _textureDownloadId)
                    row.Label = TextureLabel(row.Id);
            // Falls back to the first row when the saved id has no row.
            SelectedTextureResolution = TextureResolutions.FirstOrDefault(x => x.Id == TextureResolutionSetting) ?? TextureResolutions.FirstOrDefault();
        }
        finally { _settingTextureSelection = false; }
    }

    /// <summary>
    /// Fetches the server's file-size list, limited to 20 seconds; it is not fetched again once a
    /// list is cached.
    /// </summary>
    private async Task RefreshTexturesOnServerAsync()
    {
        var service = _hdPackService;
        if (service == null || !service.IsConfigured) return;
        try
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Runs on the thread pool, so the UI thread does not wait for the listing.
            _texturesOnServer = await Task.Run(() => service.LoadAvailableAsync(limit.Token));
        }
        catch (Exception ex)
        {
            // On failure an empty list is cached. This labels every uninstalled HD pack as
            // "unavailable" and stops ApplyLocalization from fetching again.
            _texturesOnServer = new Dictionary<string, long>();
            _logs.Download("HD-PACK list failed " + ex.GetType().Name + " " + ex.Message);
        }
        // Rows are relabelled only when no download is running, which keeps progress labels
        // intact.
        if (!IsHdModeBusy) RefreshTextureResolutions();
    }

    /// <summary>
    /// Saves the chosen id, logs it, announces the switch and relabels the rows.
    /// </summary>
    private void ApplyTextureResolution(string id)
    {
        TextureResolutionSetting = id;
        SaveCurrentSettings();
        _logs.Launcher("SETTINGS textureResolution=" + id);
        HdModeStatusText = string.Format(T("settings.textures.switched"), TextureName(id));
        RefreshTextureResolutions();
    }

    [RelayCommand] private void CancelTextureDownload() => _hdPackCancellation?.Cancel();
    /// <summary>
    /// Turns a pack error into a message. The network output tells whether the error is worth
    /// retrying: it is set for manifest HTTP errors, and for stalls or for I/O, HTTP and socket
    /// errors only when the pack comes from a remote source.
    /// </summary>
    private string TextureErrorText(Exception ex, bool remote, out bool network)
    {
        network = false; var error = ex.Message ?? "";
        // Named service errors are checked first, before the exception is wrapped into an
        // UpdateException.
        if (error is "hd_pack_unavailable" or "hd_pack_manifest_missing" or "hd_pack_not_configured") return T("settings.textures.unavailable");
        if (error == "hd_pack_file_corrupt") return T("settings.textures.corrupt");
        if (error.StartsWith("hd_pack_manifest_http_", StringComparison.Ordinal)) { network = true; return T("settings.textures.network"); }
        var update = UpdateException.Wrap(ex);
        switch (update.Kind)
        {
            case UpdateErrorKind.InsufficientDiskSpace:
                // The detail holds the bytes needed: 536870912 gives 0.5, and very small values
                // still show at least 0.1 GiB.
                return long.TryParse(update.Detail, out var need) && need > 0
                    ? string.Format(T("settings.textures.diskFullNeed"), Math.Max(.1, need / 1073741824d).ToString("0.0"))
                    : T("settings.textures.diskFull");
            case UpdateErrorKind.VerificationFailed: return T("settings.textures.corrupt");
            case UpdateErrorKind.FileLocked or UpdateErrorKind.AntivirusBlocked:
                return T("settings.textures.locked");
            case UpdateErrorKind.NetworkStalled or UpdateErrorKind.ObjectUnavailable:
                network = remote; return remote ? T("settings.textures.network") : T("settings.textures.unexpected");
            default:
                // Other errors with a pack code show that code inside the message.
                if (error.StartsWith("hd_pack_", StringComparison.Ordinal)) return string.Format(T("settings.textures.failed"), error);
                if (remote && ex is IOException or HttpRequestException or System.Net.Sockets.SocketException) { network = true; return T("settings.textures.network"); }
                return T("settings.textures.unexpected");
        }
    }

    /// <summary>
    /// Installs one texture pack with progress, up to three network retries and cancellation. The
    /// selected set switches only after success.
    /// </summary>
    private async Task InstallTexturePackAsync(string id)
    {
        var service = _hdPackService;
        // Refuses to start during another pack operation or while a game client runs; the latter
        // gets its own message.
        if (service == null || IsHdModeBusy) return;
        if (!service.IsConfigured) { HdModeStatusText = T("settings.textures.unavailable"); return; }
        if (_gameLauncher.IsAnyClientRunning) { HdModeStatusText = T("settings.textures.clientRunning"); return; }
        // The busy state and the row id are set before any await, so re-entrant selections see the
        // running operation.
        _textureDownloadId = id; IsHdModeBusy = true; HdModeProgress = 0;
        HdModeStatusText = T("settings.textures.starting");
        _hdPackCancellation = new CancellationTokenSource(); var row = TextureResolutions.FirstOrDefault(x => x.Id == id);
        // Progress<T> posts its callbacks to the context where it was created, here the UI thread,
        // so the bindings are updated there.
        var progress = new Progress<HdPackService.Progress>(p =>
        {
            // Les callbacks de verification peuvent arriver après la fin; un statut HD-Pack obsolète
            // ne doit pas annoncer une mise à jour bloquée alors que l'installation est déjà terminée.
            if (!IsHdModeBusy) return;
            // For example, 1 GiB done out of 4 GiB gives 25, and an unknown total gives 0.
            HdModeProgress = p.TotalBytes > 0 ? Math.Clamp(p.DoneBytes * 100d / p.TotalBytes, 0, 100) : 0;
            HdModeStatusText = string.Format(T("settings.textures.progress"), TextureName(id), HdModeProgress.ToString("0.0"),
                (p.DoneBytes / 1073741824d).ToString("0.00"), (p.TotalBytes / 1073741824d).ToString("0.00"), p.DoneFiles, p.TotalFiles);
            if (row != null) row.Label = TextureLabel(id, string.Format(T("settings.textures.state.downloading"), HdModeProgress.ToString("0")));
        });
        bool installed = false;
        try
        {
            // The same token covers every try and every pause. Attempt 0 is the first try and
            // attempts 1 to 3 are retries, so there are at most four tries with a 10 s pause
            // between them; the message counts the retries out of three.
            var cancel = _hdPackCancellation.Token;
            // Réseau temporaire: jusqu'à 3 nouvelles tentatives; les temps
            // d'attente sont annoncés pour éviter l'impression de client figé.
            for (var attempt = 0; ; attempt++)
            {
                // Success sets the progress to 100% and leaves the loop.
                try { await Task.Run(() => service.InstallAsync(id, progress, cancel), cancel); HdModeProgress = 100; installed = true; break; }
                catch (OperationCanceledException) { HdModeStatusText = T("settings.textures.paused"); break; }
                catch (Exception ex)
                {
                    var message = TextureErrorText(ex, service.IsRemote, out var network);
                    _logs.Download("HD-PACK failed pack=" + id + " attempt=" + (attempt + 1) + " network=" + network + " " + ex.GetType().Name + " " + ex.Message);
                    // A non-network error, or a failure on the fourth try, ends the loop with its
                    // message.
                    if (!network || attempt >= 3) { HdModeStatusText = message; break; }
                    HdModeStatusText = string.Format(T("settings.textures.retrying"), attempt + 1, 3);
                    // Cancelling during the pause also counts as paused.
                    try { await Task.Delay(TimeSpan.FromSeconds(10), cancel); }
                    catch (OperationCanceledException) { HdModeStatusText = T("settings.textures.paused"); break; }
                }
            }
        }
        finally
        {
            // Always resets the busy state and disposes the token, whatever the outcome.
            IsHdModeBusy = false; _textureDownloadId = "";
            _hdPackCancellation?.Dispose(); _hdPackCancellation = null;
        }
        // Success saves and switches to the new set; otherwise only the labels are refreshed.
        if (installed) ApplyTextureResolution(id);
        else RefreshTextureResolutions();
    }

    /// <summary>
    /// The user menu and the panels are blocked during updates and logins through CanRunUserAction.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void ToggleUserMenu() => IsUserMenuOpen = !IsUserMenuOpen;
    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void OpenAccountsPanel()
    {
        // Opening the accounts panel closes the other overlays and the editor, clears the old
        // error and reloads the accounts so the list matches storage.
        IsUserMenuOpen = false; IsLanguageMenuOpen = false; IsSettingsPanelOpen = false; IsAccountEditorOpen = false;
        AccountsPanelErrorText = ""; EnsureSingleAccountSelection(); ReloadAccounts(PickStartupUsername());
        IsAccountsPanelOpen = true;
    }
    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void OpenSettingsPanel()
    {
        // A second press on the settings button closes the panel, subject to the HD rule in
        // CloseOverlay.
        if (IsSettingsPanelOpen) { CloseOverlay(); return; }
        IsUserMenuOpen = false; IsLanguageMenuOpen = false; IsAccountsPanelOpen = false; IsSettingsPanelOpen = true;
    }
    [RelayCommand] private void CloseOverlay()
    {
        // The settings panel cannot be closed while a texture pack operation runs. The status
        // explains why, and nothing closes.
        if (IsSettingsPanelOpen && IsHdModeBusy) { HdModeStatusText = T("settings.textures.busyClose"); return; }
        IsUserMenuOpen = false; IsLanguageMenuOpen = false; IsAccountsPanelOpen = false; IsSettingsPanelOpen = false; IsAccountEditorOpen = false;
    }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void Disconnect()
    {
        // The account that stays current is the stored last-used one, else the selected one, else
        // the session account, else the typed name.
        var current = !string.IsNullOrWhiteSpace(_state.LastUsername) ? _state.LastUsername : SelectedAccount?.Username ?? (!string.IsNullOrWhiteSpace(_sessionInfoUsername) ? _sessionInfoUsername : Username.Trim());
        _accountStorage.SetCurrentAccount(_state, current);
        CloseOverlay(); _sessionInfoUsername = ""; _sessionPassword = ""; OnPropertyChanged(nameof(ConnectedAccountText)); OnPropertyChanged(nameof(UserMenuText));
        // Order matters: CanPlay = false resets Status through its hook and LoadSelectedAccount
        // then clears it, so the ready text is set last.
        CanPlay = false; ReloadAccounts(current); LoadSelectedAccount(); SessionInfo = T("status.noSession"); Status = T("status.ready");
    }
    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void ToggleLanguageMenu() => IsLanguageMenuOpen = !IsLanguageMenuOpen;
    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void SelectLauncherLanguage(string code)
    {
        // An unknown code leaves the language unchanged, but the menu still closes.
        var normalized = _localizationService.Normalize(code);
        var language = LauncherLanguages.FirstOrDefault(x => x.Code.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (language != null) SelectedLauncherLanguage = language;
        IsLanguageMenuOpen = false;
    }

    [RelayCommand] private void ShowCreateAccountInfo() => Status = T("login.createAccount.info");
    [RelayCommand] private void ShowForgotPasswordInfo() => Status = T("login.forgotPassword.info");
    [RelayCommand] private void OpenDiscord()
    {
        // Without an invite link the user gets a "soon" message instead of a browser.
        if (string.IsNullOrWhiteSpace(DiscordUrl)) Status = T("discord.soon");
        else OpenExternalLink(DiscordUrl);
    }
    [RelayCommand] private void OpenWebsite() => OpenExternalLink(WebsiteUrl);

    private void LoadLauncherLanguages()
    {
        LauncherLanguages = new ObservableCollection<LanguageOption>(_localizationService.GetSupportedLanguages());
        // An empty saved language becomes "fr", and the same code is used for both the launcher
        // and the client.
        var code = _localizationService.Normalize(string.IsNullOrWhiteSpace(_state.LauncherLanguage) ? "fr" : _state.LauncherLanguage);
        _state.LauncherLanguage = code;
        _state.ClientLanguage = code;
        // Assigning the selection runs its hook, which saves and retranslates. An unmatched code
        // selects the first language.
        SelectedLauncherLanguage = LauncherLanguages.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase)) ?? LauncherLanguages.FirstOrDefault();
    }

    private void LoadSettings(LauncherUserSettings settings)
    {
        _loadingSettings = true;
        try
        {
            // The directory comes from the game launcher's resolution, not straight from the saved
            // value.
            ClientDirectorySetting = _gameLauncher.ResolveClientDirectory();
            AutoLoginOnStartupSetting = settings.AutoLoginOnStartup;
            RememberPasswordsSetting = settings.RememberPasswords;
            MinimizeToTraySetting = settings.MinimizeToTray;
            // Stored modes outside 0..2 are clamped: 5 becomes 2 and -1 becomes 0.
            ConnectionModeIndex = Math.Clamp(settings.ConnectionMode, 0, 2);
            // A known stored resolution wins. Otherwise the HdMode flag maps to "2x", and its
            // absence to "1x".
            var textureResolution = HdPackService.IsKnown(settings.TextureResolution) ? settings.TextureResolution : settings.HdMode ? "2x" : "1x";
            // A resolution whose pack is not installed falls back to "1x".
            TextureResolutionSetting = _hdPackService == null || _hdPackService.IsInstalled(textureResolution) ? textureResolution : "1x";
            AllowMultipleClientsSetting = settings.AllowMultipleClients;
            if (!string.IsNullOrWhiteSpace(settings.Language))
            {
                var language = _localizationService.Normalize(settings.Language);
                _state.LauncherLanguage = language;
                _state.ClientLanguage = language;
                _accountStorage.Save(_state);
            }
        }
        finally
        {
            _loadingSettings = false;
        }
        // Applied here because the RememberPasswords hook was skipped while loading.
        if (!RememberPasswordsSetting) _accountStorage.ForgetAllPasswords(_state);
        RefreshTextureResolutions();
    }

    private void SaveCurrentSettings()
    {
        // Skipped during LoadSettings, so partly loaded values are never written.
        if (_loadingSettings) return;
        _userSettingsService.Save(new LauncherUserSettings
        {
            ClientDirectory = ClientDirectorySetting,
            Language = _state.LauncherLanguage,
            AutoLoginOnStartup = AutoLoginOnStartupSetting,
            RememberPasswords = RememberPasswordsSetting,
            MinimizeToTray = MinimizeToTraySetting,
            ConnectionMode = ConnectionModeIndex,
            HdMode = TextureResolutionSetting == "2x",
            TextureResolution = TextureResolutionSetting,
            AllowMultipleClients = AllowMultipleClientsSetting
        });
    }

    private void ApplyGlobalLanguageToClientIfAvailable()
    {
        // Falls back to the stored launcher language when nothing is selected. The normalized code
        // is saved as the client language before it is applied.
        var language = SelectedLauncherLanguage?.Code;
        if (string.IsNullOrWhiteSpace(language)) language = _state.LauncherLanguage;
        language = _localizationService.Normalize(language);
        _state.ClientLanguage = language;
        _accountStorage.Save(_state);
        try
        {
            // A missing client file or folder keeps the choice as pending. Other errors are logged
            // and reported as failed.
            _clientLanguageService.ApplyLanguage(language);
            var languageName = LauncherLanguages.FirstOrDefault(x => x.Code.Equals(language, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? language;
            SetClientLanguageStatus("client.language.applied", languageName);
        }
        catch (FileNotFoundException) { SetClientLanguageStatus("client.language.savedPending"); }
        catch (DirectoryNotFoundException) { SetClientLanguageStatus("client.language.savedPending"); }
        catch (Exception ex)
        {
            _logs.Launcher("CLIENT_LANGUAGE apply failed: " + ex);
            SetClientLanguageStatus("client.language.failed");
        }
    }

    /// <summary>
    /// Logs a failed shutdown and shows a generic message.
    /// </summary>
    public void SetShutdownError(Exception ex) { _logs.Launcher("SHUTDOWN failed: " + ex); Status = T("shutdown.failed"); }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))]
    private async Task BrowseClientFolder()
    {
        // Without a handler from the window there is nothing to open.
        if (BrowseClientFolderRequested == null)
            return;
        var selected = await BrowseClientFolderRequested(_gameLauncher.ResolveClientDirectory());
        // A cancelled or empty choice keeps the current folder.
        if (string.IsNullOrWhiteSpace(selected))
            return;
        // The assignment runs OnClientDirectorySettingChanged, which updates the config and saves.
        ClientDirectorySetting = selected;
    }

    private void ApplyLocalization()
    {
        // Before retranslating, records whether each of these texts still holds its default in any
        // of the three languages. Only defaults are replaced afterwards, so a custom message
        // survives a language change.
        var keepDefaultStatus = Status == "" || Status == _localizationService.Translate("fr", "status.ready") || Status == _localizationService.Translate("en", "status.ready") || Status == _localizationService.Translate("es", "status.ready");
        var keepDefaultSession = SessionInfo == "" || SessionInfo == _localizationService.Translate("fr", "status.noSession") || SessionInfo == _localizationService.Translate("en", "status.noSession") || SessionInfo == _localizationService.Translate("es", "status.noSession");
        var keepDefaultUpdateStatus = UpdateStatus == "" || UpdateStatus == _localizationService.Translate("fr", "status.updateIdle") || UpdateStatus == _localizationService.Translate("en", "status.updateIdle") || UpdateStatus == _localizationService.Translate("es", "status.updateIdle");
        AppSubtitleText = T("app.subtitle");
        LauncherLanguageText = T("settings.globalLanguage");
        AccountsSavedText = T("accounts.saved");
        AccountsDescriptionText = T("accounts.description");
        AddAccountText = T("account.add");
        AddSaveAccountText = T("account.addSave");
        ModifyAccountText = T("account.modify");
        DeleteAccountText = T("account.delete");
        ForgetPasswordText = T("account.forgetPassword");
        SetDefaultAccountText = T("account.default");
        SelectAccountText = T("account.select");
        SelectedAccountText = T("account.selected");
        SaveText = T("common.save");
        CancelText = T("common.cancel");
        LoginLabelText = T("login.label");
        LoginWatermarkText = T("login.watermark");
        PasswordLabelText = T("password.label");
        PasswordWatermarkText = T("password.watermark");
        PasswordToggleText = T("password.toggle");
        CreateAccountText = T("login.createAccount");
        ForgotPasswordText = T("login.forgotPassword");
        QuickLoginText = T("quickLogin");
        PlayText = T("play");
        ZaapTokenText = T("zaap.token");
        WelcomeTitleText = T("welcome.title");
        WelcomeSubtitleText = T("welcome.subtitle");
        AuthServerText = T("auth.server");
        ClientText = T("client");
        ZaapLocalText = T("zaap.local");
        LaunchModeText = T("launch.mode");
        CdnUpdateText = T("cdn.update");
        UpdateCheckText = T("update.check");
        UpdateRepairText = T("update.repair");
        UpdateInstallText = T("update.install");
        UpdateCancelText = T("update.cancel");
        ClientStatusTitleText = T("client.status.title");
        ApiStatusTitleText = T("api.status.title");
        MaintenanceTitleText = T("maintenance.title");
        ToolsTitleText = T("tools.title");
        OpenClientFolderText = T("tools.openClient");
        OpenLogsFolderText = T("tools.openLogs");
        LauncherVersionLabelText = T("tools.version");
        LaunchModeLabelText = T("tools.launchMode");
        SettingsTitleText = T("settings.title");
        ClientDirectoryLabelText = T("settings.clientDirectory");
        BrowseText = T("settings.browse");
        GlobalLanguageText = T("settings.globalLanguage");
        AutoLoginText = T("settings.autoLogin");
        RememberPasswordText = T("settings.rememberPassword");
        MinimizeToTrayText = T("settings.minimizeToTray");
        ConnectionModeText = T("settings.connectionMode");
        // The index is saved and restored around the replacement of ConnectionModes.
        // OnConnectionModeIndexChanged ignores negative values, so a temporary negative index is
        // not saved.
        var connectionMode = ConnectionModeIndex;
        ConnectionModes = new[] { T("settings.connectionMode.server"), T("settings.connectionMode.character"), T("settings.connectionMode.last") };
        ConnectionModeIndex = connectionMode;
        TextureResolutionText = T("settings.textures");
        CancelTextureDownloadText = T("settings.textures.cancel");
        RefreshTextureResolutions();
        // The server texture list is requested while none is cached. The call runs in the
        // background and relabels the rows itself.
        if (_texturesOnServer == null) RefreshTexturesOnServerAsync();
        AllowMultipleClientsText = T("settings.allowMultipleClients");
        AccountUseText = T("account.use");
        AccountCurrentText = T("account.current");
        ClientVersionLabelText = T("settings.clientVersion");
        RepairClientSettingsText = T("settings.repairClient");
        ClearCacheSettingsText = T("settings.clearCache");
        DiscordTooltipText = T("discord.tooltip");
        SavedAccountsTooltipText = T("accounts.saved.tooltip");
        ConnectedAsText = T("topbar.connectedAs");
        OnPropertyChanged(nameof(UserMenuText));
        ManageAccountsText = T("menu.manageAccounts");
        ErrorPanelTitleText = T("error.panel.title");
        ErrorPanelCloseText = T("error.panel.close");
        ErrorPanelLogsText = T("error.panel.logs");
        OnPropertyChanged(nameof(AccountsCountText));
        OnPropertyChanged(nameof(WorldStatusText));
        DisconnectText = T("menu.disconnect");
        CloseText = T("common.close");
        TrayNotificationText = T("tray.minimized");
        TrayOpenText = T("tray.open");
        TrayQuitText = T("tray.quit");
        WebsiteTooltipText = T("website.tooltip");
        LoginButtonText = IsLoginInProgress ? T("login.button.busy") : T("login.button");
        OnPropertyChanged(nameof(LoginStatusText));
        OnPropertyChanged(nameof(HasLoginStatusMessage));
        // A panel error is retranslated only when it came from a known key.
        if (HasAccountsPanelError && !string.IsNullOrWhiteSpace(_accountsPanelErrorKey)) AccountsPanelErrorText = T(_accountsPanelErrorKey);

        if (keepDefaultStatus) Status = T("status.ready");
        if (keepDefaultSession) SessionInfo = T("status.noSession");
        if (keepDefaultUpdateStatus) UpdateStatus = T("status.updateIdle");
        if (!string.IsNullOrWhiteSpace(_clientLanguageStatusKey)) ClientLanguageStatus = string.IsNullOrWhiteSpace(_clientLanguageStatusArgument) ? T(_clientLanguageStatusKey) : string.Format(T(_clientLanguageStatusKey), _clientLanguageStatusArgument);
        // An active session text is rebuilt with the stored name and login time.
        if (!string.IsNullOrWhiteSpace(_sessionInfoUsername)) SessionInfo = string.Format(T("status.sessionActive"), _sessionInfoUsername, _sessionInfoTime.ToString("HH:mm:ss"));
        RefreshApiStatusText();
        RefreshClientStatus();
        RefreshMaintenanceText();
        UpdatePrimaryAction();
    }

    /// <summary>
    /// Stores the key and the argument so the text can be rebuilt in another language.
    /// </summary>
    private void SetClientLanguageStatus(string key, string argument = "")
    {
        _clientLanguageStatusKey = key;
        _clientLanguageStatusArgument = argument;
        ClientLanguageStatus = string.IsNullOrWhiteSpace(argument) ? T(key) : string.Format(T(key), argument);
    }

    private void LoadMaintenanceStatus()
    {
        var status = _maintenanceService.GetStatus();
        IsMaintenance = status.IsMaintenance;
        MaintenanceMessage = status.MaintenanceMessage;
        RefreshMaintenanceText();
    }

    private void RefreshMaintenanceText()
    {
        // Fills in the "none" text only when there is no maintenance and no message; an existing
        // message is kept.
        if (!IsMaintenance && string.IsNullOrWhiteSpace(MaintenanceMessage))
            MaintenanceMessage = T("maintenance.none");
    }

    private async Task CheckApiStatusAsync()
    {
        // Runs once at startup with no timeout of its own, and the result is applied on the UI
        // thread.
        var health = await _launcherHealthService.CheckApiAsync(CancellationToken.None);
        Dispatcher.UIThread.Post(() =>
        {
            _logs.Launcher($"API health accessible={health.ApiAccessible} message={health.Message}");
            _apiStatusKnown = true;
            _apiStatusError = health.ApiAccessible ? "" : health.Message;
            IsApiAccessible = health.ApiAccessible;
            RefreshApiStatusText();
            UpdatePrimaryAction();
        });
    }

    private async Task RunStartupUpdateFlowAsync()
    {
        // Stays true on success. After a failure it holds whether an installed client version is
        // known.
        var mustContinueOffline = true;
        try
        {
            // The self-updater check runs first, so a required or mandatory update blocks the
            // launcher before the manifest is read.
            var selfUpdate = await _launcherSelfUpdateService.CheckAndPrepareAsync();
            if (selfUpdate.UpdateRequired || selfUpdate.Obligatoire)
                BloquerPourMiseAJourLauncher(selfUpdate.RemoteVersion, false);
            await RefreshLauncherManifestAsync();
        }
        catch (Exception ex)
        {
            // With an installed client version the launcher continues offline. Without one,
            // updates stay blocked and the main button becomes a retry.
            var offline = !string.IsNullOrWhiteSpace(_clientUpdateService.GetInstalledClientVersion());
            mustContinueOffline = offline;
            Dispatcher.UIThread.Post(() =>
            {
                _logs.Launcher("STARTUP remote check failed installedClient=" + offline + " error=" + ex.GetType().Name + " " + ex.Message);
                _launcherUpdateBlocked = !offline;
                Status = offline ? T("launcher.update.offline") : T("launcher.update.failed");
                UpdateStatus = offline ? T("launcher.update.offline") : T("launcher.update.blocked");
                IsPrimaryActionEnabled = offline;
                UpdatePrimaryAction();
            });
        }
        // The steps below run whether or not the checks above failed. Only world-status polling
        // depends on mustContinueOffline.
        if (_gameLauncher.ClientExists())
            _clientWarmup.Start(_gameLauncher.ResolveClientDirectory());
        if (mustContinueOffline)
            WatchWorldStatusAsync();
        if (_config.Cdn.ManifestCheckEnabled)
            RefreshLauncherManifestLoopAsync();
        // The proxy and auto-login start last, after every check.
        await StartZaapAndAutoLoginAsync();
    }

    // Met l'installation en attente : le lanceur mis à jour est appliqué et relancé par un utilitaire externe.
    private void BloquerPourMiseAJourLauncher(string versionPubliee, bool essayerMaintenant = false)
    {
        // A version already found not applicable on Linux is ignored. The version is stored at
        // once on the calling thread, with "?" standing in for a blank one, while the UI changes
        // are posted.
        if (versionPubliee.Trim() == _versionLauncherNonApplicable)
            return;
        _launcherVersionObligatoire = string.IsNullOrWhiteSpace(versionPubliee) ? "?" : versionPubliee.Trim();

        Dispatcher.UIThread.Post(() =>
        {
            _logs.Launcher("LAUNCHER UPDATE mandatory remote=" + _launcherVersionObligatoire + " local=" + LauncherSelfUpdaterBase.VersionLocale());
            _launcherUpdateBlocked = true;
            Status = string.Format(T("launcher.update.mandatory"), _launcherVersionObligatoire);
            UpdateStatus = Status;
            UpdatePrimaryAction();

            // Automatic updating runs only when asked for and nothing else is busy: no update
            // operation, no launch and no running client.
            if (essayerMaintenant && !_miseAJourAutoEnCours && !IsUpdateBusy && !IsLaunchingGame && !_gameLauncher.IsAnyClientRunning)
            {
                _miseAJourAutoEnCours = true;
                _logs.Launcher("LAUNCHER UPDATE automatic (no game running)");
                // The continuation resets the flag whatever the outcome of the task.
                _ = MettreAJourLauncherMaintenantAsync().ContinueWith(_ => _miseAJourAutoEnCours = false);
            }
        });
    }

    // Action du bouton « Mettre à jour » de la bannière : lancement immédiat de l'installation automatique, sans page web.
    private async Task MettreAJourLauncherMaintenantAsync()
    {
        // Ne jamais fermer le client sans l'accord du joueur : on demande confirmation.
        if (_gameLauncher.IsAnyClientRunning && !_fermetureDuJeuAcceptee)
        {
            // The panel texts are set before the panel opens. "Continue" comes back here through
            // ConfirmerMiseAJourLauncher with _fermetureDuJeuAcceptee set.
            ConfirmPanelTitleText = T("confirm.launcherUpdate.title");
            ConfirmPanelText = T("confirm.launcherUpdate.text");
            ConfirmPanelContinueText = T("confirm.launcherUpdate.continue");
            ConfirmPanelCancelText = T("confirm.launcherUpdate.cancel");
            IsConfirmPanelOpen = true;
            _logs.Launcher("LAUNCHER UPDATE asked while a game is running: confirmation shown");
            return;
        }

        // The acceptance is used only once: it is cleared at the start of each attempt that goes
        // ahead.
        _fermetureDuJeuAcceptee = false;
        try
        {
            IsPrimaryActionEnabled = false;
            Status = T("launcher.update.inProgress");
            // Checks again and prepares the package. The external updater starts only when an
            // update is still required.
            var resultat = await _launcherSelfUpdateService.CheckAndPrepareAsync();
            if (resultat.UpdateRequired && _launcherSelfUpdateService.LaunchExternalUpdater(resultat))
            {
                // Lancement externe prêt : le process actuel doit libérer ses fichiers (dont Miroro.exe).
                UpdateStatus = T("launcher.update.restart");
                try
                {
                    // Shutdown is limited to 20 seconds. A timeout or a failure is logged, and the
                    // process exits anyway so its files are released.
                    await ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(20));
                }
                catch (Exception ex)
                {
                    _logs.Launcher("LAUNCHER UPDATE shutdown before exit failed: " + ex.GetType().Name);
                }

                NotificationSysteme.Retirer();
                Environment.Exit(0);
                return;
            }

            // Reached when no update is needed or the updater did not start. The user is pointed
            // to the website along with the version.
            Status = string.Format(T("launcher.update.manual"), _launcherVersionObligatoire, _config.WebsiteUrl);
        }
        catch (Exception ex)
        {
            _logs.Launcher("LAUNCHER UPDATE manual click failed: " + ex.GetType().Name + " " + ex.Message);
            Status = string.Format(T("launcher.update.manual"), _launcherVersionObligatoire, _config.WebsiteUrl);
        }

        if (OperatingSystem.IsLinux())
        {
            // Linux lit le manifeste win : l'utilitaire Windows n'y remplace rien, le lanceur reste utilisable.
            _versionLauncherNonApplicable = _launcherVersionObligatoire;
            _launcherVersionObligatoire = null;
            _launcherUpdateBlocked = false;
        }

        UpdatePrimaryAction();
    }

    // Récupère la version du client + les liens du site depuis remote-version.json (joignable aussi
    // en maintenance) et applique le résultat. Échec silencieux : on garde la version déjà affichée.
    private async Task RefreshLauncherManifestAsync()
    {
        // Without a manifest check, the skip is logged once and nothing else changes.
        if (!_config.Cdn.ManifestCheckEnabled)
        {
            if (!_manifestCheckSkipLogged)
            {
                _manifestCheckSkipLogged = true;
                _logs.Launcher("CLIENT VERSION CHECK skipped: no update server for this build");
            }

            return;
        }

        try
        {
            var resultat = await _clientUpdateService.CheckQuietAsync();
            // The full client config is preferred. Otherwise a config holding only the version
            // from the check is applied.
            var information = _clientUpdateService.LastClientConfig ?? new RemoteClientInfo { ClientVersion = resultat.RemoteClientVersion };
            // Applied on the UI thread because it sets bound properties.
            await Dispatcher.UIThread.InvokeAsync(() => ApplyRemoteClientConfig(information));

            // Le manifeste doit exposer une version plus récente que le lanceur réellement en cours d'exécution.
            var versionLauncherPubliee = _clientUpdateService.LastManifest?.Launcher?.Version;
            // The launcher is blocked only when self-update is on and the published version is
            // newer than the running one.
            if (_config.Update.EnableSelfUpdate
                && !string.IsNullOrWhiteSpace(versionLauncherPubliee)
                && LauncherSelfUpdaterBase.IsRemoteVersionNewer(versionLauncherPubliee, LauncherSelfUpdaterBase.VersionLocale()))
            {
                BloquerPourMiseAJourLauncher(versionLauncherPubliee!);
            }
        }
        catch (Exception ex)
        {
            _logs.Launcher("CLIENT VERSION CHECK failed: " + ex);
        }
    }

    // Vérifie qu'une URL venue du serveur est bien un lien web http(s) avant de l'afficher/l'ouvrir.
    private static bool IsSafeExternalUrl(string? url)
    {
        return Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    // Applique la config reçue : version du client, liens (site / Discord) et état de maintenance.
    private void ApplyRemoteClientConfig(RemoteClientInfo config)
    {
        // Liens : seulement ceux fournis par le serveur (http(s)) ; sinon on garde la valeur de secours de la config locale.
        DiscordUrl = IsSafeExternalUrl(config.DiscordUrl) ? config.DiscordUrl!.Trim() : _config.DiscordInviteUrl;
        // The server's site link is kept only when it differs from the configured one. An equal or
        // invalid link is stored as empty, so WebsiteUrl falls back to the config.
        _websiteUrlFromServer = IsSafeExternalUrl(config.WebsiteUrl)
                                && !string.Equals(config.WebsiteUrl!.Trim(), _config.WebsiteUrl, StringComparison.Ordinal)
                                ? config.WebsiteUrl!.Trim()
                                : "";
        OnPropertyChanged(nameof(HasDiscordUrl));
        OnPropertyChanged(nameof(WebsiteUrl));
        OnPropertyChanged(nameof(HasWebsiteUrl));

        // The server decides maintenance. A blank message gets the translated "in progress" or
        // "none" text.
        IsMaintenance = config.Maintenance;
        MaintenanceMessage = string.IsNullOrWhiteSpace(config.MaintenanceMessage)
            ? T(config.Maintenance ? "maintenance.inProgress" : "maintenance.none")
            : config.MaintenanceMessage!.Trim();

        // Un lanceur obsolète n'est plus exécuté : la version publiée pilote l'état bloquant.
        _launcherUpdateBlocked = _launcherVersionObligatoire is not null;
        // The block line above clears a block that has no published version, such as one left by a
        // failed startup check. The remote version stored here lets RefreshClientStatus and
        // UpdatePrimaryAction flag an update.
        _remoteClientVersion = config.ClientVersion;
        RefreshMaintenanceText();
        RefreshClientStatus();
        UpdatePrimaryAction();
    }

    private void RefreshApiStatusText()
    {
        if (!_apiStatusKnown)
        {
            ApiStatusText = T("api.status.checking");
            return;
        }

        // "api_unreachable" is translated; any other error text is shown as received.
        ApiStatusText = IsApiAccessible
            ? T("api.status.accessible")
            : string.Format(T("api.status.inaccessible"), _apiStatusError == "api_unreachable" ? T("api.status.unreachable") : _apiStatusError);
    }

    private void RefreshClientStatus()
    {
        var status = _clientStatusService.GetStatus();
        ClientPathText = string.Format(T("client.status.path"), status.ClientDirectory);

        // L'état est qualifié à la lumière du manifeste : « Installé / À mettre à jour /
        // Installation incomplète / Non installé » au lieu de seulement existe / n'existe pas.
        var state = _clientUpdateService.DetectInstallationState();
        var installedVersion = _clientUpdateService.GetInstalledClientVersion();
        var installed = state == ClientInstallationState.Installed;
        ClientVersionText = string.IsNullOrWhiteSpace(installedVersion) ? T("settings.clientVersionUnavailable") : installedVersion!;
        IsClientInstalled = installed;
        IsClientRepairable = state is ClientInstallationState.Broken or ClientInstallationState.ManagedProfileRequired;
        _clientNeedsInstall = !installed;
        // An update is flagged only for an installed client with a known remote version, when
        // IsVersionOlder reports the installed one as older.
        _clientNeedsUpdate = installed
                             && !string.IsNullOrWhiteSpace(_remoteClientVersion)
                             && ClientUpdateService.IsVersionOlder(installedVersion, _remoteClientVersion);

        if (installed)
        {
            ClientInstalledText = T("client.status.installed");
            ClientStateText = T("client.status.installed");
        }
        else
        {
            // A missing install clears the repair flag, while an installed one keeps its current
            // value.
            _clientNeedsRepair = false;
            ClientInstalledText = T("client.status.notInstalled");
            ClientStateText = status.DirectoryExists
                ? T("client.status.missingExecutable")
                : string.Format(T("status.clientFolderMissing"), status.ClientDirectory);
        }
    }

    /// <summary>
    /// Recomputes the install flags, then picks the first matching case in this order: launcher
    /// update, launcher retry, maintenance, busy, install, update, login, play. It ends by sending
    /// one notification per new version and refreshing Discord presence.
    /// </summary>
    private void UpdatePrimaryAction()
    {
        var status = _clientStatusService.GetStatus();
        var clientState = _clientUpdateService.DetectInstallationState();
        var installedVersion = _clientUpdateService.GetInstalledClientVersion();
        var installed = clientState == ClientInstallationState.Installed;
        IsClientInstalled = installed;
        IsClientRepairable = clientState is ClientInstallationState.Broken or ClientInstallationState.ManagedProfileRequired;
        _clientNeedsInstall = !installed;
        _clientNeedsRepair = clientState == ClientInstallationState.Broken;
        _clientNeedsUpdate = installed
                             && !string.IsNullOrWhiteSpace(_remoteClientVersion)
                             && ClientUpdateService.IsVersionOlder(installedVersion, _remoteClientVersion);

        ClientInstalledText = installed ? T("client.status.installed") : T("client.status.notInstalled");
        // Qualification de l'emplacement : un dossier vide/partiel n'est pas une installation.
        ClientStateText = installed
            ? T("client.status.installed")
            : status.DirectoryExists
                ? T("client.status.missingExecutable")
                : string.Format(T("status.clientFolderMissing"), status.ClientDirectory);

        // Le launcher obsolète bloque tout : plus d'« Installer », « Mettre à jour » ou « Jouer »
        // tant qu'il n'est pas mis à jour (le bouton prend le relais, notification une seule fois)
        if (_launcherUpdateBlocked && _launcherVersionObligatoire is not null)
        {
            _primaryActionKind = "launcher-update-now";
            PrimaryActionText = T("primary.launcherUpdateNow");
            IsPrimaryActionEnabled = true;
        }
        else if (_launcherUpdateBlocked)
        {
            // Version publiée inconnue : le manifeste est encore injoignable, on propose de réessayer.
            _primaryActionKind = "launcher-check-retry";
            PrimaryActionText = T("primary.retryCheck");
            IsPrimaryActionEnabled = true;
        }
        // En maintenance, le lanceur reste ouvrable mais le bouton principal est neutralisé.
        else if (IsMaintenance)
        {
            _primaryActionKind = "maintenance";
            PrimaryActionText = T("primary.maintenance");
            IsPrimaryActionEnabled = false;
        }
        // Pendant une mise à jour / installation (ou l'authentification), le bouton reste neutre :
        // aucun état « Installer » / « Mettre à jour » affiché tant que l'opération n'est pas finie.
        // Le libellé de progression (en haut à droite) renseigne le joueur à la place.
        else if (IsUpdateBusy)
        {
            // While busy, the previous kind and text stay; only the button is disabled.
            IsPrimaryActionEnabled = false;
        }
        else if (!installed)
        {
            _primaryActionKind = "install";
            PrimaryActionText = T("primary.install");
            IsPrimaryActionEnabled = true;
        }
        else if (_clientNeedsUpdate)
        {
            _primaryActionKind = "update";
            PrimaryActionText = T("primary.update");
            IsPrimaryActionEnabled = true;
        }
        else if (!CanPlay)
        {
            _primaryActionKind = "login";
            PrimaryActionText = T("primary.login");
            IsPrimaryActionEnabled = false;
        }
        else
        {
            _primaryActionKind = "play";
            PrimaryActionText = T("primary.play");
            // Play is enabled only when no launch is running and no open client blocks it.
            IsPrimaryActionEnabled = !IsLaunchingGame && !IsPlayBlockedByOpenClient();
        }

        // The tooltip depends on the kind and on the running clients, so it is refreshed every
        // time.
        OnPropertyChanged(nameof(PrimaryActionTooltip));

        // A launcher update notification takes priority, and each launcher or client version is
        // announced once.
        if (_launcherUpdateBlocked
            && _launcherVersionObligatoire is not null
            && _versionLauncherNotifiee != _launcherVersionObligatoire)
        {
            _versionLauncherNotifiee = _launcherVersionObligatoire;
            MontrerNotification(T("notification.launcherUpdateAvailable"));
        }
        else if (_clientNeedsUpdate
            && !string.IsNullOrWhiteSpace(_remoteClientVersion)
            && _versionClientNotifiee != _remoteClientVersion)
        {
            _versionClientNotifiee = _remoteClientVersion;
            MontrerNotification(T("notification.updateAvailable"));
        }

        UpdateDiscordPresenceFromState();
    }

    // Affiche un message d'erreur au centre de la fenêtre
    // (le panneau est retiré de l'arbre visuel quand il est fermé : aucun espace laissé vide)
    private void OuvrirPanneauErreur(string? texte)
    {
        // Blank text opens nothing. The rest is posted, so callers on any thread can use it.
        if (string.IsNullOrWhiteSpace(texte))
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            ErrorPanelText = texte.Trim();
            IsErrorPanelOpen = true;
        });
    }

    // Message d'antivirus/pare-feu : explique quoi faire et propose l'ouverture d'exclusions
    private void OuvrirPanneauAntivirus(string? texte)
    {
        // If the directory cannot be resolved, an empty path is used inside the message.
        string? clientDirectory;
        try
        {
            clientDirectory = _gameLauncher.ResolveClientDirectory();
        }
        catch (Exception)
        {
            clientDirectory = "";
        }

        // The error text, a blank line, then the steps text formatted with the client directory.
        OuvrirPanneauErreur($"{texte}{Environment.NewLine}{Environment.NewLine}{string.Format(T("error.antivirusSteps"), clientDirectory)}");
    }

    // Dernière vérification juste avant d'ouvrir client.exe : indique si les fichiers critiques
    // du jeu sont toujours présents (ils peuvent avoir été supprimés par un antivirus).
    private async Task<bool> FichiersDuModPresentsAsync()
    {
        try
        {
            return await _clientUpdateService.CriticalFilesPresentAsync();
        }
        catch (Exception ex)
        {
            // Vérification impossible : on ne bloque pas pour ça, client.exe fera ses propres contrôles.
            _logs.Launcher("PLAY last look failed " + ex.GetType().Name + " " + ex.Message);
            return true;
        }
    }

    // Message d'erreur de mise à jour + les fichiers bloqués détaillés (un par ligne)
    private string TexteFichiersBloques(UpdateException ex)
    {
        // The key is built from the name of the error kind. Up to eight files are listed, so 11
        // files give eight lines plus a "3 more" line.
        var texte = T("update.error." + ex.Kind);
        if (ex.Files.Count == 0)
        {
            return texte;
        }

        var liste = string.Join(Environment.NewLine, ex.Files.Take(8).Select(f => "• " + f));
        if (ex.Files.Count > 8)
        {
            liste += Environment.NewLine + string.Format(T("update.blockedMore"), ex.Files.Count - 8);
        }

        return texte + Environment.NewLine + Environment.NewLine + T("update.blockedFiles") + Environment.NewLine + liste;
    }

    // ------------------------------------------------------------------
    // Panneaux personnalisés (remplacent les MessageBox / UAC)
    // ------------------------------------------------------------------
    [RelayCommand]
    private void FermerPanneauErreur()
    {
        IsErrorPanelOpen = false;
    }

    [RelayCommand]
    private async Task ConfirmerMiseAJourLauncher()
    {
        // Closes the panel and records consent before retrying the update, which then passes the
        // running-game check.
        IsConfirmPanelOpen = false;
        _fermetureDuJeuAcceptee = true;
        _logs.Launcher("LAUNCHER UPDATE confirmed by the player: the game will be closed");
        await MettreAJourLauncherMaintenantAsync();
    }

    [RelayCommand]
    private void AnnulerMiseAJourLauncher()
    {
        // Only closes the panel; the block and the button stay as they are.
        IsConfirmPanelOpen = false;
        _logs.Launcher("LAUNCHER UPDATE cancelled by the player (game kept open)");
    }

    [RelayCommand]
    private void OuvrirDossierJournaux()
    {
        try
        {
            // The logs folder is created if needed so the shell has something to open. Failures
            // are only logged.
            var dossier = _config.Paths.LogsPath;
            Directory.CreateDirectory(dossier);
            Process.Start(new ProcessStartInfo { FileName = dossier, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logs.Launcher("LOGS folder open failed " + ex.GetType().Name);
        }
    }

    // Notification système
    // pas d'alerte pendant les 60 premières secondes après le démarrage
    // (rafales d'événements Discord/Réseau au démarrage, toasts Windows obsolètes rejoués)
    private void MontrerNotification(string texte)
    {
        // For example, a notification 30 s after start is logged and dropped, while one at 61 s is
        // shown.
        if (DateTime.UtcNow - _debutNotifications < TimeSpan.FromSeconds(60))
        {
            _logs.Launcher("NOTIFY skipped at startup: " + texte);
            return;
        }

        NotificationSysteme.Montrer("Miroro", texte, _logs.Launcher);
    }

    private void UpdateDiscordPresenceFromState()
    {
        // The defaults describe the login screen. In order, a launch or running client, an update,
        // and a session override them.
        var state = T("discord.state.login");
        var details = T("discord.details.launcher");

        if (IsLaunchingGame || HasRunningClient)
        {
            state = T("discord.state.inGame");
            details = T("discord.details.inGame");
        }
        else if (IsUpdateBusy)
        {
            // The stage is found by comparing CurrentOperationText with translated texts, which
            // works because both use the same current language.
            state = CurrentOperationText == T("update.stage.repair")
                ? T("discord.state.repair")
                : CurrentOperationText == T("update.stage.installation")
                    ? T("discord.state.installation")
                    : T("discord.state.update");
        }
        else if (CanPlay)
        {
            state = T("discord.state.connected");
        }

        _discordPresence.SetState(state, details);
    }

    private bool CanRunUserAction()
    {
        return !IsUpdateBusy && !IsLoginInProgress;
    }

    private bool IsPlayBlockedByOpenClient()
    {
        // When only a single client is allowed, any running client blocks Play.
        if (!AllowMultipleClientsEffective)
        {
            return _gameLauncher.IsAnyClientRunning;
        }

        // Compte unique : on bloque si le compte sélectionné (ou celui de la session) a déjà un client ouvert
        var account = string.IsNullOrWhiteSpace(_sessionInfoUsername) ? Username.Trim() : _sessionInfoUsername;
        // The session account is checked first, else the typed name. A blank name never blocks.
        return !string.IsNullOrWhiteSpace(account) && _gameLauncher.IsAccountRunning(account);
    }

    public string? PrimaryActionTooltip
    {
        get
        {
            // A tooltip appears only in play mode, outside a launch, and only when a client blocks
            // Play.
            if (_primaryActionKind != "play" || IsLaunchingGame || !IsPlayBlockedByOpenClient())
            {
                return null;
            }

            return T("primary.clientAlreadyOpen");
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunPrimaryAction))]
    private async Task ExecutePrimaryAction()
    {
        // "install" and "update" both go to InstallClient, which reads _primaryActionKind again
        // for its labels. "login" and "maintenance" reach the default message.
        switch (_primaryActionKind)
        {
            case "install":
                await InstallClient();
                break;
            case "update":
                await InstallClient();
                break;
            case "play":
                await Play();
                break;
            case "launcher-update-now":
                await MettreAJourLauncherMaintenantAsync();
                break;
            case "launcher-check-retry":
                // The block is lifted before the flow runs again, so the button leaves its retry
                // state while it checks.
                _launcherUpdateBlocked = false;
                Status = T("status.checkingGameFiles");
                UpdatePrimaryAction();
                await RunStartupUpdateFlowAsync();
                break;
            default:
                Status = T("status.primaryUnavailable");
                break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))]
    private void OpenClientFolder()
    {
        var status = _clientStatusService.GetStatus();
        if (!Directory.Exists(status.ClientDirectory))
        {
            Status = string.Format(T("status.clientFolderMissing"), status.ClientDirectory);
            return;
        }

        OpenFolder(status.ClientDirectory, T("status.clientFolderOpened"));
    }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))]
    private void OpenLogsFolder()
    {
        var logsPath = _config.Paths.LogsPath;
        Directory.CreateDirectory(logsPath);
        OpenFolder(logsPath, T("status.logsFolderOpened"));
    }

    private void OpenFolder(string folder, string successStatus)
    {
        try
        {
            // With shell execution, the system opens the folder in its file manager.
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
            Status = successStatus;
        }
        catch (Exception)
        {
            Status = T("status.openFolderFailed");
        }
    }

    // Ouvre une URL dans le navigateur par défaut de l'utilisateur, puis laisse le launcher ouvert.
    // Plusieurs essais : Process.Start(UseShellExecute) échoue parfois (AV, session) alors que
    // l'utilisateur continue à utiliser le launcher, ce qui donnait l'impression que le lien ne marche pas.
    private void OpenExternalLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        url = url.Trim();

        // 1) méthode standard
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
            _logs.Launcher("LINK open ok " + url);
            return;
        }
        catch (Exception exShell)
        {
            _logs.Launcher("LINK open failed (shell) " + url + " errorType=" + exShell.GetType().Name + " " + exShell.Message);
        }

        // 2) repli Windows : explorer.exe ouvre l'URL dans le navigateur sans garder le lanceur bloqué
        try
        {
            // On Windows, explorer.exe receives the quoted URL; on macOS, "open" receives it.
            // Other systems throw so that the catch is reached.
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + url + "\"",
                    UseShellExecute = false
                });
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "open",
                    Arguments = url,
                    UseShellExecute = false
                });
            }
            else
            {
                // No fallback beyond the shell here: the URL goes to the status below.
                throw new PlatformNotSupportedException();
            }

            _logs.Launcher("LINK open ok (repli) " + url);
        }
        catch (Exception exRepli)
        {
            _logs.Launcher("LINK open failed (repli) " + url + " errorType=" + exRepli.GetType().Name);
            Status = url;
        }
    }

    // ------------------------------------------------------------------
    // Outils internes
    // ------------------------------------------------------------------
    private string T(string key)
    {
        // Every text is looked up in the current launcher language from _state.
        return _localizationService.Translate(_state.LauncherLanguage, key);
    }

    private static bool IsTechnicalLoginStatus(string status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return false;
        }

        return new[]
        {
            "127.0.0.1",
            "localhost",
            "http://",
            "https://",
            "socket",
            "connection",
            "connexion n'a pu",
            "ordinateur cible",
            "exception",
            "refused"
        }.Any(x => status.Contains(x, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsQuietMainStatus(string status)
    {
        // A status counts as quiet when it is the ready text or the connected text in any of the
        // three languages.
        return IsReadyStatus(status)
               || status == _localizationService.Translate("fr", "status.connected")
               || status == _localizationService.Translate("en", "status.connected")
               || status == _localizationService.Translate("es", "status.connected");
    }

    private bool IsReadyStatus(string status)
    {
        // Blank also counts as ready.
        return string.IsNullOrWhiteSpace(status)
               || status == _localizationService.Translate("fr", "status.ready")
               || status == _localizationService.Translate("en", "status.ready")
               || status == _localizationService.Translate("es", "status.ready");
    }

    private static Bitmap LoadFlag(string uri)
    {
        // Used by the static flag fields, so it runs when the type is first initialized.
        return new Bitmap(AssetLoader.Open(new Uri(uri)));
    }

    private void LoadSelectedAccount()
    {
        if (SelectedAccount is null)
        {
            return;
        }

        // Fills the form with the account name and its stored password, records the name as the
        // rename source, and clears Status.
        Username = SelectedAccount.Username;
        Password = _accountStorage.GetPassword(SelectedAccount);
        _selectedAccountOriginalUsername = SelectedAccount.Username;
        Status = string.Empty;
    }

    // Connexion automatique au démarrage si les identifiants sont enregistrés
    private async Task StartZaapAndAutoLoginAsync()
    {
        // On démarre le proxy Zaap local
        if (!_zaapProxy.EnsureStarted())
        {
            _logs.Launcher("ZAAP proxy could not open any local port at startup; Play will retry");
        }

        // Auto-login needs the setting, a selected account and a loaded password. Errors stay
        // silent because showErrors is false.
        if (_config.AutoLoginOnStartup && SelectedAccount is not null && !string.IsNullOrWhiteSpace(Password))
        {
            await LoginInternalAsync(showErrors: false);
        }
    }

    // ------------------------------------------------------------------
    // Comptes enregistrés (CRUD) — le compte actif peut se modifier / supprimer depuis l'interface
    // ------------------------------------------------------------------
    [RelayCommand]
    private void OpenAddAccountEditor()
    {
        // A null selection together with an empty original name puts AddOrUpdateAccount in add
        // mode.
        SelectedAccount = null;
        _selectedAccountOriginalUsername = "";
        Username = "";
        Password = "";
        _accountsPanelErrorKey = "";
        AccountsPanelErrorText = "";
        IsAccountEditorOpen = true;
        AccountEditorFocusRequested?.Invoke("username");
    }

    [RelayCommand]
    private void CloseAccountEditor()
    {
        IsAccountEditorOpen = false;
        _accountsPanelErrorKey = "";
        AccountsPanelErrorText = "";
    }

    [RelayCommand(CanExecute = nameof(CanRunLogin))]
    private async Task AddOrUpdateAccount()
    {
        // Empty fields are reported, with focus sent to the field concerned.
        if (string.IsNullOrWhiteSpace(Username))
        {
            SetAccountsPanelError("account.loginRequired", "username", Username.Trim(), Password);
            return;
        }

        if (string.IsNullOrWhiteSpace(Password))
        {
            SetAccountsPanelError("account.passwordRequired", "password", Username.Trim(), Password);
            return;
        }

        var loginToValidate = Username.Trim();
        var passwordToValidate = Password;
        // Submitting the pair that was just rejected as invalid, or pressing during validation,
        // does nothing, so the server is not asked again.
        if (IsSameAccountsPanelError("account.invalidCredentials", loginToValidate, passwordToValidate) || _isAccountValidationInProgress)
        {
            return;
        }

        _isAccountValidationInProgress = true;
        // IsLoginInProgress also disables the login commands while validating.
        IsLoginInProgress = true;
        LoginResult result;
        try
        {
            // Un compte n'est enregistré/modifié que s'il est valide côté serveur
            result = await _authService.LoginAsync(loginToValidate, passwordToValidate);
        }
        finally
        {
            IsLoginInProgress = false;
            _isAccountValidationInProgress = false;
        }
        // A valid pair also stores its launcher session.
        if (result.Success && !string.IsNullOrWhiteSpace(result.Token))
        {
            _launcherSessions.Store(loginToValidate, result.SessionToken);
        }
        if (!result.Success || string.IsNullOrWhiteSpace(result.Token))
        {
            if (result.FailureKind == LoginFailureKind.RateLimited)
            {
                BeginLoginRateLimit(result.RetryAfter ?? TimeSpan.FromMinutes(5));
                _accountsPanelErrorKey = "";
                AccountsPanelErrorText = FormatRateLimitText();
                AccountEditorFocusRequested?.Invoke("password");
            }
            else
            {
                SetAccountsPanelError(GetAccountLoginErrorKey(result), "password", loginToValidate, passwordToValidate);
            }

            return;
        }

        var username = loginToValidate;
        // Edit mode applies when an account is selected or an original name was recorded; the
        // rename source prefers the recorded name.
        var modification = SelectedAccount is not null || !string.IsNullOrWhiteSpace(_selectedAccountOriginalUsername);
        var originalUsername = !string.IsNullOrWhiteSpace(_selectedAccountOriginalUsername)
            ? _selectedAccountOriginalUsername
            : SelectedAccount?.Username ?? username;

        if (modification)
        {
            _accountStorage.RenameOrUpdate(_state, originalUsername, username, passwordToValidate, _config.RememberPasswords);
        }
        else
        {
            _accountStorage.Upsert(_state, username, passwordToValidate, _config.RememberPasswords, updateLastUsed: false);
        }

        // Storage is reloaded after saving, and a lone account becomes the current one.
        _state = _accountStorage.Load();
        if (_state.Accounts.Count == 1)
        {
            _accountStorage.SetCurrentAccount(_state, _state.Accounts[0].Username);
        }

        // Keeps the active session pointing at the edited account.
        FollowEditedSessionAccount(originalUsername, username, passwordToValidate);
        ReloadAccounts(username);
        IsAccountEditorOpen = false;
        _accountsPanelErrorKey = "";
        _lastAccountsPanelErrorUsername = "";
        _lastAccountsPanelErrorPassword = "";
        AccountsPanelErrorText = "";
        Status = modification
            ? string.Format(T("status.accountModified"), username)
            : string.Format(T("status.accountSaved"), username);
    }

    [RelayCommand]
    private void RemoveAccount()
    {
        if (SelectedAccount is null)
        {
            Status = T("status.noAccountSelected");
            return;
        }

        var removedUsername = SelectedAccount.Username;
        // Logout is started with a 5 s limit and is not awaited; the account is removed at once.
        _launcherSessions.LogoutAsync(removedUsername, TimeSpan.FromSeconds(5));
        _accountStorage.Remove(_state, removedUsername);
        _state = _accountStorage.Load();
        // With one account left, that account becomes current.
        if (_state.Accounts.Count == 1)
        {
            _accountStorage.SetCurrentAccount(_state, _state.Accounts[0].Username);
        }
        _state = _accountStorage.Load();
        ReloadAccounts(PickStartupUsername());
        // The form follows the new selection, or is cleared when no account is left.
        Username = SelectedAccount?.Username ?? "";
        Password = SelectedAccount is null ? "" : _accountStorage.GetPassword(SelectedAccount);

        Status = string.Format(T("status.accountDeleted"), removedUsername);

        if (_state.Accounts.Count == 0)
        {
            // Plus aucun compte : la session charge encore la precedente, on la desactive
            Disconnect();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunLogin))]
    private async Task ModifyAccount()
    {
        // Needs an account to edit: either a selection or a recorded original name.
        if (SelectedAccount is null && string.IsNullOrWhiteSpace(_selectedAccountOriginalUsername))
        {
            Status = T("status.selectAccountToEdit");
            return;
        }

        if (string.IsNullOrWhiteSpace(Username))
        {
            SetAccountsPanelError("account.loginRequired", "username");
            return;
        }

        if (string.IsNullOrWhiteSpace(Password))
        {
            SetAccountsPanelError("account.passwordRequired", "password");
            return;
        }

        // The old name prefers the recorded original, then the selection, then the typed name.
        var oldUsername = !string.IsNullOrWhiteSpace(_selectedAccountOriginalUsername)
            ? _selectedAccountOriginalUsername
            : SelectedAccount?.Username ?? Username;
        var newUsername = Username.Trim();
        // Unlike AddOrUpdateAccount, there is no repeat guard here: each call asks the server.
        IsLoginInProgress = true;
        LoginResult result;
        try
        {
            result = await _authService.LoginAsync(newUsername, Password);
        }
        finally
        {
            IsLoginInProgress = false;
        }
        if (result.Success && !string.IsNullOrWhiteSpace(result.Token))
        {
            _launcherSessions.Store(newUsername, result.SessionToken);
        }
        if (!result.Success || string.IsNullOrWhiteSpace(result.Token))
        {
            if (result.FailureKind == LoginFailureKind.RateLimited)
            {
                BeginLoginRateLimit(result.RetryAfter ?? TimeSpan.FromMinutes(5));
                _accountsPanelErrorKey = "";
                AccountsPanelErrorText = FormatRateLimitText();
                AccountEditorFocusRequested?.Invoke("password");
            }
            else
            {
                SetAccountsPanelError(GetAccountLoginErrorKey(result), "password");
            }

            return;
        }

        // The account is stored under its old name and renamed to the new one once validation
        // succeeds.
        _accountStorage.RenameOrUpdate(_state, oldUsername, newUsername, Password, _config.RememberPasswords);
        FollowEditedSessionAccount(oldUsername, newUsername, Password);
        ReloadAccounts(newUsername);
        IsAccountEditorOpen = false;
        _accountsPanelErrorKey = "";
        AccountsPanelErrorText = "";
        Status = string.Format(T("status.accountModified"), newUsername);
    }

    // Si le compte édité est celui de la session en cours, on met à jour le ticket en mémoire
    // (sinon le jeu relancerait une connexion avec l'ancien pseudo / le nouveau mot de passe)
    private void FollowEditedSessionAccount(string oldUsername, string newUsername, string password)
    {
        // There is nothing to follow without a session.
        if (string.IsNullOrWhiteSpace(_sessionInfoUsername))
        {
            return;
        }

        // The session follows when its account matches either the old or the new name, ignoring
        // case.
        if (!_sessionInfoUsername.Equals(oldUsername.Trim(), StringComparison.OrdinalIgnoreCase)
            && !_sessionInfoUsername.Equals(newUsername.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _sessionInfoUsername = newUsername.Trim();
        _sessionPassword = password;
        SessionInfo = string.Format(T("status.sessionActive"), _sessionInfoUsername, _sessionInfoTime.ToString("HH:mm:ss"));
    }

    // Le serveur refuse la session (compte supprimé/modifié depuis une autre application) :
    // on annonce l'expiration, on réinitialise la session, puis on recharge la liste des comptes
    private void EndSessionAfterRefusal(string username)
    {
        // Plus de session : pas de retour en arrière juste après (on verrait « votre session
        // a expiré » puis aussitôt « session active » du compte de secours)
        _sessionInfoUsername = "";
        _sessionPassword = "";

        // Order matters: CanPlay = false resets Status through its hook and LoadSelectedAccount
        // clears it again, so the expiry message is set last.
        CloseOverlay();
        CanPlay = false;

        ReloadAccounts(username);
        LoadSelectedAccount();
        // When the refused account is no longer stored, its name is kept in the field.
        if (string.IsNullOrWhiteSpace(Username))
        {
            Username = username;
        }

        SessionInfo = T("status.noSession");
        OnPropertyChanged(nameof(ConnectedAccountText));
        OnPropertyChanged(nameof(UserMenuText));
        Status = string.Format(T("status.sessionExpired"), username);
    }

    [RelayCommand]
    private void SetDefaultAccount()
    {
        if (SelectedAccount is null)
        {
            Status = T("status.noAccountSelected");
            return;
        }

        var username = SelectedAccount.Username;
        _accountStorage.SetCurrentAccount(_state, username);
        ReloadAccounts(username);
        Status = string.Format(T("status.defaultAccount"), username);
    }

    [RelayCommand]
    private void SelectAccountForEdit(SavedAccount account)
    {
        if (account is null)
        {
            return;
        }

        // Loading the account also records it as the rename source for the editor.
        SelectedAccount = account;
        LoadSelectedAccount();
        _accountsPanelErrorKey = "";
        AccountsPanelErrorText = "";
        IsAccountEditorOpen = true;
        AccountEditorFocusRequested?.Invoke("username");
    }

    private bool IsSameAccountsPanelError(string key, string username, string password)
    {
        // The displayed text must still equal that key's translation. For example, once
        // SelectAccountForConnection writes its own text without changing the key, the same pair
        // can be sent again.
        return _accountsPanelErrorKey == key
            && _lastAccountsPanelErrorUsername.Equals(username, StringComparison.Ordinal)
            && _lastAccountsPanelErrorPassword.Equals(password, StringComparison.Ordinal)
            && AccountsPanelErrorText == T(key);
    }

    private void SetAccountsPanelError(string key, string focusTarget)
    {
        SetAccountsPanelError(key, focusTarget, Username.Trim(), Password);
    }

    private void SetAccountsPanelError(string key, string focusTarget, string username, string password)
    {
        // The same error for the same credentials is not shown again and does not move the focus.
        if (IsSameAccountsPanelError(key, username, password))
        {
            return;
        }

        _accountsPanelErrorKey = key;
        _lastAccountsPanelErrorUsername = username;
        _lastAccountsPanelErrorPassword = password;
        AccountsPanelErrorText = T(key);
        AccountEditorFocusRequested?.Invoke(focusTarget);
    }

    [RelayCommand]
    private void RemoveAccountFromRow(SavedAccount account)
    {
        if (account is null)
        {
            return;
        }

        // Suppression directe depuis le bouton de ligne : on s'assure que la commande
        // RemoveAccount cible bien ce compte, même si l'utilisateur n'avait rien sélectionné
        SelectedAccount = account;
        RemoveAccount();
    }

	[RelayCommand]
	private void ForgetPasswordFromRow(SavedAccount account)
	{
		if (account == null)
		{
			return;
		}
		// The current selection is kept after reloading; the row's account is the fallback.
		var selectedUsername = SelectedAccount?.Username ?? account.Username;
		_accountStorage.ForgetPassword(_state, account.Username);
		// The password field is cleared only when it belongs to that account.
		if (Username.Trim().Equals(account.Username, StringComparison.OrdinalIgnoreCase))
		{
			Password = "";
		}
		ReloadAccounts(selectedUsername);
		Status = string.Format(T("status.passwordForgotten"), account.Username);
	}

	/// <summary>Marque un compte donné comme défini par défaut (ligne du menu Compte).</summary>
	[RelayCommand]
	private void SetDefaultAccountFromRow(SavedAccount account)
	{
		if (account == null)
		{
			return;
		}
		SelectedAccount = account;
		SetDefaultAccount();
	}

	/// <summary>Try to select (connect to) another account from the accounts panel.</summary>
	[RelayCommand]
	private void SelectAccountForConnection(SavedAccount account)
	{
		if (account == null)
		{
			return;
		}
		// In single-client mode, switching is refused while any client runs.
		if (!AllowMultipleClientsEffective && _gameLauncher.IsAnyClientRunning)
		{
			AccountsPanelErrorText = T("status.clientAlreadyRunning");
			return;
		}
		// The row is matched again against _state, ignoring case, so a stale row object does
		// nothing.
		SavedAccount? match = _state.Accounts.FirstOrDefault(x => x.Username.Equals(account.Username, StringComparison.OrdinalIgnoreCase));
		if (match == null)
		{
			return;
		}
		// Disconnect runs first, so the chosen account starts logged out and must log in.
		Disconnect();
		SelectSavedLoginAccount(match);
		CloseOverlay();
		Status = string.Format(T("status.accountSwitched"), match.Username);
	}

	[RelayCommand]
	private void SelectSavedLoginAccount(SavedAccount account)
	{
		if (account == null)
		{
			return;
		}
		SelectedAccount = account;
		_accountStorage.SetCurrentAccount(_state, account.Username);
		ReloadAccounts(account.Username);
		LoadSelectedAccount();
	}

	[RelayCommand]
	private void RemoveSavedLoginAccount(SavedAccount account)
	{
		if (account == null)
		{
			return;
		}
		// Records before the removal whether the row was selected, because reloading replaces the
		// selection.
		bool wasSelectedAccount = SelectedAccount?.Username.Equals(account.Username, StringComparison.OrdinalIgnoreCase) ?? false;
		_launcherSessions.LogoutAsync(account.Username, TimeSpan.FromSeconds(5));
		_accountStorage.Remove(_state, account.Username);
		_state = _accountStorage.Load();
		if (_state.Accounts.Count == 1)
		{
			_accountStorage.SetCurrentAccount(_state, _state.Accounts[0].Username);
		}
		_state = _accountStorage.Load();
		ReloadAccounts(PickStartupUsername());
		// With no account left, the form and the rename source are cleared.
		if (_state.Accounts.Count == 0)
		{
			Username = "";
			Password = "";
			SelectedAccount = null;
			_selectedAccountOriginalUsername = "";
			return;
		}
		// The form is refilled when the removed row was selected or when one account remains.
		if (_state.Accounts.Count == 1 || wasSelectedAccount)
		{
			LoadSelectedAccount();
		}
	}

	private void ReloadAccounts(string selectedUsername)
	{
		// Always starts from storage, so earlier SavedAccount objects are discarded.
		_state = _accountStorage.Load();
		// The requested name is kept if it is stored, ignoring case; otherwise the startup choice
		// is used, then the first account.
		string currentUsername = _state.Accounts.Any(x => x.Username.Equals(selectedUsername, StringComparison.OrdinalIgnoreCase))
			? selectedUsername
			: PickStartupUsername();
		if (string.IsNullOrWhiteSpace(currentUsername))
		{
			currentUsername = _state.Accounts.FirstOrDefault()?.Username ?? "";
		}
		// When either stored current name differs, the choice is saved and storage is reloaded.
		if (!string.IsNullOrWhiteSpace(currentUsername)
			&& (!_state.LastUsername.Equals(currentUsername, StringComparison.OrdinalIgnoreCase)
				|| !_state.DefaultUsername.Equals(currentUsername, StringComparison.OrdinalIgnoreCase)))
		{
			_accountStorage.SetCurrentAccount(_state, currentUsername);
			_state = _accountStorage.Load();
		}
		ApplyDefaultMarkers();
		// A new collection replaces the old one, which raises the count notifications.
		Accounts = new ObservableCollection<SavedAccount>(_state.Accounts);
		SelectedAccount = Accounts.FirstOrDefault(x => x.Username.Equals(currentUsername, StringComparison.OrdinalIgnoreCase))
			?? Accounts.FirstOrDefault();
		OnPropertyChanged(nameof(ConnectedAccountText));
		OnPropertyChanged(nameof(UserMenuText));
		OnPropertyChanged(nameof(AccountsCountText));
		OnPropertyChanged(nameof(ActiveAccountsCountText));
		// With no account, the form and the rename source are cleared.
		if (SelectedAccount == null)
		{
			Username = "";
			Password = "";
			_selectedAccountOriginalUsername = "";
		}
	}

	private string PickStartupUsername()
	{
		// The default name comes first, then the last-used name, each only if still stored; then
		// the most recent login. The result is "" when there are no accounts.
		if (!string.IsNullOrWhiteSpace(_state.DefaultUsername) && _state.Accounts.Any(x => x.Username.Equals(_state.DefaultUsername, StringComparison.OrdinalIgnoreCase)))
		{
			return _state.DefaultUsername;
		}
		if (!string.IsNullOrWhiteSpace(_state.LastUsername) && _state.Accounts.Any(x => x.Username.Equals(_state.LastUsername, StringComparison.OrdinalIgnoreCase)))
		{
			return _state.LastUsername;
		}
		return _state.Accounts.OrderByDescending(x => x.LastLoginUtc).FirstOrDefault()?.Username ?? "";
	}

	private void ApplyDefaultMarkers()
	{
		EnsureSingleAccountSelection();
		foreach (SavedAccount account in _state.Accounts)
		{
			// The IsDefault marker follows LastUsername, not DefaultUsername.
			account.IsDefault = !string.IsNullOrWhiteSpace(_state.LastUsername) && account.Username.Equals(_state.LastUsername, StringComparison.OrdinalIgnoreCase);
		}
	}

	private void EnsureSingleAccountSelection()
	{
		// With no accounts, both stored names are cleared, and storage is saved only when one of
		// them was set.
		if (_state.Accounts.Count == 0)
		{
			if (!string.IsNullOrWhiteSpace(_state.DefaultUsername) || !string.IsNullOrWhiteSpace(_state.LastUsername))
			{
				_state.DefaultUsername = "";
				_state.LastUsername = "";
				_accountStorage.Save(_state);
			}
			return;
		}
		// With one account, that account becomes current unless both names already point to it.
		if (_state.Accounts.Count == 1)
		{
			string remainingUsername = _state.Accounts[0].Username;
			if (!_state.DefaultUsername.Equals(remainingUsername, StringComparison.OrdinalIgnoreCase)
				|| !_state.LastUsername.Equals(remainingUsername, StringComparison.OrdinalIgnoreCase))
			{
				_accountStorage.SetCurrentAccount(_state, remainingUsername);
			}
			return;
		}
		// With several accounts, the startup choice or the most recent login is written as current
		// on each call.
		string currentUsername = PickStartupUsername();
		if (string.IsNullOrWhiteSpace(currentUsername) || !_state.Accounts.Any(x => x.Username.Equals(currentUsername, StringComparison.OrdinalIgnoreCase)))
		{
			currentUsername = _state.Accounts.OrderByDescending(x => x.LastLoginUtc).First().Username;
		}
		_accountStorage.SetCurrentAccount(_state, currentUsername);
	}

	[RelayCommand(CanExecute = nameof(CanRunLogin))]
	private async Task Login()
	{
		// Fills any missing field from the selected account before logging in.
		UseSelectedAccountIfNeeded();
		await LoginInternalAsync(showErrors: true);
	}

	[RelayCommand(CanExecute = nameof(CanRunLogin))]
	private async Task QuickLogin()
	{
		if (SelectedAccount == null)
		{
			Status = T("status.noAccountSelected");
			return;
		}
		// Quick login always uses the stored credentials of the selected account.
		LoadSelectedAccount();
		await LoginInternalAsync(showErrors: true);
	}

	private void UseSelectedAccountIfNeeded()
	{
		if (SelectedAccount == null)
		{
			return;
		}
		// The stored password is loaded only when the typed name is the selected account and no
		// password was typed.
		if (string.IsNullOrWhiteSpace(Username))
		{
			Username = SelectedAccount.Username;
		}
		if (Username.Trim().Equals(SelectedAccount.Username, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(Password))
		{
			Password = _accountStorage.GetPassword(SelectedAccount);
		}
	}

	private async Task LoginInternalAsync(bool showErrors)
	{
		// A Ticket call is already in flight; ignore the repeated press instead of stacking logins.
		if (IsLoginInProgress || IsLoginRateLimited)
		{
			return;
		}
		// Maintenance must block a new connection attempt, but only a deliberate login attempt reports why.
		if (IsMaintenance)
		{
			if (showErrors)
			{
				Status = string.IsNullOrWhiteSpace(MaintenanceMessage) ? T("maintenance.inProgress") : MaintenanceMessage;
			}
			return;
		}
		if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
		{
			if (showErrors)
			{
				Status = T("status.enterCredentials");
			}
			return;
		}

		try
		{
			string loginUsername = Username.Trim();
			string loginPassword = Password;
			// CanPlay goes false first, which closes the menus and resets Status; Status is then
			// cleared for the attempt.
			CanPlay = false;
			IsLoginInProgress = true;
			LoginButtonText = T("login.button.busy");
			Status = string.Empty;

			LoginResult result = await _authService.LoginAsync(loginUsername, loginPassword, CancellationToken.None);
			if (!result.Success || string.IsNullOrWhiteSpace(result.Token))
			{
				ApplyLoginFailure(result);
				return;
			}
			_launcherSessions.Store(loginUsername, result.SessionToken);
			// CanPlay = true clears Status through its hook before the connected text is set.
			CanPlay = true;
			_sessionInfoUsername = loginUsername;
			_sessionPassword = loginPassword;
			_sessionInfoTime = DateTime.Now;
			OnPropertyChanged(nameof(ConnectedAccountText));
			OnPropertyChanged(nameof(UserMenuText));
			SessionInfo = string.Format(T("status.sessionActive"), _sessionInfoUsername, _sessionInfoTime.ToString("HH:mm:ss"));
			Status = T("status.connected");
			// The manifest is refreshed before the account is saved, so the main screen shows
			// current versions.
			await RefreshLauncherManifestAsync();
			// The account is saved, marked as last used and made current. The form keeps the exact
			// credentials that were used.
			_accountStorage.Upsert(_state, loginUsername, loginPassword, _config.RememberPasswords, updateLastUsed: true);
			_accountStorage.SetCurrentAccount(_state, loginUsername);
			ReloadAccounts(loginUsername);
			Username = loginUsername;
			Password = loginPassword;
		}
		catch (Exception)
		{
			// Any unexpected error becomes the generic unavailable text.
			Status = T("login.error.unavailable");
		}
		finally
		{
			// Always re-enables login and rebuilds the primary action.
			IsLoginInProgress = false;
			LoginButtonText = T("login.button");
			UpdatePrimaryAction();
		}
	}

	[RelayCommand(CanExecute = nameof(CanRunUpdateCommand))]
	private async Task CheckClient()
	{
		CurrentOperationText = T("update.stage.verification");
		await RunUpdateOperationAsync(T("update.check.start"), async cancellationToken =>
		{
			UpdateCheckResult result = await _clientUpdateService.CheckAsync(cancellationToken, true, false);
			Progress = 100;
			UpdateDetails = result.NeedUpdate
				? string.Format(T("update.check.missing"), result.MissingOrCorruptedFileCount, result.RemoteClientVersion)
				: string.Format(T("update.check.okDetails"), result.RemoteClientVersion);
			UpdateStatus = result.NeedUpdate ? T("update.check.required") : T("update.check.ok");
			// The check result overrides the local flags, and missing or corrupted files also mark
			// the install for repair.
			_clientNeedsInstall = result.NeedInstall;
			_clientNeedsUpdate = result.NeedClientUpdate;
			_remoteClientVersion = result.RemoteClientVersion;
			_clientNeedsRepair = result.MissingOrCorruptedFileCount > 0;
			// A newer local version replaces the status text with its own message.
			if (result.LocalVersionIsNewer)
			{
				UpdateStatus = T("update.localVersionNewer");
			}
		});
	}

	[RelayCommand(CanExecute = nameof(CanRepairClient))]
	private async Task RepairClient()
	{
		_clientProcessManager.LogLauncherEvent("REPAIR requested");
		// Only one maintenance runs at a time; a concurrent request is logged and dropped.
		if (!await TryBeginClientMaintenanceAsync("REPAIR"))
		{
			return;
		}

		try
		{
			// The game must close first. If that fails, the repair stops and the gate is released
			// in finally.
			if (!await TryCloseClientForMaintenanceAsync("REPAIR"))
			{
				return;
			}
			_clientProcessManager.LogLauncherEvent("REPAIR start");
			CurrentOperationText = T("update.stage.repair");
			await RunUpdateOperationAsync(T("update.repair.start"), async cancellationToken =>
			{
				await _clientUpdateService.RepairAsync(cancellationToken);
				UpdateDetails = T("update.repair.done");
				_clientNeedsInstall = false;
				_clientNeedsUpdate = false;
				_clientNeedsRepair = false;
			});
		}
		catch (Exception ex)
		{
			_clientProcessManager.LogLauncherEvent("REPAIR failed error=" + ex.Message);
			Status = T("update.failed");
		}
		finally
		{
			EndClientMaintenance("REPAIR");
		}
	}

	[RelayCommand(CanExecute = nameof(CanRunUpdateCommand))]
	private async Task ClearClientCache()
	{
		_clientProcessManager.LogLauncherEvent("CACHE_CLEAR requested");
		if (!await TryBeginClientMaintenanceAsync("CACHE_CLEAR"))
		{
			return;
		}

		try
		{
			if (!await TryCloseClientForMaintenanceAsync("CACHE_CLEAR"))
			{
				return;
			}
			_clientProcessManager.LogLauncherEvent("CACHE_CLEAR start");
			await _clientProcessManager.ClearClientCacheAsync(CancellationToken.None);
			Status = T("settings.clearCache.success");
		}
		catch (Exception ex)
		{
			_clientProcessManager.LogLauncherEvent("CACHE_CLEAR failed error=" + ex.Message);
			Status = T("settings.clearCache.failed");
		}
		finally
		{
			EndClientMaintenance("CACHE_CLEAR");
		}
	}

	private async Task<bool> TryBeginClientMaintenanceAsync(string action)
	{
		// A zero timeout makes WaitAsync return false at once when the gate is held.
		if (!await _clientMaintenanceGate.WaitAsync(0))
		{
			_clientProcessManager.LogLauncherEvent(action + " ignored maintenance_already_running");
			return false;
		}
		_isClientMaintenanceInProgress = true;
		// Settings close, and both maintenance commands re-evaluate CanExecute now that the flag
		// is set.
		IsSettingsPanelOpen = false;
		RepairClientCommand.NotifyCanExecuteChanged();
		ClearClientCacheCommand.NotifyCanExecuteChanged();
		_clientProcessManager.LogLauncherEvent(action + " accepted");
		return true;
	}

	private async Task<bool> TryCloseClientForMaintenanceAsync(string action)
	{
		try
		{
			if (_clientProcessManager.IsClientRunning())
			{
				// Status warns only when a client is running, but the close is requested in both
				// cases.
				Status = T("status.gameMustClose");
			}
			await _clientProcessManager.EnsureClientClosedAsync(CancellationToken.None);
			return true;
		}
		catch (Exception ex)
		{
			_clientProcessManager.LogLauncherEvent(action + " client_close_failed error=" + ex.Message);
			Status = T("client.close.failed");
			return false;
		}
	}

	private void EndClientMaintenance(string action)
	{
		_isClientMaintenanceInProgress = false;
		// Called only after a successful TryBeginClientMaintenanceAsync. Releasing a gate that was
		// not taken would throw SemaphoreFullException.
		_clientMaintenanceGate.Release();
		RepairClientCommand.NotifyCanExecuteChanged();
		ClearClientCacheCommand.NotifyCanExecuteChanged();
		_clientProcessManager.LogLauncherEvent(action + " completed");
	}

	/// <summary>
	/// Refus de quitter pendant le téléchargement des textures : panneau Paramètres rouvert.
	/// Ne déclenche jamais l'arrêt — la fenêtre reste ouverte.
	/// </summary>
	public bool RefuseCloseDuringTextureDownload()
	{
		if (!IsHdModeBusy)
		{
			return false;
		}
		// Returns true to tell the window to stay open, and shows the settings panel with the
		// reason.
		IsUserMenuOpen = false;
		IsLanguageMenuOpen = false;
		IsAccountsPanelOpen = false;
		IsSettingsPanelOpen = true;
		HdModeStatusText = T("settings.textures.busyClose");
		_logs.Launcher("CLOSE refused: texture pack download in progress");
		return true;
	}

	public async Task ShutdownAsync()
	{
		// A rate-limit wait must not delay process shutdown.
		_loginRateLimitCts?.Cancel();
		_loginRateLimitCts?.Dispose();
		_loginRateLimitCts = null;
		// Demande l'arrêt des opérations (update/download/install). Ne jette pas.
		_updateCts?.Cancel();

		// Attente du finally de RunUpdateOperationAsync, seul endroit qui résout le TCS.
		// Si rien n'a répondu après 5 s, on logge et on quitte.
		if (_updateCompletion != null)
		{
			try
			{
				// Cancellation was requested above; this waits up to 5 s for the operation to
				// unwind.
				await _updateCompletion.Task.WaitAsync(TimeSpan.FromSeconds(5));
			}
			catch (TimeoutException)
			{
				// A timeout is logged as a stall, and shutdown continues.
				_clientUpdateService.LogWatchdogStall("LAUNCHER_CLOSE", TimeSpan.FromSeconds(5));
			}
			catch (OperationCanceledException)
			{
			}
		}

		_clientProcessManager.LogLauncherEvent("LAUNCHER_CLOSE");
		_logs.Launcher("CLOSE requested");
		// Close the game client before the launcher sessions are logged out.
		await _clientProcessManager.EnsureClientClosedAsync(CancellationToken.None);
		// Logging out every session is limited to 2 seconds.
		await _launcherSessions.LogoutAllAsync(TimeSpan.FromSeconds(2));
		_launcherSessions.Dispose();
		// The local servers stop before the settings and accounts are written.
		_zaapLocal.Stop();
		_zaapProxy.Stop();
		_clientConfigResponder.Stop();
		SaveCurrentSettings();
		_accountStorage.Save(_state);
		_discordPresence.Dispose();
		_clientProcessManager.LogLauncherEvent("LAUNCHER_EXIT");
		_logs.Launcher("EXIT");
	}

	[RelayCommand(CanExecute = nameof(CanRunUpdateCommand))]
	private async Task InstallClient()
	{
		// The log label depends on whether the main button was in update mode.
		string action = _primaryActionKind == "update" ? "UPDATE" : "INSTALL";
		_clientProcessManager.LogLauncherEvent(action + " requested");
		if (!await TryBeginClientMaintenanceAsync(action))
		{
			return;
		}

		try
		{
			if (!await TryCloseClientForMaintenanceAsync(action))
			{
				return;
			}
			CurrentOperationText = _primaryActionKind == "update" ? T("update.stage.update") : T("update.stage.installation");
			await RunUpdateOperationAsync(T("update.install.start"), async cancellationToken =>
			{
				await _clientUpdateService.InstallOrUpdateAsync(cancellationToken);
				UpdateDetails = T("update.install.done");
				_clientNeedsInstall = false;
				// The warmup restarts on the freshly installed client directory.
				_clientWarmup.Restart(_gameLauncher.ResolveClientDirectory());
				_clientNeedsUpdate = false;
				_clientNeedsRepair = false;
			});
		}
		finally
		{
			EndClientMaintenance(action);
		}
	}

	[RelayCommand(CanExecute = nameof(IsUpdateBusy))]
	private void CancelUpdate()
	{
		_updateCts?.Cancel();
		// Only requests cancellation; RunUpdateOperationAsync reports the result.
		UpdateStatus = T("update.cancel.requested");
	}

	private async Task RunUpdateOperationAsync(string startStatus, Func<CancellationToken, Task> operation)
	{
		// A second operation is refused with a message, not queued.
		if (IsUpdateBusy)
		{
			UpdateStatus = T("update.busy");
			return;
		}

		try
		{
			IsUpdateBusy = true;
			_updateCts = new CancellationTokenSource();
			// Complétion déterministe : le finally suivant est le SEUL endroit qui résout ce TCS.
			_updateCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			Progress = 0;
			StageProgress = 0;
			UpdateDetails = "";
			UpdateStatus = startStatus;

			// Réseau robuste : en cas de stall (EOF réseau, watchdog), on retente.
			const int maxAttempts = 4;
			// Up to four attempts. Each gets its own token linked to _updateCts, so a user
			// cancellation stops both the attempt and its watchdog.
			for (int attempt = 1; attempt <= maxAttempts; attempt++)
			{
				using CancellationTokenSource attemptCts = CancellationTokenSource.CreateLinkedTokenSource(_updateCts.Token);
				bool watchdogStalled = false;
				// Every 5 s, the watchdog measures the time since the service's last activity. The
				// limit is 30 s in the download stage and 60 s otherwise, so 31 s idle while
				// downloading cancels the attempt as stalled.
				Task watchdog = Task.Run(async () =>
				{
					while (!attemptCts.IsCancellationRequested)
					{
						await Task.Delay(TimeSpan.FromSeconds(5), attemptCts.Token);
						TimeSpan idle = DateTime.UtcNow - _clientUpdateService.LastActivityUtc;
						TimeSpan limit = _etapeMiseAJourBrute.Contains("TELECHARGEMENT", StringComparison.OrdinalIgnoreCase) ? TimeSpan.FromSeconds(30) : TimeSpan.FromSeconds(60);
						if (idle >= limit)
						{
							watchdogStalled = true;
							_clientUpdateService.LogWatchdogStall(CurrentOperationText, idle);
							attemptCts.Cancel();
							break;
						}
					}
				}, attemptCts.Token);

				try
				{
					// Success leaves the loop.
					await Task.Run(() => operation(attemptCts.Token), attemptCts.Token);
					break;
				}
				catch (OperationCanceledException) when (watchdogStalled && !_updateCts.IsCancellationRequested && attempt < maxAttempts)
				{
					// Reached only for a watchdog stall with no user cancellation and attempts
					// left; the loop retries at once.
					UpdateStatus = string.Format(T("update.retry.auto"), attempt + 1);
					UpdateDetails = T("update.watchdogResume");
				}
				catch (UpdateException ex) when (ex.Kind == UpdateErrorKind.NetworkStalled && !_updateCts.IsCancellationRequested && attempt < maxAttempts)
				{
					// Reached only for a network stall with no user cancellation and attempts
					// left. The 15 s pause below can be cancelled by the user.
					_logs.Launcher($"UPDATE network stalled, automatic resume {attempt + 1}/{maxAttempts}");
					UpdateStatus = string.Format(T("update.retry.auto"), attempt + 1);
					UpdateDetails = T("update.error.NetworkStalled");
					await Task.Delay(TimeSpan.FromSeconds(15), _updateCts.Token);
				}
				finally
				{
					// Each attempt ends by stopping its watchdog and waiting for it to finish.
					attemptCts.Cancel();
					try { await watchdog; } catch (OperationCanceledException) { }
				}
			}

			// Reached after a successful attempt. On the fourth attempt the filters above no
			// longer match, so a stall reaches the outer handlers, and a watchdog stall goes
			// through the cancellation handler.
			Progress = 100;
			StageProgress = 100;
		}
		catch (OperationCanceledException)
		{
			UpdateStatus = T("update.cancelled");
		}
		catch (UpdateException ex)
		{
			_logs.Launcher($"UPDATE failed kind={ex.Kind} {ex.Message}{(ex.Detail.Length > 0 ? " [" + ex.Detail + "]" : "")}");
			// The status text comes from the error kind; Cancelled uses the cancelled text.
			UpdateStatus = ex.Kind == UpdateErrorKind.Cancelled ? T("update.cancelled") : T("update.error." + ex.Kind);
			// Erreur antivirus/droits fichier : panneau dédié avec action, à la place du panneau d'erreur générique.
			if (ex.Kind is UpdateErrorKind.AntivirusBlocked or UpdateErrorKind.FileLocked)
			{
				OuvrirPanneauAntivirus(TexteFichiersBloques(ex));
			}
			else if (ex.Kind != UpdateErrorKind.Cancelled)
			{
				OuvrirPanneauErreur(UpdateStatus);
			}
			// Disk space errors get their own detail text. Antivirus-blocked and file-locked errors
			// clear it, and other kinds keep whatever the operation last wrote.
			UpdateDetails = ex.Kind == UpdateErrorKind.InsufficientDiskSpace ? DetailEspaceDisque(ex)
				: ex.Kind == UpdateErrorKind.AntivirusBlocked || ex.Kind == UpdateErrorKind.FileLocked ? ""
				: UpdateDetails;
		}
		catch (Exception ex)
		{
			_logs.Launcher($"UPDATE failed unexpected {ex.GetType().Name} {ex.Message}");
			UpdateStatus = T("update.failed");
			OuvrirPanneauErreur(UpdateStatus);
		}
		finally
		{
			// Seul endroit qui résout le TCS de complétion, après l'annulation et le nettoyage ci-dessus ;
			// sans cela ShutdownAsync attendrait systématiquement ses 5 s.
			_updateCompletion?.TrySetResult();
			// Disposing and clearing the token shows CancelUpdate and ShutdownAsync that nothing
			// runs.
			_updateCts?.Dispose();
			_updateCts = null;
			_updateCompletion = null;
			// Clearing the busy flag runs OnIsUpdateBusyChanged, which stops transfer sampling and
			// rebuilds the primary action.
			IsUpdateBusy = false;
			// State must be derived before the UI action catalog is rebuilt.
			RefreshClientStatus();
			// The language is reapplied after every operation that leaves a client in place.
			if (_gameLauncher.ClientExists())
			{
				ApplyGlobalLanguageToClientIfAvailable();
			}
			UpdatePrimaryAction();
		}
	}

	/// <summary>
	/// Formats "current / total" with one unit chosen from the total, and scales the current value
	/// by the same factor. In French, 734003200 of 1610612736 bytes gives "0,7 / 1,5 Go".
	/// </summary>
	private string TaillePaire(long courant, long total)
	{
		double conversion = 1;
		int index = 0;
		double valeurTotal = Math.Max(0, total);
		while (valeurTotal >= 1024 && index < 3)
		{
			valeurTotal /= 1024;
			conversion *= 1024;
			index++;
		}
		double valeurCourante = Math.Max(0, courant) / conversion;
		// A decimal comma is used for every language except en and es.
		bool virgule = !string.Equals(_state.LauncherLanguage, "en", StringComparison.OrdinalIgnoreCase)
			&& !string.Equals(_state.LauncherLanguage, "es", StringComparison.OrdinalIgnoreCase);
		// Whole bytes and values of 100 or more are rounded to integers; other values keep one
		// decimal.
		string valeurFormatee = index == 0 || valeurCourante >= 100
			? Math.Round(valeurCourante).ToString(CultureInfo.InvariantCulture)
			: valeurCourante.ToString("0.0", CultureInfo.InvariantCulture);
		return (virgule ? valeurFormatee.Replace('.', ',') : valeurFormatee) + " / " + Taille(total);

	}
	private string Taille(long octets)
	{
		bool virgule = !string.Equals(_state.LauncherLanguage, "en", StringComparison.OrdinalIgnoreCase)
			&& !string.Equals(_state.LauncherLanguage, "es", StringComparison.OrdinalIgnoreCase);
		// French units are used with the comma languages, English units otherwise.
		string[] unites = virgule ? new[] { "o", "ko", "Mo", "Go" } : new[] { "B", "KB", "MB", "GB" };
		double value = Math.Max(0, octets);
		int index = 0;
		// Units stop at gigabytes, so 2 TiB shows as "2048 Go".
		while (value >= 1024 && index < unites.Length - 1) { value /= 1024; index++; }
		// For example, 1536 bytes gives "1,5 ko" in French or "1.5 KB" in English, and 500 bytes
		// gives "500 o".
		string nombre = index == 0 || value >= 100
			? Math.Round(value).ToString(CultureInfo.InvariantCulture)
			: value.ToString("0.0", CultureInfo.InvariantCulture);
		return (virgule ? nombre.Replace('.', ',') : nombre) + " " + unites[index];
	}
	private void NotifierTransfert()
	{
		// These computed properties have no backing fields, so each change is raised here by name
		// after every sample and every busy change.
		string[] proprietes = ["HasTransfer", "TransferDownloadAmount", "TransferDownloadTotal", "TransferInstallAmount", "TransferInstallTotal", "TransferDownloadPercent", "TransferInstallPercent", "TransferDownloadPercentText", "TransferInstallPercentText", "TransferDownloadSpeed", "TransferInstallSpeed", "TransferOverallPercent", "TransferOverallPercentText", "TransferOverallValue", "TransferRemainingText", "TransferDownloadText", "TransferButtonDetail"];
		foreach (var propriete in proprietes) OnPropertyChanged(propriete);
	}
	[RelayCommand]
	private void OpenTransferDetails() => IsTransferDetailsOpen = true;
	[RelayCommand]
	private void CloseTransferDetails() => IsTransferDetailsOpen = false;

    /// <summary>
    /// ReloadAccounts replaces this collection as a whole, and the attributes refresh the count
    /// texts.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountsCountText))]
    [NotifyPropertyChangedFor(nameof(HasSavedAccounts))]
    [NotifyPropertyChangedFor(nameof(HasMultipleSavedAccounts))]
    private ObservableCollection<SavedAccount> accounts = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectedAccountText))]
    [NotifyPropertyChangedFor(nameof(UserMenuText))]
    private SavedAccount? selectedAccount;

    partial void OnSelectedAccountChanged(SavedAccount? value)
    {
        // Clearing the selection also clears the rename source, which puts the editor in add mode.
        if (value is null)
        {
            _selectedAccountOriginalUsername = "";
        }
    }

    partial void OnSelectedLauncherLanguageChanged(LanguageOption? value)
    {
        // Skipped when the selection is cleared, or before _state is loaded.
        if (value is null || _state is null)
        {
            return;
        }

        OnPropertyChanged(nameof(CurrentLanguageButtonText));
        OnPropertyChanged(nameof(CurrentLanguageFlagSource));
        OnPropertyChanged(nameof(CurrentLanguageFlag));
        _state.LauncherLanguage = _localizationService.Normalize(value.Code);
        _state.ClientLanguage = _state.LauncherLanguage;
        _accountStorage.Save(_state);
        SaveCurrentSettings();
        ApplyLocalization();
        ApplyGlobalLanguageToClientIfAvailable();
    }

    partial void OnUsernameChanged(string? value)
    {
        OnPropertyChanged(nameof(ShowLoginWatermark));
        OnPropertyChanged(nameof(ShowAccountUsernameWatermark));
        // The connected name follows the typed name only while there is no session.
        if (string.IsNullOrWhiteSpace(_sessionInfoUsername))
        {
            OnPropertyChanged(nameof(ConnectedAccountText));
            OnPropertyChanged(nameof(UserMenuText));
        }
    }

    partial void OnPasswordChanged(string? value)
    {
        OnPropertyChanged(nameof(ShowPasswordWatermark));
        OnPropertyChanged(nameof(ShowAccountPasswordWatermark));
    }

    partial void OnStatusChanged(string value)
    {
        OnPropertyChanged(nameof(LoginStatusText));
        OnPropertyChanged(nameof(HasLoginStatusMessage));
        OnPropertyChanged(nameof(MainStatusText));
        OnPropertyChanged(nameof(HasMainStatusMessage));
    }

    partial void OnProgressChanged(double value)
    {
        OnPropertyChanged(nameof(ProgressHeadline));
        OnPropertyChanged(nameof(PrimaryActionDisplayText));
    }

    partial void OnStageProgressChanged(double value)
    {
        OnPropertyChanged(nameof(StageProgressValue));
        OnPropertyChanged(nameof(PrimaryActionDisplayText));
    }

    /// <summary>
    /// IsUpdateBusy carries no NotifyCanExecuteChangedFor attributes, so every command that depends
    /// on it is refreshed here by hand.
    /// </summary>
    partial void OnIsUpdateBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsProgressVisible));
        OnPropertyChanged(nameof(AreInteractiveActionsEnabled));
        OnPropertyChanged(nameof(PrimaryActionDisplayText));
        TransfertEtatOccupe(value);
        CheckClientCommand.NotifyCanExecuteChanged();
        RepairClientCommand.NotifyCanExecuteChanged();
        ClearClientCacheCommand.NotifyCanExecuteChanged();
        InstallClientCommand.NotifyCanExecuteChanged();
        CancelUpdateCommand.NotifyCanExecuteChanged();
        ExecutePrimaryActionCommand.NotifyCanExecuteChanged();
        OpenClientFolderCommand.NotifyCanExecuteChanged();
        OpenLogsFolderCommand.NotifyCanExecuteChanged();
        BrowseClientFolderCommand.NotifyCanExecuteChanged();
        ToggleUserMenuCommand.NotifyCanExecuteChanged();
        OpenAccountsPanelCommand.NotifyCanExecuteChanged();
        OpenSettingsPanelCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        ToggleLanguageMenuCommand.NotifyCanExecuteChanged();
        SelectLauncherLanguageCommand.NotifyCanExecuteChanged();
        AddOrUpdateAccountCommand.NotifyCanExecuteChanged();
        ModifyAccountCommand.NotifyCanExecuteChanged();
        UpdatePrimaryAction();
    }

    partial void OnCanPlayChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLoginScreenVisible));
        OnPropertyChanged(nameof(IsMainScreenVisible));
        RepairClientCommand.NotifyCanExecuteChanged();
        ClearClientCacheCommand.NotifyCanExecuteChanged();
        // Logging out closes every overlay and shows the ready text; logging in clears Status.
        if (!value)
        {
            IsUserMenuOpen = false;
            IsLanguageMenuOpen = false;
            IsAccountsPanelOpen = false;
            IsSettingsPanelOpen = false;
            Status = T("status.ready");
        }
        else
        {
            Status = string.Empty;
        }

        UpdatePrimaryAction();
    }

    partial void OnPrimaryActionTextChanged(string value)
    {
        OnPropertyChanged(nameof(PrimaryActionDisplayText));
    }
    /// <summary>
    /// Each start or end of a login re-evaluates CanExecute for every command listed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    [NotifyCanExecuteChangedFor(nameof(QuickLoginCommand))]
    [NotifyCanExecuteChangedFor(nameof(CheckClientCommand))]
    [NotifyCanExecuteChangedFor(nameof(RepairClientCommand))]
    [NotifyCanExecuteChangedFor(nameof(ClearClientCacheCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallClientCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelUpdateCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExecutePrimaryActionCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenClientFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenLogsFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(BrowseClientFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleUserMenuCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenAccountsPanelCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenSettingsPanelCommand))]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleLanguageMenuCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectLauncherLanguageCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddOrUpdateAccountCommand))]
    [NotifyCanExecuteChangedFor(nameof(ModifyAccountCommand))]
    private bool isLoginInProgress;

    partial void OnIsLoginInProgressChanged(bool value)
    {
        OnPropertyChanged(nameof(AreInteractiveActionsEnabled));
        UpdatePrimaryAction();
    }
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginCommand))]
    [NotifyCanExecuteChangedFor(nameof(QuickLoginCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddOrUpdateAccountCommand))]
    [NotifyCanExecuteChangedFor(nameof(ModifyAccountCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExecutePrimaryActionCommand))]
    private bool isLoginRateLimited;

    partial void OnIsLoginRateLimitedChanged(bool value)
    {
        UpdatePrimaryAction();
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExecutePrimaryActionCommand))]
    private bool isLaunchingGame;

    partial void OnIsLaunchingGameChanged(bool value)
    {
        UpdatePrimaryAction();
        UpdateDiscordPresenceFromState();
    }
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearClientCacheCommand))]
    private bool isClientInstalled;

    /// <summary>
    /// Vrai si l'install locale semble corrompue (fichier requis manquant) mais que des fichiers sont
    /// présents - le bouton « Réparer » guide alors l'utilisateur vers une réinstallation.
    /// <c>-setup</c> est désormais compatible avec un dossier existant (Plasma Player 0.3.2a), mais
    /// l'UI reprend le terme "Réparer" pour guider l'utilisateur après une install incomplète.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RepairClientCommand))]
    private bool isClientRepairable;

    /// <summary>
    /// These hooks keep each watermark in step with focus; OnUsernameChanged and OnPasswordChanged
    /// do the same when the text changes.
    /// </summary>
    partial void OnIsLoginUsernameFocusedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLoginWatermark));
    }

    partial void OnIsLoginPasswordFocusedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPasswordWatermark));
    }

    partial void OnIsAccountUsernameFocusedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowAccountUsernameWatermark));
    }

    partial void OnIsAccountPasswordFocusedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowAccountPasswordWatermark));
    }

    partial void OnClientDirectorySettingChanged(string? value)
    {
        if (_loadingSettings)
        {
            return;
        }

        // The setting is trimmed into the config, and null becomes empty.
        _config.ClientDirectory = value?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(_config.ClientDirectory))
        {
            // The executable keeps its file name and moves into the new folder: a GameExecutable
            // "C:\old\game.exe" with folder "D:\Games" becomes "D:\Games\game.exe".
            _config.GameExecutable = Path.Combine(_config.ClientDirectory, Path.GetFileName(_config.GameExecutable));
        }

        SaveCurrentSettings();
        OnPropertyChanged(nameof(ClientPath));
        RefreshClientStatus();
        ApplyGlobalLanguageToClientIfAvailable();
        UpdatePrimaryAction();
    }

    partial void OnAutoLoginOnStartupSettingChanged(bool value)
    {
        if (_loadingSettings)
        {
            return;
        }

        _config.AutoLoginOnStartup = value;
        SaveCurrentSettings();
    }

    partial void OnRememberPasswordsSettingChanged(bool value)
    {
        if (_loadingSettings)
        {
            return;
        }

        _config.RememberPasswords = value;
        // Turning the option off erases all stored passwords at once.
        if (!value)
        {
            _accountStorage.ForgetAllPasswords(_state);
        }

        SaveCurrentSettings();
    }

    partial void OnMinimizeToTraySettingChanged(bool value)
    {
        if (_loadingSettings)
        {
            return;
        }

        SaveCurrentSettings();
    }

    partial void OnAllowMultipleClientsSettingChanged(bool value)
    {
        if (_loadingSettings)
        {
            return;
        }

        _logs.Launcher("SETTINGS allowMultipleClients=" + value);
        SaveCurrentSettings();
    }

    partial void OnSelectedTextureResolutionChanged(TextureResolutionOption? value)
    {
        // Ignored while loading, during a programmatic selection, when the id is unchanged, or
        // without a pack service.
        if (_loadingSettings || _settingTextureSelection || value is null || _hdPackService is null || value.Id == TextureResolutionSetting)
        {
            return;
        }

        // During a pack operation the refresh is posted, so the combo goes back to the current
        // setting once this change has finished.
        if (IsHdModeBusy)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshTextureResolutions);
            return;
        }

        // An installed pack is applied at once.
        if (_hdPackService.IsInstalled(value.Id))
        {
            ApplyTextureResolution(value.Id);
            return;
        }

        // Otherwise the combo is reset to the current setting and the download starts; the setting
        // switches only once the install succeeds.
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshTextureResolutions);
        _ = InstallTexturePackAsync(value.Id);
    }

    partial void OnHdModeStatusTextChanged(string? value)
    {
        OnPropertyChanged(nameof(HasHdModeStatus));
    }

    partial void OnIsHdModeBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsHdModeIdle));
    }

    partial void OnIsAccountEditorOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAccountEditorClosed));
    }

    partial void OnAccountsPanelErrorTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasAccountsPanelError));
    }

    partial void OnCurrentOperationTextChanged(string value)
    {
        OnPropertyChanged(nameof(ProgressHeadline));
        OnPropertyChanged(nameof(PrimaryActionDisplayText));
        UpdateDiscordPresenceFromState();
    }

    partial void OnDiscordUrlChanged(string value)
    {
        OnPropertyChanged(nameof(HasDiscordUrl));
    }

    partial void OnConnectionModeIndexChanged(int value)
    {
        // Negative indexes are never saved.
        if (_loadingSettings || value < 0)
        {
            return;
        }

        SaveCurrentSettings();
    }

    /// <summary>
    /// Loaded once for the whole type through LoadFlag.
    /// </summary>
    private static readonly Avalonia.Media.Imaging.Bitmap FrenchFlag = LoadFlag("avares://Miroro%20Launcher/Assets/Flags/fr.png");

    private static readonly Avalonia.Media.Imaging.Bitmap EnglishFlag = LoadFlag("avares://Miroro%20Launcher/Assets/Flags/gb.png");

    private static readonly Avalonia.Media.Imaging.Bitmap SpanishFlag = LoadFlag("avares://Miroro%20Launcher/Assets/Flags/es.png");
    /// <summary>
    /// Banner brushes used by WorldStatusBrush. Every state other than Online and Starting uses the
    /// offline brush.
    /// </summary>
    private static readonly IBrush WorldOnlineBrush = new SolidColorBrush(Color.Parse("#A9CF3B"));

    private static readonly IBrush WorldStartingBrush = new SolidColorBrush(Color.Parse("#E8B33A"));

    private static readonly IBrush WorldOfflineBrush = new SolidColorBrush(Color.Parse("#E0604C"));

    private async Task RefreshLauncherManifestLoopAsync()
    {
        // Refreshes the manifest every 10 minutes for the life of the process. The first refresh
        // waits a full interval, since startup already did one.
        while (true)
        {
            await Task.Delay(TimeSpan.FromMinutes(10));
            await RefreshLauncherManifestAsync();
        }
    }

    /// <summary>Le jeu rejoint le serveur par le proxy Zaap local.</summary>
    private const string HoteProxy = "127.0.0.1";
    /// <summary>Après une fermeture au démarrage : une réparation + relance automatique, pas plus.</summary>
    private const int RelancesSansModMax = 1;
    /// <summary>Fenêtre (en échantillons d'une seconde) du calcul du temps restant.</summary>
    private const int FenetreRestant = 10;

    // ------------------------------------------------------------------
    // Lancement du jeu
    // ------------------------------------------------------------------
    private async Task Play()
    {
        // Ignores presses while a launch is running.
        if (IsLaunchingGame)
        {
            return;
        }

        // The session account is preferred over the typed name.
        var compte = (string.IsNullOrWhiteSpace(_sessionInfoUsername) ? Username : _sessionInfoUsername).Trim();
        if (!CanPlay || compte.Length == 0)
        {
            Status = T("status.selectAccountToPlay");
            return;
        }

        if (!_gameLauncher.ClientExists())
        {
            Status = T("status.clientMissing");
            return;
        }

        if (IsPlayBlockedByOpenClient())
        {
            Status = T("status.clientAlreadyRunning");
            return;
        }

        // IsLaunchingGame disables the main button through its hook for the whole launch.
        IsLaunchingGame = true;
        Status = T("status.launching");
        var lance = false;
        try
        {
            lance = await LancerJeuAsync(compte);
        }
        catch (Exception ex)
        {
            _logs.Launcher("PLAY failed errorType=" + ex.GetType().Name + " " + ex.Message);
            Status = T("status.launchFailed");
        }
        finally
        {
            // Repasse le bouton principal et la présence Discord à l'état courant.
            IsLaunchingGame = false;
        }

        // HasRunningClient is queried live, so it is refreshed by hand.
        OnPropertyChanged(nameof(HasRunningClient));
        if (lance)
        {
            UpdateDiscordPresenceFromState();
        }
    }

    /// <summary>
    /// Jeton de jeu, fichiers critiques, configuration du client, proxy, Zaap local puis le jeu.
    /// Chaque refus laisse son message dans Status et renvoie false.
    /// </summary>
    private async Task<bool> LancerJeuAsync(string compte)
    {
        // Sans session locale, aucun appel : la session est terminée ici. Une session refusée par
        // le serveur est rendue par OnLauncherSessionLost.
        if (!_launcherSessions.HasSession(compte))
        {
            EndSessionAfterRefusal(compte);
            return false;
        }

        var reponse = await _launcherSessions.GameTokenAsync(compte);
        if (reponse.SessionDead)
        {
            // OnLauncherSessionLost (posté) remplace ce message par celui de la session perdue.
            Status = T("status.tokenRefused");
            return false;
        }

        if (!reponse.Success)
        {
            _logs.Launcher($"PLAY game token refused account={compte} http={reponse.StatusCode} error={reponse.Error}");
            // A 4xx answer with an error text names the account and the error, so a 403 with a
            // message shows the refusal text. A 500, or a 4xx without text, shows the generic
            // refusal.
            Status = reponse.StatusCode is >= 400 and < 500 && !string.IsNullOrWhiteSpace(reponse.Error)
                ? string.Format(T("status.playRefused"), compte, reponse.Error)
                : T("status.tokenRefused");
            return false;
        }

        // The token inside the Zaap block wins, and the top-level token fills it when it is blank.
        var bloc = reponse.Zaap ?? new ZaapBloc();
        if (string.IsNullOrWhiteSpace(bloc.GameToken))
        {
            bloc.GameToken = reponse.GameToken;
        }

        if (string.IsNullOrWhiteSpace(bloc.GameToken))
        {
            Status = T("status.noToken");
            return false;
        }

        // Fichiers du mod : contrôle approfondi (fichiers étrangers mis de côté, mod réparé) après
        // une fermeture au démarrage, sinon un dernier regard rapide.
        Status = T("status.modCheck");
        // Deep mode first makes sure the mod files are in place; a failure stops the launch.
        var approfondi = _controleApprofondiAuProchainJeu;
        if (approfondi && !await _clientUpdateService.EnsureModFilesAsync())
        {
            Status = T("status.modMissing");
            return false;
        }

        // Repair runs in deep mode or when the quick look finds files missing. Retry progress is
        // posted to Status, and any file still missing opens the antivirus panel.
        if (approfondi || !await FichiersDuModPresentsAsync())
        {
            var restants = await _clientUpdateService.RepairCriticalFilesWithRetriesAsync(approfondi,
                (essai, total) => Dispatcher.UIThread.Post(() =>
                    Status = string.Format(T("status.repairingGameFiles"), essai, total)));
            if (restants > 0)
            {
                Status = T("status.criticalFilesBlocked");
                OuvrirPanneauAntivirus(Status);
                return false;
            }
        }

        // The deep check is dropped only after the files have passed.
        _controleApprofondiAuProchainJeu = false;

        if (!_zaapProxy.EnsureStarted())
        {
            Status = T("status.zaapProxyUnavailable");
            return false;
        }

        var dossierClient = _gameLauncher.ResolveClientDirectory();
        // Rewrites the client's connection config so it points at the local proxy host and port.
        if (_clientConnectionConfig.Ensure(dossierClient, _config.ServerName, HoteProxy, _zaapProxy.Port,
                ClientConnectionConfigService.CinematicsUrl(_config.ApiBaseUrl)) == ClientConfigResult.Failed)
        {
            Status = T("status.clientConfigFailed");
            return false;
        }

        // The responder starts on the thread pool. A held port or a failure stops the launch with
        // its own message.
        switch (await Task.Run(_clientConfigResponder.Start))
        {
            case ClientConfigResponderResult.PortHeld:
                Status = T("status.localServerOnConfigPort");
                return false;
            case ClientConfigResponderResult.Failed:
                Status = T("status.clientConfigFailed");
                return false;
        }

        // Serveur de jeu : l'hôte de la réponse s'il est utilisable, sinon celui de la configuration.
        var serveurDeReponse = ClientConnectionConfigService.IsUsableServerHost(reponse.AuthHost ?? "") && reponse.AuthPort > 0;
        _zaapProxy.SetTarget(
            serveurDeReponse ? reponse.AuthHost!.Trim() : _config.Network.AuthServerHost,
            serveurDeReponse ? reponse.AuthPort : _config.Network.AuthServerPort);

        // 16 random bytes become a 32-character lowercase hex string, which is given both to the
        // local Zaap server and to the launched client so that the two match.
        var hash = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // The server reads the acceptance flag through a delegate, so later changes to the flag
        // take effect.
        if (!_zaapLocal.Start(_config.ZaapPort, hash, bloc, () => _fermetureDuJeuAcceptee))
        {
            Status = T("status.zaapProxyUnavailable");
            return false;
        }

        Status = T("status.launching");
        var lancement = await _gameLauncher.LaunchAsync(compte, _zaapLocal.Port, hash, _zaapProxy.Port,
            AllowMultipleClientsEffective);
        if (lancement is null)
        {
            // A null launch is explained by checking the causes again: client missing, client
            // already open, or otherwise a generic failure.
            Status = !_gameLauncher.ClientExists() ? T("status.clientMissing")
                : IsPlayBlockedByOpenClient() ? T("status.clientAlreadyRunning")
                : T("status.launchFailed");
            return false;
        }

        _logs.Launcher($"PLAY game started account={compte} pid={lancement.ProcessId}");
        Status = _worldStatus is WorldStatusKind.Offline or WorldStatusKind.Starting
            ? T("status.clientLaunchedWorldDown")
            : T("status.clientLaunched");
        return true;
    }

    /// <summary>Document servi au client sur le port de configuration : connectionHosts vers le proxy.</summary>
    private string BuildClientConfigDocument()
    {
        // Uses the same proxy host and port as the config written in LancerJeuAsync.
        return ClientConnectionConfigService.BuildDocument(_config.ServerName, HoteProxy, _zaapProxy.Port, null,
            ClientConnectionConfigService.CinematicsUrl(_config.ApiBaseUrl));
    }

    private void OnOwnedClientExited(AccountLaunchContext lancement)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _logs.Launcher("PLAY game closed account=" + lancement.Username);
            Status = string.Format(T("launchlog.exited"), lancement.Username);
            // A normal exit resets the automatic relaunch counter.
            _relancesSansMod = 0;
            OnPropertyChanged(nameof(HasRunningClient));
            UpdatePrimaryAction();
        });
    }

    /// <summary>
    /// Le jeu s'est fermé juste après son démarrage (mod absent, fichier bloqué…) : le prochain
    /// lancement fait le contrôle approfondi ; une fois, il est fait tout de suite avec relance.
    /// </summary>
    private void OnOwnedClientExitedEarly(AccountLaunchContext lancement)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _logs.Launcher("PLAY game closed at startup account=" + lancement.Username);
            _controleApprofondiAuProchainJeu = true;
            OnPropertyChanged(nameof(HasRunningClient));
            UpdatePrimaryAction();

            var compteDeLaSession = string.Equals(lancement.Username, _sessionInfoUsername.Trim(), StringComparison.OrdinalIgnoreCase);
            // One automatic relaunch is allowed, only for the session account and only while
            // nothing else runs. A second early exit in a row gives the closed-early message.
            if (_relancesSansMod < RelancesSansModMax && compteDeLaSession && CanPlay && !IsLaunchingGame && !IsUpdateBusy)
            {
                _relancesSansMod++;
                Status = T("status.modAutoRepair");
                _ = Play();
                return;
            }

            _relancesSansMod = 0;
            Status = T("status.gameClosedEarly");
        });
    }

    /// <summary>Levé sur un thread de minuterie par le service de sessions.</summary>
    private void OnLauncherSessionLost(string username, string reason)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Seule la session en cours rend la main ; un autre compte enregistré perd juste son jeton.
            if (!string.Equals(username.Trim(), _sessionInfoUsername.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _logs.Launcher("SESSION lost for an account not in use: " + username);
                return;
            }

            EndSessionAfterRefusal(username);
            // The reason text picks a more specific message than the expiry one; any other reason
            // keeps the expiry message.
            if (reason.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                Status = string.Format(T("session.passwordChanged"), username);
            }
            else if (reason.Contains("replaced", StringComparison.OrdinalIgnoreCase))
            {
                Status = string.Format(T("session.replaced"), username);
            }
        });
    }

    // ------------------------------------------------------------------
    // Détails du transfert (téléchargement / installation)
    // ------------------------------------------------------------------
    private void WireTransfer()
    {
        // Samples are only stored here; the one-second timer turns them into the displayed
        // figures.
        _clientUpdateService.DownloadSample += (courant, total, debit) => Dispatcher.UIThread.Post(() =>
        {
            _dlCourant = courant;
            _dlTotal = total;
            _dlDebit = debit;
            _dlEnCours = courant < total;
        });

        _clientUpdateService.InstallProgressChanged += pourcent => Dispatcher.UIThread.Post(() =>
        {
            _instPourcent = Math.Clamp(pourcent, 0, 100);
            _dlEnCours = false;
        });
    }

    /// <summary>Début d'opération : état remis à zéro et échantillonnage chaque seconde ; fin : arrêt.</summary>
    private void TransfertEtatOccupe(bool busy)
    {
        // A new operation resets every counter and the graph, then starts sampling. The end of the
        // operation stops the timer and closes the details panel.
        if (busy)
        {
            _dlCourant = _dlTotal = _dlDebit = _instDebit = _instCourantPrecedent = 0;
            _instPourcent = _debitLisse = 0;
            _dlEnCours = false;
            _debits.Clear();
            _fenetre.Clear();
            DebitBarres.Clear();
            DebitLigneInstallation = new AvaloniaList<Point>();
            if (_minuterieDebits is null)
            {
                _minuterieDebits = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _minuterieDebits.Tick += (_, _) => EchantillonTransfert();
            }

            _minuterieDebits.Start();
        }
        else
        {
            _minuterieDebits?.Stop();
            _dlEnCours = false;
            IsTransferDetailsOpen = false;
        }

        NotifierTransfert();
    }

    /// <summary>Un échantillon par seconde : débits, graphique et textes.</summary>
    private void EchantillonTransfert()
    {
        var instCourant = InstallOctets;
        // Install speed is the growth of InstallOctets since the last tick, and negative growth
        // counts as zero.
        _instDebit = Math.Max(0, instCourant - _instCourantPrecedent);
        _instCourantPrecedent = instCourant;
        // Exponential smoothing with weight 0.3 on the new sample: 10 MB/s followed by 20 MB/s
        // gives 13 MB/s. The first sample is taken as it is.
        _debitLisse = _debitLisse <= 0 ? _dlDebit : (_debitLisse * 0.7) + (_dlDebit * 0.3);

        _fenetre.Enqueue((Environment.TickCount64, _dlCourant, _instPourcent));
        while (_fenetre.Count > FenetreRestant)
        {
            _fenetre.Dequeue();
        }

        // The download bar drops to zero once downloading stops.
        _debits.Add((_dlEnCours ? _dlDebit : 0, _instDebit));
        if (_debits.Count > EchantillonsMax)
        {
            _debits.RemoveAt(0);
        }

        // Barres (téléchargement) et ligne (installation) sur la même échelle.
        var max = Math.Max(1, _debits.Max(d => Math.Max(d.Item1, d.Item2)));
        // max is at least 1, so an all-zero window never divides by zero. For example, a sample of
        // (2000, 500) with max 2000 gives a bar of 150 and a line point at y 112.5.
        DebitBarres.Clear();
        var ligne = new AvaloniaList<Point>();
        for (var i = 0; i < _debits.Count; i++)
        {
            DebitBarres.Add(new DebitEchantillon { HauteurTelechargement = _debits[i].Item1 / max * HauteurGraphique });
            // x advances by 330 / 59, about 5.59 per sample. Graph y grows downward, so the line
            // value is subtracted from the height.
            ligne.Add(new Point(i * LargeurGraphique / (EchantillonsMax - 1), HauteurGraphique - (_debits[i].Item2 / max * HauteurGraphique)));
        }

        DebitLigneInstallation = ligne;
        NotifierTransfert();
    }

    /// <summary>Octets installés, au prorata du pourcentage d'installation sur le total téléchargé.</summary>
    private long InstallOctets => (long)(_dlTotal * _instPourcent / 100);

    /// <summary>
    /// Rounds down after clamping, so 99.9 gives "99%".
    /// </summary>
    private static string Pourcent(double valeur) => $"{Math.Floor(Math.Clamp(valeur, 0, 100))}%";

    public bool HasTransfer => IsUpdateBusy && (_dlTotal > 0 || _instPourcent > 0);
    public string TransferDownloadAmount => Taille(_dlCourant);
    public string TransferDownloadTotal => Taille(_dlTotal);
    public string TransferInstallAmount => Taille(InstallOctets);
    public string TransferInstallTotal => Taille(_dlTotal);
    public double TransferDownloadPercent => _dlTotal > 0 ? Math.Clamp(_dlCourant * 100.0 / _dlTotal, 0, 100) : 0;
    public double TransferInstallPercent => _instPourcent;
    public string TransferDownloadPercentText => Pourcent(TransferDownloadPercent);
    public string TransferInstallPercentText => Pourcent(TransferInstallPercent);
    public string TransferDownloadSpeed => Taille((long)_debitLisse) + "/s";
    public string TransferInstallSpeed => Taille(_instDebit) + "/s";

    /// <summary>Moitié téléchargement, moitié installation ; sans téléchargement, l'installation seule.</summary>
    public double TransferOverallPercent => _dlTotal > 0
        ? (TransferDownloadPercent + TransferInstallPercent) / 2
        : TransferInstallPercent;

    public string TransferOverallPercentText => Pourcent(TransferOverallPercent);
    public double TransferOverallValue => TransferOverallPercent / 100;
    public string TransferDownloadText => TaillePaire(_dlCourant, _dlTotal);

    /// <summary>
    /// Temps restant d'après la fenêtre glissante : octets par seconde pendant le téléchargement,
    /// points de pourcentage par seconde pendant l'installation. Vide tant que rien n'avance.
    /// </summary>
    public string TransferRemainingText
    {
        get
        {
            // At least two samples are needed to measure a rate.
            if (_fenetre.Count < 2)
            {
                return "";
            }

            var (debut, dlDebut, instDebut) = _fenetre.Peek();
            var (fin, dlFin, instFin) = _fenetre.Last();
            // Worked example while downloading: a 9 s window going from 100 MB to 190 MB out of
            // 1000 MB gives (1000 - 190) * 9 / 90 = 81 s, shown as "1:21". Without progress the
            // rate is unknown and the text is empty.
            var secondes = (fin - debut) / 1000.0;
            var restant = _dlEnCours
                ? (dlFin > dlDebut ? (_dlTotal - dlFin) * secondes / (dlFin - dlDebut) : -1)
                : (instFin > instDebut ? (100 - instFin) * secondes / (instFin - instDebut) : -1);
            if (secondes <= 0 || restant < 0)
            {
                return "";
            }

            var duree = TimeSpan.FromSeconds(Math.Ceiling(restant));
            // Hours are shown only from one hour up.
            return T("transfer.remaining") + " " + (duree.TotalHours >= 1 ? duree.ToString(@"h\:mm\:ss") : duree.ToString(@"m\:ss"));
        }
    }

    /// <summary>Texte court du bouton « Détails » : quantité et débit, puis l'installation.</summary>
    public string TransferButtonDetail => _dlEnCours
        ? TransferDownloadText + " · " + TransferDownloadSpeed
        : T("transfer.installing") + " " + TransferInstallPercentText;
}

/// <summary>
/// One bar of the throughput graph. HauteurTelechargement is its height in graph units, from 0 to
/// 150.
/// </summary>
public sealed class DebitEchantillon
{
    public double HauteurTelechargement { get; init; }
}
