using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Miroro.Launcher.Models;
using Miroro.Launcher.Services;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Miroro.Launcher.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty]
    private string username = "";

    [ObservableProperty]
    private string password = "";

    [ObservableProperty]
    private string status = "";

    [ObservableProperty]
    private ObservableCollection<SavedAccount> accounts = new();

    [ObservableProperty]
    private ObservableCollection<LanguageOption> launcherLanguages = new();

    [ObservableProperty]
    private string loginButtonText = "";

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

    private string _versionClientNotifiee = "";
    private string _versionLauncherNotifiee = "";
    private readonly DateTime _debutNotifications = DateTime.UtcNow;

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

    [ObservableProperty]
    private string clientDirectorySetting = "";

    [ObservableProperty]
    private string allowMultipleClientsText = "";

    [ObservableProperty]
    private string minimizeToTrayText = "";

    [ObservableProperty]
    private string textureResolutionSetting = "1x";

    [ObservableProperty]
    private string textureResolutionText = "";

    [ObservableProperty]
    private string cancelTextureDownloadText = "";

    [ObservableProperty]
    private ObservableCollection<TextureResolutionOption> textureResolutions = new();

    private string _textureDownloadId = "";

    [ObservableProperty]
    private string hdModeStatusText = "";

    [ObservableProperty]
    private string accountUseText = "";

    [ObservableProperty]
    private string accountCurrentText = "";

    [ObservableProperty]
    private string accountsPanelErrorText = "";

    [ObservableProperty]
    private string currentOperationText = "";

    [ObservableProperty]
    private string discordUrl = "";

    private string _selectedAccountOriginalUsername = "";
    private string _clientLanguageStatusKey = "";
    private string _clientLanguageStatusArgument = "";
    private string _accountsPanelErrorKey = "";
    private string _lastAccountsPanelErrorUsername = "";
    private string _lastAccountsPanelErrorPassword = "";
    private string _sessionInfoUsername = "";
    private string _sessionPassword = "";
    private string _remoteClientVersion = "";
    /// <summary>
    /// The primary action starts as login, which makes the rate limit apply to it until the kind
    /// changes.
    /// </summary>
    private string _primaryActionKind = "login";
    private string _apiStatusError = "";
    /// <summary>
    /// The initial and maximum count of 1 allows one holder at a time, which serialises client
    /// maintenance work.
    /// </summary>
    private readonly SemaphoreSlim _clientMaintenanceGate = new(1, 1);
    private string _websiteUrlFromServer = "";

    [ObservableProperty]
    private string connectionModeText = "";

    [ObservableProperty]
    private string[] connectionModes = Array.Empty<string>();

    private readonly List<(double, double)> _debits = new();

    public ObservableCollection<DebitEchantillon> DebitBarres { get; } = new();

    [ObservableProperty]
    private AvaloniaList<Point> debitLigneInstallation = new();

    private readonly Queue<(long, long, double)> _fenetre = new();

    public MainWindowViewModel()
    {
        _config = LauncherConfig.Load();
        _logs = new LauncherLogService(_config);
        _logs.Launcher("START");
        _userSettingsService = new LauncherUserSettingsService(_config);
        var userSettings = _userSettingsService.Load(_config);
        // User settings are written into _config before the services below are built with that
        // same config.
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
        // The handler is attached before Start so that a session loss raised during startup still
        // reaches it.
        _launcherSessions.SessionLost += OnLauncherSessionLost;
        _launcherSessions.Start();
        _clientConnectionConfig = new ClientConnectionConfigService(_logs);
        _clientConfigResponder = new LocalClientConfigResponder(BuildClientConfigDocument, _logs, 18080);

        _gameLauncher.ClientExited += OnOwnedClientExited;
        _gameLauncher.ClientExitedEarly += OnOwnedClientExitedEarly;
        // _state is read at call time and is assigned only later in this constructor. Until then
        // the null-conditional yields a null language.
        _gameLauncher.ClientLanguageProvider = () => _state?.ClientLanguage;
        _authService.LanguageProvider = () => _state?.ClientLanguage;

        _hdPackService = new HdPackService(
            _config,
            () => _gameLauncher.ResolveClientDirectory(),
            text => _logs.Download(text));

        _gameLauncher.ReadableLogProvider = (key, args) =>
        {
            // Only the launch summary needs its third argument translated. Every other key is
            // formatted with its arguments unchanged.
            if (key != "launchlog.summary")
                return string.Format(T(key), args);

            var format = T(key);
            // The client flag in args[2] becomes a resolution key for the texture name. A value
            // that is unknown or not a string counts as "1x".
            var resolution = (args[2] as string) switch
            {
                "--hdReady" => "2x",
                "--4kReady" => "4x",
                _ => "1x"
            };
            return string.Format(format, args[0], args[1], TextureName(resolution));
        };

        _gameLauncher.ConnectionModeProvider = () => ConnectionModeIndex;
        // A texture argument is passed only when the pack for the selected resolution is
        // installed. Otherwise it is null, so a missing pack is never requested.
        _gameLauncher.TextureArgumentProvider = () =>
            _hdPackService.IsInstalled(TextureResolutionSetting)
                ? HdPackService.ArgumentOf(TextureResolutionSetting)
                : null;

        DiscordUrl = _config.DiscordInviteUrl;
        _discordPresence.Initialize();
        WireUpdateEvents();

        _state = _accountStorage.Load();
        LoadSettings(userSettings);
        LoadLauncherLanguages();
        // Localization must run before the T() lookups that follow, or they would be done in an
        // unloaded language.
        ApplyLocalization();
        ApplyGlobalLanguageToClientIfAvailable();
        LoadMaintenanceStatus();
        RefreshClientStatus();
        ApiStatusText = T("api.status.checking");
        // Accounts must be loaded before UpdatePrimaryAction and the SelectedAccount check, since
        // both depend on the selection.
        ReloadAccounts(PickStartupUsername());
        UpdatePrimaryAction();
        if (SelectedAccount != null)
            LoadSelectedAccount();

        // Both checks run in the background without being awaited, so the window opens before they
        // finish.
        _ = CheckApiStatusAsync();
        _ = RunStartupUpdateFlowAsync();
    }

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

    private string GetAccountLoginErrorKey(LoginResult result)
    {
        // The default differs from GetLoginErrorText. Here, unmapped kinds, including
        // InvalidCredentials, become the invalid-credentials key. There, they show as unavailable.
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
        // An explicit retryAfter wins; otherwise the time left on the active limit is used. For
        // example, 61 s left gives ceil(61/60) = 2 minutes. Zero or negative time is shown as 1
        // minute, so the text never reads "0".
        var delay = retryAfter ?? _loginRateLimitUntilUtc - DateTime.UtcNow;
        // The inner Max keeps an expired deadline from producing a negative count. The outer Max
        // sets the floor at 1 minute.
        var minutes = Math.Max(1, (int)Math.Ceiling(Math.Max(0, delay.TotalSeconds) / 60d));
        return string.Format(T("login.error.rateLimited"), minutes);
    }

    private void ApplyLoginFailure(LoginResult result)
    {
        if (result.FailureKind == LoginFailureKind.RateLimited)
        {
            // The server may send no retry hint. In that case the limit still lasts 5 minutes.
            BeginLoginRateLimit(result.RetryAfter ?? TimeSpan.FromMinutes(5));
            return;
        }

        // Rate limiting is handled above so that it starts the countdown. Every other failure only
        // sets the status text once.
        Status = GetLoginErrorText(result);
    }

    private void BeginLoginRateLimit(TimeSpan retryAfter)
    {
        // A zero or negative hint would end the limit at once, so the same 5-minute default as a
        // missing hint is used instead.
        if (retryAfter <= TimeSpan.Zero) retryAfter = TimeSpan.FromMinutes(5);

        var until = DateTime.UtcNow + retryAfter;
        // A new limit that ends no later than the one already running does not replace it. Only
        // the text is refreshed, so a shorter server hint cannot shorten the wait.
        if (IsLoginRateLimited && until <= _loginRateLimitUntilUtc)
        {
            Status = FormatRateLimitText();
            return;
        }

        _loginRateLimitUntilUtc = until;
        // The previous countdown is cancelled before the deadline is replaced, so only one
        // countdown loop runs at a time.
        _loginRateLimitCts?.Cancel();
        _loginRateLimitCts?.Dispose();
        _loginRateLimitCts = new CancellationTokenSource();
        IsLoginRateLimited = true;
        Status = FormatRateLimitText();
        // The countdown is tied to this exact deadline and token. It is not awaited, and the
        // method returns while the limit is still active.
        _ = RunLoginRateLimitCountdownAsync(until, _loginRateLimitCts.Token);
    }

    private async Task RunLoginRateLimitCountdownAsync(
        DateTime expectedUntilUtc,
        CancellationToken cancellationToken)
    {
        try
        {
            // The text is refreshed every second until the deadline, which keeps the minute count
            // current.
            while (DateTime.UtcNow < expectedUntilUtc)
            {
                // Cancellation makes Task.Delay throw OperationCanceledException. The catch below
                // ends the loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // A countdown for a replaced deadline keeps running until it is cancelled.
                    // This check stops it from overwriting the text of the newer limit.
                    if (IsLoginRateLimited && _loginRateLimitUntilUtc == expectedUntilUtc)
                        Status = FormatRateLimitText();
                });
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The limit is lifted only if this loop's deadline is still the current one, so a
                // stale countdown cannot end a newer limit early.
                if (_loginRateLimitUntilUtc != expectedUntilUtc) return;
                IsLoginRateLimited = false;
                // The status goes back to connected or ready depending on CanPlay, instead of
                // keeping the rate-limit message.
                Status = CanPlay ? T("status.connected") : T("status.ready");
            });
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Update is refused while a login, another update or client maintenance is running, or when no
    /// client is installed.
    /// </summary>
    private bool CanRunUpdateCommand()
        => CanPlay && !IsUpdateBusy && !IsLoginInProgress
           && IsClientInstalled && !_isClientMaintenanceInProgress;

    private bool CanRepairClient()
        => CanPlay && !IsUpdateBusy && !IsLoginInProgress
           && IsClientInstalled && IsClientRepairable && !_isClientMaintenanceInProgress;

    /// <summary>
    /// The rate limit blocks the primary action only while that action is the login. Other kinds,
    /// such as playing, stay available.
    /// </summary>
    private bool CanRunPrimaryAction()
        => !IsUpdateBusy && !IsLoginInProgress && !IsLaunchingGame
           && (_primaryActionKind != "login" || !IsLoginRateLimited);

    private bool CanRunLogin()
        => !IsUpdateBusy && !IsLoginInProgress && !IsLoginRateLimited;

    private void WireUpdateEvents()
    {
        // Service events are marshalled to the UI thread before bound properties change. Post
        // queues the change and does not wait for it.
        _clientUpdateService.StatusChanged += text => Dispatcher.UIThread.Post(() =>
        {
            var displayText = MapUpdateOperationText(text);
            UpdateStatus = displayText;
            CurrentOperationText = displayText;
        });

        // Reported values are clamped so that the bar always stays between 0 and 100.
        _clientUpdateService.ProgressChanged += value => Dispatcher.UIThread.Post(() =>
            Progress = Math.Clamp(value, 0, 100));

        _clientUpdateService.StageProgressChanged += value => Dispatcher.UIThread.Post(() =>
            StageProgress = Math.Clamp(value, 0, 100));

        _clientUpdateService.DetailsChanged += text => Dispatcher.UIThread.Post(() =>
            UpdateDetails = MapUpdateDetailsText(text));

        WireTransfer();

        _clientUpdateService.BytesProgressChanged += (current, total) => Dispatcher.UIThread.Post(() =>
        {
            // Raw byte counts must not replace a detail line that already shows an ETA.
            if (!string.IsNullOrWhiteSpace(UpdateDetails)
                && UpdateDetails.Contains("ETA", StringComparison.OrdinalIgnoreCase))
                return;
            // When the total is unknown (0 or less), only the downloaded amount is shown.
            UpdateDetails = total > 0
                ? FormatBytes(current) + " / " + FormatBytes(total)
                : FormatBytes(current);
        });
    }

    // Etapes exposees a l'utilisateur. Les messages internes ne montrent que l'etape generale.
    private string MapUpdateOperationText(string status)
    {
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
        // "MISE" is tested last, after every more specific stage word.
        if (status.Contains("MISE", StringComparison.OrdinalIgnoreCase))
            return T("update.stage.update");

        // An unrecognised status falls back to the generic installation stage.
        return T("update.stage.installation");
    }
}
