using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Miroro.Launcher.Models;
using Miroro.Launcher.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Miroro.Launcher.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    // Met l'installation en attente : le lanceur mis à jour est appliqué et relancé par un utilitaire externe.
    private void BloquerPourMiseAJourLauncher(string versionPubliee, bool essayerMaintenant = false)
    {
        // A blank published version becomes "?". The launcher still counts as blocked, and the
        // format string still has something to show.
        _launcherVersionObligatoire = string.IsNullOrWhiteSpace(versionPubliee) ? "?" : versionPubliee.Trim();

        // Runs on the UI thread because bound properties change here, and this is also reached
        // from the background manifest check.
        Dispatcher.UIThread.Post(() =>
        {
            _logs.Launcher("LAUNCHER UPDATE mandatory remote=" + _launcherVersionObligatoire + " local=" + LauncherSelfUpdaterBase.VersionLocale());
            _launcherUpdateBlocked = true;
            Status = string.Format(T("launcher.update.mandatory"), _launcherVersionObligatoire);
            UpdateStatus = Status;
            UpdatePrimaryAction();

            // Installs automatically only when the caller asks for it and nothing would be
            // interrupted: no update or launch in progress and no game client open. The flag stops
            // a second call from starting a parallel attempt.
            if (essayerMaintenant && !_miseAJourAutoEnCours && !IsUpdateBusy && !IsLaunchingGame && !_gameLauncher.IsAnyClientRunning)
            {
                _miseAJourAutoEnCours = true;
                _logs.Launcher("LAUNCHER UPDATE automatic (no game running)");
                // The continuation runs whether the attempt finishes, fails or returns early after
                // showing the confirmation, so the flag is always reset and a later check can try
                // again.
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
            // Returns after showing the panel. ConfirmerMiseAJourLauncher records consent and
            // calls back in; AnnulerMiseAJourLauncher leaves the launcher blocked.
            ConfirmPanelTitleText = T("confirm.launcherUpdate.title");
            ConfirmPanelText = T("confirm.launcherUpdate.text");
            ConfirmPanelContinueText = T("confirm.launcherUpdate.continue");
            ConfirmPanelCancelText = T("confirm.launcherUpdate.cancel");
            IsConfirmPanelOpen = true;
            _logs.Launcher("LAUNCHER UPDATE asked while a game is running: confirmation shown");
            return;
        }

        // Consent is used once: it is cleared before the attempt, so a later call made while a
        // game is open asks again.
        _fermetureDuJeuAcceptee = false;
        try
        {
            IsPrimaryActionEnabled = false;
            Status = T("launcher.update.inProgress");
            var resultat = await _launcherSelfUpdateService.CheckAndPrepareAsync();
            if (resultat.UpdateRequired && _launcherSelfUpdateService.LaunchExternalUpdater(resultat))
            {
                // Lancement externe prêt : le process actuel doit libérer ses fichiers (dont Miroro.exe).
                UpdateStatus = T("launcher.update.restart");
                try
                {
                    // Shutdown gets at most 20 seconds. A timeout from WaitAsync or any shutdown
                    // error is only logged, and the exit still happens so the external updater can
                    // replace the files.
                    await ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(20));
                }
                catch (Exception ex)
                {
                    _logs.Launcher("LAUNCHER UPDATE shutdown before exit failed: " + ex.GetType().Name);
                }

                // The system notification is removed before Environment.Exit, which ends the
                // process here and never returns to this method.
                NotificationSysteme.Retirer();
                Environment.Exit(0);
                return;
            }

            // Reached when no update is required or the external updater could not be started; the
            // player is pointed to the website with the published version.
            Status = string.Format(T("launcher.update.manual"), _launcherVersionObligatoire, _config.WebsiteUrl);
        }
        catch (Exception ex)
        {
            _logs.Launcher("LAUNCHER UPDATE manual click failed: " + ex.GetType().Name + " " + ex.Message);
            Status = string.Format(T("launcher.update.manual"), _launcherVersionObligatoire, _config.WebsiteUrl);
        }

        UpdatePrimaryAction();
    }

    // Récupère la version du client + les liens du site depuis remote-version.json (joignable aussi
    // en maintenance) et applique le résultat. Échec silencieux : on garde la version déjà affichée.
    private async Task RefreshLauncherManifestAsync()
    {
        // When this build has no manifest check, the skip is logged once per instance, not on
        // every refresh.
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
            // With no parsed client config, a minimal one is built from the check result. The
            // links then fall back to local config, and maintenance takes the default value.
            var information = _clientUpdateService.LastClientConfig ?? new RemoteClientInfo { ClientVersion = resultat.RemoteClientVersion };
            await Dispatcher.UIThread.InvokeAsync(() => ApplyRemoteClientConfig(information));

            // Le manifeste doit exposer une version plus récente que le lanceur réellement en cours d'exécution.
            var versionLauncherPubliee = _clientUpdateService.LastManifest?.Launcher?.Version;
            // Blocks only when self-update is enabled and the published version is strictly newer
            // than the running one. No automatic install is started from this path.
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
        // Null or blank input gives false. Only absolute http or https URIs pass; any other scheme
        // or a relative value is rejected.
        return Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    // Applique la config reçue : version du client, liens (site / Discord) et état de maintenance.
    private void ApplyRemoteClientConfig(RemoteClientInfo config)
    {
        // Liens : seulement ceux fournis par le serveur (http(s)) ; sinon on garde la valeur de secours de la config locale.
        DiscordUrl = IsSafeExternalUrl(config.DiscordUrl) ? config.DiscordUrl!.Trim() : _config.DiscordInviteUrl;
        // The server website link is kept only when it differs from the local WebsiteUrl.
        // Otherwise the field is empty, meaning no server-specific link.
        _websiteUrlFromServer = IsSafeExternalUrl(config.WebsiteUrl)
                                && !string.Equals(config.WebsiteUrl!.Trim(), _config.WebsiteUrl, StringComparison.Ordinal)
                                ? config.WebsiteUrl!.Trim()
                                : "";
        // These properties are computed from the fields above, so they must be raised by hand
        // after the fields change.
        OnPropertyChanged(nameof(HasDiscordUrl));
        OnPropertyChanged(nameof(WebsiteUrl));
        OnPropertyChanged(nameof(HasWebsiteUrl));

        IsMaintenance = config.Maintenance;
        // A non-blank server message wins; otherwise a localized text matching the maintenance
        // flag is shown.
        MaintenanceMessage = string.IsNullOrWhiteSpace(config.MaintenanceMessage)
            ? T(config.Maintenance ? "maintenance.inProgress" : "maintenance.none")
            : config.MaintenanceMessage!.Trim();

        // Un lanceur obsolète n'est plus exécuté : la version publiée pilote l'état bloquant.
        _launcherUpdateBlocked = _launcherVersionObligatoire is not null;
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

        // The "api_unreachable" code is replaced by a localized text; any other error code is
        // shown as received.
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
        // Repair is offered for Broken or ManagedProfileRequired. _clientNeedsRepair is set only
        // for Broken, and only in UpdatePrimaryAction.
        IsClientRepairable = state is ClientInstallationState.Broken or ClientInstallationState.ManagedProfileRequired;
        _clientNeedsInstall = !installed;
        // Needs an installed client and a known remote version. With no remote version yet, no
        // update is ever requested.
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
            // Without an install, a repair flag left over from an earlier state is cleared.
            _clientNeedsRepair = false;
            ClientInstalledText = T("client.status.notInstalled");
            ClientStateText = status.DirectoryExists
                ? T("client.status.missingExecutable")
                : string.Format(T("status.clientFolderMissing"), status.ClientDirectory);
        }
    }

    /// <summary>
    /// Recomputes the install state on every call, then picks one button by priority: blocked
    /// launcher with a known version, blocked launcher without one, maintenance, busy, not
    /// installed, client update, not logged in, play.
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
            // The _primaryActionKind strings must match the cases in ExecutePrimaryAction.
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
            // While busy, only the enabled state changes; the previous kind and label stay as they
            // were.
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
            // "login" has no case in ExecutePrimaryAction, so it would fall to the default status
            // if it were ever run.
            IsPrimaryActionEnabled = false;
        }
        else
        {
            _primaryActionKind = "play";
            PrimaryActionText = T("primary.play");
            IsPrimaryActionEnabled = !IsLaunchingGame && !IsPlayBlockedByOpenClient();
        }

        // The tooltip depends on _primaryActionKind and the client checks, not on an observable
        // property, so it is raised by hand.
        OnPropertyChanged(nameof(PrimaryActionTooltip));

        // Each launcher version and each client version is announced once, because the announced
        // value is kept. A newly published version is announced again. The launcher notice wins,
        // so at most one notification is shown per call.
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
        string? clientDirectory;
        try
        {
            clientDirectory = _gameLauncher.ResolveClientDirectory();
        }
        catch (Exception)
        {
            clientDirectory = "";
        }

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
            // When the check itself fails, true is returned, so play goes ahead.
            return true;
        }
    }

    // Message d'erreur de mise à jour + les fichiers bloqués détaillés (un par ligne)
    private string TexteFichiersBloques(UpdateException ex)
    {
        // The key is built from ex.Kind, so every kind needs an "update.error.<Kind>" translation.
        var texte = T("update.error." + ex.Kind);
        if (ex.Files.Count == 0)
        {
            return texte;
        }

        // At most 8 files are listed. For example, 11 blocked files give 8 lines plus a "3 more"
        // line.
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
        // The panel is closed and consent recorded before re-entering, so the next call skips the
        // confirmation and may end the process.
        IsConfirmPanelOpen = false;
        _fermetureDuJeuAcceptee = true;
        _logs.Launcher("LAUNCHER UPDATE confirmed by the player: the game will be closed");
        await MettreAJourLauncherMaintenantAsync();
    }

    [RelayCommand]
    private void AnnulerMiseAJourLauncher()
    {
        IsConfirmPanelOpen = false;
        _logs.Launcher("LAUNCHER UPDATE cancelled by the player (game kept open)");
    }

    [RelayCommand]
    private void OuvrirDossierJournaux()
    {
        try
        {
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
        // The 60-second window is measured in UTC from _debutNotifications, so local clock or time
        // zone changes do not shift it.
        if (DateTime.UtcNow - _debutNotifications < TimeSpan.FromSeconds(60))
        {
            _logs.Launcher("NOTIFY skipped at startup: " + texte);
            return;
        }

        NotificationSysteme.Montrer("Miroro", texte, _logs.Launcher);
    }

    private void UpdateDiscordPresenceFromState()
    {
        var state = T("discord.state.login");
        var details = T("discord.details.launcher");

        if (IsLaunchingGame)
        {
            state = T("discord.state.inGame");
            details = T("discord.details.inGame");
        }
        else if (IsUpdateBusy)
        {
            // The stage is found by comparing the localized operation text, so both sides must use
            // the current language. Any other text is reported as an update.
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
        // In single-client mode, any running client blocks play; otherwise only a client already
        // open for this account does.
        if (!AllowMultipleClientsEffective)
        {
            return _gameLauncher.IsAnyClientRunning;
        }

        // Compte unique : on bloque si le compte sélectionné (ou celui de la session) a déjà un client ouvert
        var account = string.IsNullOrWhiteSpace(_sessionInfoUsername) ? Username.Trim() : _sessionInfoUsername;
        // An empty account name never blocks play.
        return !string.IsNullOrWhiteSpace(account) && _gameLauncher.IsAccountRunning(account);
    }

    public string? PrimaryActionTooltip
    {
        get
        {
            // The tooltip appears only for the play action, when it is blocked by an open client
            // and no launch is in progress.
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
        switch (_primaryActionKind)
        {
            // Install and client update share InstallClient.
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
                // The block is cleared before the startup flow runs again. That flow can set it
                // again through BloquerPourMiseAJourLauncher.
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
        // The logs folder is created first, so opening it works even before anything has been
        // logged.
        Directory.CreateDirectory(logsPath);
        OpenFolder(logsPath, T("status.logsFolderOpened"));
    }

    private void OpenFolder(string folder, string successStatus)
    {
        try
        {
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
            // The first attempt hands the URL to the shell. If it succeeds, the fallback is
            // skipped.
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

            _logs.Launcher("LINK open ok (repli) " + url);
        }
        catch (Exception exRepli)
        {
            _logs.Launcher("LINK open failed (repli) " + url + " errorType=" + exRepli.GetType().Name);
            // When both attempts throw, the URL is shown as the status so the player can still
            // reach it.
            Status = url;
        }
    }

    // ------------------------------------------------------------------
    // Outils internes
    // ------------------------------------------------------------------
    private string T(string key)
    {
        // Texts follow the language saved in _state, so replacing _state can change every later
        // translation.
        return _localizationService.Translate(_state.LauncherLanguage, key);
    }

    private static bool IsTechnicalLoginStatus(string status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return false;
        }

        // Case-insensitive substring match: any status containing, for example, "connection" or
        // "exception" counts as technical, including French system messages.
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
        // Compared against all three languages, because a status set before a language switch
        // keeps its old text.
        return IsReadyStatus(status)
               || status == _localizationService.Translate("fr", "status.connected")
               || status == _localizationService.Translate("en", "status.connected")
               || status == _localizationService.Translate("es", "status.connected");
    }

    private bool IsReadyStatus(string status)
    {
        // A blank status counts as ready.
        return string.IsNullOrWhiteSpace(status)
               || status == _localizationService.Translate("fr", "status.ready")
               || status == _localizationService.Translate("en", "status.ready")
               || status == _localizationService.Translate("es", "status.ready");
    }

    private static Bitmap LoadFlag(string uri)
    {
        // uri must be absolute; new Uri throws otherwise, and a missing asset also throws.
        return new Bitmap(AssetLoader.Open(new Uri(uri)));
    }

    private void LoadSelectedAccount()
    {
        if (SelectedAccount is null)
        {
            return;
        }

        Username = SelectedAccount.Username;
        Password = _accountStorage.GetPassword(SelectedAccount);
        // The original name is kept so a rename in the editor can still find the stored entry.
        _selectedAccountOriginalUsername = SelectedAccount.Username;
        Status = string.Empty;
    }

    // Connexion automatique au démarrage si les identifiants sont enregistrés
    private async Task StartZaapAndAutoLoginAsync()
    {
        // On démarre le proxy Zaap local
        if (!_zaapProxy.EnsureStarted())
        {
            // Not fatal at startup; play will try the proxy again.
            _logs.Launcher("ZAAP proxy could not open any local port at startup; Play will retry");
        }

        // Auto-login needs a selected account with a stored password, and it never starts the
        // game.
        if (_config.AutoLoginOnStartup && SelectedAccount is not null && !string.IsNullOrWhiteSpace(Password))
        {
            await LoginInternalAsync(triggerPlayOnSuccess: false);
        }
    }

    // ------------------------------------------------------------------
    // Comptes enregistrés (CRUD) — le compte actif peut se modifier / supprimer depuis l'interface
    // ------------------------------------------------------------------
    [RelayCommand]
    private void OpenAddAccountEditor()
    {
        // Clearing both the selection and the original name makes the next save an add rather than
        // an edit.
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
        // The same rejected login and password pair is not sent again, and a click while
        // validation runs is ignored.
        if (IsSameAccountsPanelError("account.invalidCredentials", loginToValidate, passwordToValidate) || _isAccountValidationInProgress)
        {
            return;
        }

        // Both flags are reset in finally, so the form is re-enabled even if LoginAsync throws.
        _isAccountValidationInProgress = true;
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
        // The session token is stored only when a non-empty Token came back.
        if (result.Success && !string.IsNullOrWhiteSpace(result.Token))
        {
            _launcherSessions.Store(loginToValidate, result.SessionToken);
        }
        if (!result.Success || string.IsNullOrWhiteSpace(result.Token))
        {
            if (result.FailureKind == LoginFailureKind.RateLimited)
            {
                // Without a RetryAfter value, the wait is 5 minutes.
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
        // It is an edit when an account is selected or an original name was kept from the editor;
        // otherwise it is an add.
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
            _accountStorage.Upsert(_state, username, passwordToValidate, _config.RememberPasswords, asCurrent: false);
        }

        _state = _accountStorage.Load();
        // A single remaining account becomes the current one automatically.
        if (_state.Accounts.Count == 1)
        {
            _accountStorage.SetCurrentAccount(_state, _state.Accounts[0].Username);
        }

        FollowEditedSessionAccount(originalUsername, username, passwordToValidate);
        ReloadAccounts(username);
        IsAccountEditorOpen = false;
        _accountsPanelErrorKey = "";
        // The remembered failed pair is cleared, so the same credentials are not treated as
        // already rejected.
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

        // The name is captured first, because SelectedAccount changes when the list reloads.
        var removedUsername = SelectedAccount.Username;
        _launcherSessions.LogoutAsync(removedUsername, TimeSpan.FromSeconds(5));
        _accountStorage.Remove(_state, removedUsername);
        _state = _accountStorage.Load();
        if (_state.Accounts.Count == 1)
        {
            _accountStorage.SetCurrentAccount(_state, _state.Accounts[0].Username);
        }
        // Reloaded after SetCurrentAccount so the list picks up the new current account.
        _state = _accountStorage.Load();
        ReloadAccounts(PickStartupUsername());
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

        // The old name is resolved the same way as in AddOrUpdateAccount: the kept original name
        // first, then the selection.
        var oldUsername = !string.IsNullOrWhiteSpace(_selectedAccountOriginalUsername)
            ? _selectedAccountOriginalUsername
            : SelectedAccount?.Username ?? Username;
        var newUsername = Username.Trim();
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
        // With no active session, there is nothing to follow.
        if (string.IsNullOrWhiteSpace(_sessionInfoUsername))
        {
            return;
        }

        // Case-insensitive match on the old or new name, so a rename still updates the session.
        if (!_sessionInfoUsername.Equals(oldUsername.Trim(), StringComparison.OrdinalIgnoreCase)
            && !_sessionInfoUsername.Equals(newUsername.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _sessionInfoUsername = newUsername.Trim();
        _sessionPassword = password;
        // The displayed time stays the original session time, not the time of the edit.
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

        CloseOverlay();
        CanPlay = false;

        ReloadAccounts(username);
        LoadSelectedAccount();
        // If the reload selects no account, the refused name stays in the login field.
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

        SelectedAccount = account;
        LoadSelectedAccount();
        _accountsPanelErrorKey = "";
        AccountsPanelErrorText = "";
        IsAccountEditorOpen = true;
        AccountEditorFocusRequested?.Invoke("username");
    }

    private bool IsSameAccountsPanelError(string key, string username, string password)
    {
        // Also compares the displayed text with T(key), so after a language change the same error
        // is shown again.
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
        // The same error for the same input does not move focus again.
        if (IsSameAccountsPanelError(key, username, password))
        {
            return;
        }

        _accountsPanelErrorKey = key;
        _lastAccountsPanelErrorUsername = username;
        _lastAccountsPanelErrorPassword = password;
        AccountsPanelErrorText = T(key);
        // Focus moves to the field named by focusTarget, "username" or "password".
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
        // RemoveAccount works on SelectedAccount, which was just set to this row.
        RemoveAccount();
    }
}
