using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Miroro.Launcher.Models;
using Miroro.Launcher.Services;
using Miroro.Update;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Miroro.Launcher.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private string DetailEspaceDisque(UpdateException ex)
    {
        // Detail must carry both required= and free= byte counts; otherwise no extra text is
        // shown.
        var required = System.Text.RegularExpressions.Regex.Match(ex.Detail, "required=(\\d+)");
        var free = System.Text.RegularExpressions.Regex.Match(ex.Detail, "free=(\\d+)");
        return required.Success && free.Success
            ? string.Format(T("update.error.diskDetail"), FormatBytes(long.Parse(required.Groups[1].Value)), FormatBytes(long.Parse(free.Groups[1].Value)))
            : "";
    }

    private string MapUpdateDetailsText(string details)
    {
        // Prefixes are compared ignoring case. The first match has its text swapped for the
        // localized word and the remainder kept. For example, "Extraction 3/10" keeps "3/10".
        // Unmatched text is returned unchanged.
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
    private string TextureLabel(string id, string? state = null)
    {
        var service = _hdPackService;
        if (id == "1x" || service == null) return TextureName(id) + " · " + T("settings.textures.state.included");
        // Before the server list has loaded, _texturesOnServer is null and the comparison yields
        // true, so packs read as missing (downloadable). After a failed load the dictionary is
        // empty, so packs read as unavailable.
        state ??= service.IsInstalled(id) ? T("settings.textures.state.installed")
            : service.IsConfigured && _texturesOnServer?.ContainsKey(id) != false ? T("settings.textures.state.missing")
            : T("settings.textures.state.unavailable");
        // Size in GiB (2^30 bytes). For example, 3221225472 bytes shows as 3.0.
        return TextureName(id) + " · " + string.Format(T("settings.textures.size"), (service.SizeOf(id) / 1073741824d).ToString("0.0")) + " · " + state;
    }

    private void RefreshTextureResolutions()
    {
        if (_hdPackService == null) return;
        // The flag stays raised for the whole rebuild and is lowered in finally even if labeling
        // throws.
        _settingTextureSelection = true;
        try
        {
            if (TextureResolutions.Count == 0)
                TextureResolutions = new(HdPackService.Resolutions.Select(id => new TextureResolutionOption { Id = id }));
            foreach (var row in TextureResolutions)
                if (!IsHdModeBusy || row.Id != _textureDownloadId)
                    row.Label = TextureLabel(row.Id);
            // Falls back to the first entry when the saved id is not in the list.
            SelectedTextureResolution = TextureResolutions.FirstOrDefault(x => x.Id == TextureResolutionSetting) ?? TextureResolutions.FirstOrDefault();
        }
        finally { _settingTextureSelection = false; }
    }

    private async Task RefreshTexturesOnServerAsync()
    {
        var service = _hdPackService;
        if (service == null || !service.IsConfigured) return;
        try
        {
            // The server query is abandoned after 20 s. The source is disposed only after the
            // awaited call ends.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            _texturesOnServer = await Task.Run(() => service.LoadAvailableAsync(limit.Token));
        }
        catch (Exception ex)
        {
            // An empty list, not null, marks the query as done. ApplyLocalization then does not
            // retry, and uninstalled packs show as unavailable.
            _texturesOnServer = new Dictionary<string, long>();
            _logs.Download("HD-PACK list failed " + ex.GetType().Name + " " + ex.Message);
        }
        // A refresh during a download would also reset the selection, so it waits until the
        // install finishes.
        if (!IsHdModeBusy) RefreshTextureResolutions();
    }

    private void ApplyTextureResolution(string id)
    {
        TextureResolutionSetting = id;
        SaveCurrentSettings();
        _logs.Launcher("SETTINGS textureResolution=" + id);
        HdModeStatusText = string.Format(T("settings.textures.switched"), TextureName(id));
        RefreshTextureResolutions();
    }


    [RelayCommand] private void CancelTextureDownload() => _hdPackCancellation?.Cancel();
    private string TextureErrorText(Exception ex, bool remote, out bool network)
    {
        network = false; var error = ex.Message ?? "";
        // Service errors are identified by exact message text before the UpdateException kind is
        // consulted.
        if (error is "hd_pack_unavailable" or "hd_pack_manifest_missing" or "hd_pack_not_configured") return T("settings.textures.unavailable");
        if (error == "hd_pack_file_corrupt") return T("settings.textures.corrupt");
        // A manifest HTTP error is always treated as network, even when the source is not remote.
        if (error.StartsWith("hd_pack_manifest_http_", StringComparison.Ordinal)) { network = true; return T("settings.textures.network"); }
        var update = UpdateException.Wrap(ex);
        switch (update.Kind)
        {
            case UpdateErrorKind.InsufficientDisk:
                // Detail is the needed size in bytes, shown in GiB with a floor of 0.1. For
                // example, 52428800 bytes shows as 0.1, not 0.0. A missing or non-positive value
                // gives the generic disk-full text.
                return long.TryParse(update.Detail, out var need) && need > 0
                    ? string.Format(T("settings.textures.diskFullNeed"), Math.Max(.1, need / 1073741824d).ToString("0.0"))
                    : T("settings.textures.diskFull");
            case UpdateErrorKind.BadHash: return T("settings.textures.corrupt");
            case UpdateErrorKind.CommitFileLocked or UpdateErrorKind.CommitClaim or UpdateErrorKind.CommitCreate:
                return T("settings.textures.locked");
            case UpdateErrorKind.Timeout or UpdateErrorKind.Http404 or UpdateErrorKind.Http5xx or UpdateErrorKind.NetworkError:
                // Network-type failures count as retryable only for a remote source. Locally they
                // are reported as unexpected.
                network = remote; return remote ? T("settings.textures.network") : T("settings.textures.unexpected");
            default:
                if (error.StartsWith("hd_pack_", StringComparison.Ordinal)) return string.Format(T("settings.textures.failed"), error);
                // Runs only when no earlier rule matched; network is set only for remote sources.
                if (remote && ex is IOException or HttpRequestException or System.Net.Sockets.SocketException) { network = true; return T("settings.textures.network"); }
                return T("settings.textures.unexpected");
        }
    }

    private async Task InstallTexturePackAsync(string id)
    {
        var service = _hdPackService;
        // The busy check keeps a second install from starting while one is running.
        if (service == null || IsHdModeBusy) return;
        if (!service.IsConfigured) { HdModeStatusText = T("settings.textures.unavailable"); return; }
        // Installing is refused while any game client is running.
        if (_gameLauncher.IsAnyClientRunning) { HdModeStatusText = T("settings.textures.clientRunning"); return; }
        _textureDownloadId = id; IsHdModeBusy = true; HdModeProgress = 0;
        HdModeStatusText = T("settings.textures.starting");
        // The row is captured once, so progress labels update that entry even if the list is
        // rebuilt meanwhile.
        _hdPackCancellation = new CancellationTokenSource(); var row = TextureResolutions.FirstOrDefault(x => x.Id == id);
        var progress = new Progress<HdPackService.Progress>(p =>
        {
            // Les callbacks de verification peuvent arriver après la fin; un statut HD-Pack obsolète
            // ne doit pas annoncer une mise à jour bloquée alors que l'installation est déjà terminée.
            if (!IsHdModeBusy) return;
            // Percent of bytes done, clamped to 0–100; a zero total shows 0 instead of dividing by
            // zero. For example, 536870912 of 2147483648 bytes gives 25.0, shown as 0.50 of 2.00
            // GiB.
            HdModeProgress = p.TotalBytes > 0 ? Math.Clamp(p.DoneBytes * 100d / p.TotalBytes, 0, 100) : 0;
            HdModeStatusText = string.Format(T("settings.textures.progress"), TextureName(id), HdModeProgress.ToString("0.0"),
                (p.DoneBytes / 1073741824d).ToString("0.00"), (p.TotalBytes / 1073741824d).ToString("0.00"), p.DoneFiles, p.TotalFiles);
            if (row != null) row.Label = TextureLabel(id, string.Format(T("settings.textures.state.downloading"), HdModeProgress.ToString("0")));
        });
        bool installed = false;
        try
        {
            var cancel = _hdPackCancellation.Token;
            // Réseau temporaire: jusqu'à 3 nouvelles tentatives; les temps
            // d'attente sont annoncés pour éviter l'impression de client figé.
            for (var attempt = 0; ; attempt++)
            {
                // Progress is forced to 100 only after InstallAsync returns. installed gates
                // whether the resolution is applied below.
                try { await Task.Run(() => service.InstallAsync(id, progress, cancel), cancel); HdModeProgress = 100; installed = true; break; }
                catch (OperationCanceledException) { HdModeStatusText = T("settings.textures.paused"); break; }
                catch (Exception ex)
                {
                    var message = TextureErrorText(ex, service.IsRemote, out var network);
                    _logs.Download("HD-PACK failed pack=" + id + " attempt=" + (attempt + 1) + " network=" + network + " " + ex.GetType().Name + " " + ex.Message);
                    // Only network failures are retried. Attempts 0 to 3 mean one first try plus
                    // at most 3 retries. Any other error, or the fourth failure, ends the loop
                    // with its message.
                    if (!network || attempt >= 3) { HdModeStatusText = message; break; }
                    // The counter is attempt+1 out of 3, so the first retry reads 1/3.
                    HdModeStatusText = string.Format(T("settings.textures.retrying"), attempt + 1, 3);
                    // The 10 s pause uses the same token, so cancelling during the wait stops at
                    // once and reports paused.
                    try { await Task.Delay(TimeSpan.FromSeconds(10), cancel); }
                    catch (OperationCanceledException) { HdModeStatusText = T("settings.textures.paused"); break; }
                }
            }
        }
        finally
        {
            // Busy is cleared before the rows are relabeled below. RefreshTextureResolutions skips
            // the downloading row while busy, and progress callbacks that arrive late are dropped
            // once this is false.
            IsHdModeBusy = false; _textureDownloadId = "";
            _hdPackCancellation?.Dispose(); _hdPackCancellation = null;
        }
        // Only a completed install switches and saves the resolution. Pause or failure just
        // relabels the rows from their real state.
        if (installed) ApplyTextureResolution(id);
        else RefreshTextureResolutions();
    }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void ToggleUserMenu() => IsUserMenuOpen = !IsUserMenuOpen;
    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void OpenAccountsPanel()
    {
        IsUserMenuOpen = false; IsLanguageMenuOpen = false; IsSettingsPanelOpen = false; IsAccountEditorOpen = false;
        AccountsPanelErrorText = ""; EnsureSingleAccountSelection(); ReloadAccounts(PickStartupUsername());
        IsAccountsPanelOpen = true;
    }
    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void OpenSettingsPanel()
    {
        // A second click on the settings command closes the panel.
        if (IsSettingsPanelOpen) { CloseOverlay(); return; }
        IsUserMenuOpen = false; IsLanguageMenuOpen = false; IsAccountsPanelOpen = false; IsSettingsPanelOpen = true;
    }
    [RelayCommand] private void CloseOverlay()
    {
        // Closing is refused while a download runs in the settings panel, so its status and cancel
        // button stay visible.
        if (IsSettingsPanelOpen && IsHdModeBusy) { HdModeStatusText = T("settings.textures.busyClose"); return; }
        IsUserMenuOpen = false; IsLanguageMenuOpen = false; IsAccountsPanelOpen = false; IsSettingsPanelOpen = false; IsAccountEditorOpen = false;
    }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void Disconnect()
    {
        // The account to keep as current is the first non-blank of: last username, selected
        // account, session username, then the trimmed login field.
        var current = !string.IsNullOrWhiteSpace(_state.LastUsername) ? _state.LastUsername : SelectedAccount?.Username ?? (!string.IsNullOrWhiteSpace(_sessionInfoUsername) ? _sessionInfoUsername : Username.Trim());
        _accountStorage.SetCurrentAccount(_state, current);
        CloseOverlay(); _sessionInfoUsername = ""; _sessionPassword = ""; OnPropertyChanged(nameof(ConnectedAccountText)); OnPropertyChanged(nameof(UserMenuText));
        CanPlay = false; ReloadAccounts(current); LoadSelectedAccount(); SessionInfo = T("status.noSession"); Status = T("status.ready");
    }
    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void ToggleLanguageMenu() => IsLanguageMenuOpen = !IsLanguageMenuOpen;
    [RelayCommand(CanExecute = nameof(CanRunUserAction))] private void SelectLauncherLanguage(string code)
    {
        var normalized = _localizationService.Normalize(code);
        var language = LauncherLanguages.FirstOrDefault(x => x.Code.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (language != null) SelectedLauncherLanguage = language;
        IsLanguageMenuOpen = false;
    }

    [RelayCommand] private void ShowCreateAccountInfo() => Status = T("login.createAccount.info");
    [RelayCommand] private void ShowForgotPasswordInfo() => Status = T("login.forgotPassword.info");
    [RelayCommand] private void OpenDiscord()
    {
        if (string.IsNullOrWhiteSpace(DiscordUrl)) Status = T("discord.soon");
        else OpenExternalLink(DiscordUrl);
    }
    [RelayCommand] private void OpenWebsite() => OpenExternalLink(WebsiteUrl);

    private void LoadLauncherLanguages()
    {
        LauncherLanguages = new ObservableCollection<LanguageOption>(_localizationService.GetSupportedLanguages());
        // An empty saved language defaults to "fr". Client and launcher languages are always set
        // to the same code.
        var code = _localizationService.Normalize(string.IsNullOrWhiteSpace(_state.LauncherLanguage) ? "fr" : _state.LauncherLanguage);
        _state.LauncherLanguage = code;
        _state.ClientLanguage = code;
        SelectedLauncherLanguage = LauncherLanguages.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase)) ?? LauncherLanguages.FirstOrDefault();
    }

    private void LoadSettings(LauncherUserSettings settings)
    {
        // SaveCurrentSettings returns early while this flag is set, so assigning each property
        // below does not write half-loaded settings back.
        _loadingSettings = true;
        try
        {
            ClientDirectorySetting = _gameLauncher.ResolveClientDirectory();
            AutoLoginOnStartupSetting = settings.AutoLoginOnStartup;
            RememberPasswordsSetting = settings.RememberPasswords;
            MinimizeToTraySetting = settings.MinimizeToTray;
            ConnectionModeIndex = Math.Clamp(settings.ConnectionMode, 0, 2);
            // An unknown or missing resolution falls back to the older HdMode flag, "2x" when
            // true.
            var textureResolution = HdPackService.IsKnown(settings.TextureResolution) ? settings.TextureResolution : settings.HdMode ? "2x" : "1x";
            // A pack that is no longer installed drops back to "1x". Without a pack service the
            // saved value is kept.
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
        // Runs after the flag is reset. Saved passwords are cleared whenever remembering is off.
        if (!RememberPasswordsSetting) _accountStorage.ForgetAllPasswords(_state);
        RefreshTextureResolutions();
    }

    private void SaveCurrentSettings()
    {
        if (_loadingSettings) return;
        // HdMode is still written, true only for "2x", so the fallback in LoadSettings reads the
        // same choice back.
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
        var language = SelectedLauncherLanguage?.Code;
        if (string.IsNullOrWhiteSpace(language)) language = _state.LauncherLanguage;
        language = _localizationService.Normalize(language);
        _state.ClientLanguage = language;
        // The language is saved before being applied to the client. A missing client file or
        // folder therefore leaves it pending, not lost.
        _accountStorage.Save(_state);
        try
        {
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

    public void SetShutdownError(Exception ex) { _logs.Launcher("SHUTDOWN failed: " + ex); Status = T("shutdown.failed"); }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))]
    private async Task BrowseClientFolder()
    {
        if (BrowseClientFolderRequested == null)
            return;
        var selected = await BrowseClientFolderRequested(_gameLauncher.ResolveClientDirectory());
        if (string.IsNullOrWhiteSpace(selected))
            return;
        ClientDirectorySetting = selected;
    }

    private void ApplyLocalization()
    {
        // Captured before any text is retranslated. A status that still equals the default in fr,
        // en or es is replaced in the new language. Any other message is left as is.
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
        // The index is kept aside and reassigned after the list is replaced, so the replacement
        // cannot leave a different selection.
        var connectionMode = ConnectionModeIndex;
        ConnectionModes = new[] { T("settings.connectionMode.server"), T("settings.connectionMode.character"), T("settings.connectionMode.last") };
        ConnectionModeIndex = connectionMode;
        TextureResolutionText = T("settings.textures");
        CancelTextureDownloadText = T("settings.textures.cancel");
        RefreshTextureResolutions();
        // Started without awaiting, and only while the server list has never been loaded.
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
        DisconnectText = T("menu.disconnect");
        CloseText = T("common.close");
        TrayNotificationText = T("tray.minimized");
        TrayOpenText = T("tray.open");
        TrayQuitText = T("tray.quit");
        WebsiteTooltipText = T("website.tooltip");
        LoginButtonText = IsLoginInProgress ? T("login.button.busy") : T("login.button");
        OnPropertyChanged(nameof(LoginStatusText));
        OnPropertyChanged(nameof(HasLoginStatusMessage));
        if (HasAccountsPanelError && !string.IsNullOrWhiteSpace(_accountsPanelErrorKey)) AccountsPanelErrorText = T(_accountsPanelErrorKey);

        if (keepDefaultStatus) Status = T("status.ready");
        if (keepDefaultSession) SessionInfo = T("status.noSession");
        if (keepDefaultUpdateStatus) UpdateStatus = T("status.updateIdle");
        if (!string.IsNullOrWhiteSpace(_clientLanguageStatusKey)) ClientLanguageStatus = string.IsNullOrWhiteSpace(_clientLanguageStatusArgument) ? T(_clientLanguageStatusKey) : string.Format(T(_clientLanguageStatusKey), _clientLanguageStatusArgument);
        // An active session overrides the default session text reset just above.
        if (!string.IsNullOrWhiteSpace(_sessionInfoUsername)) SessionInfo = string.Format(T("status.sessionActive"), _sessionInfoUsername, _sessionInfoTime.ToString("HH:mm:ss"));
        RefreshApiStatusText();
        RefreshClientStatus();
        RefreshMaintenanceText();
        UpdatePrimaryAction();
    }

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
        // The "none" text is filled in only when there is no maintenance and no message. A message
        // sent by the service is kept.
        if (!IsMaintenance && string.IsNullOrWhiteSpace(MaintenanceMessage))
            MaintenanceMessage = T("maintenance.none");
    }

    private async Task CheckApiStatusAsync()
    {
        var health = await _launcherHealthService.CheckApiAsync();
        // Results are posted to the UI thread because the await may resume elsewhere.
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
        // Stays true unless the remote check fails with no installed client.
        var mustContinueOffline = true;
        try
        {
            var selfUpdate = await _launcherSelfUpdateService.CheckAndPrepareAsync();
            // Either flag from the self-update check blocks the launcher until it is updated.
            if (selfUpdate.UpdateRequired || selfUpdate.Obligatoire)
                BloquerPourMiseAJourLauncher(selfUpdate.RemoteVersion, false);
            await RefreshLauncherManifestAsync();
        }
        catch (Exception ex)
        {
            // An installed client version allows offline use. Without one the launcher is blocked
            // and the primary action disabled.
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
        if (_gameLauncher.ClientExists())
            _clientWarmup.Start(_gameLauncher.ResolveClientDirectory());
        // World status is watched only when online or offline play is possible. Zaap startup and
        // auto-login below always run.
        if (mustContinueOffline)
            WatchWorldStatusAsync();
        if (_config.Cdn.ManifestCheckEnabled)
            WatchPublishedManifestAsync();
        await StartZaapAndAutoLoginAsync();
    }
}
