using Avalonia;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Media;
using Miroro.Avalonia.Launcher;
using Miroro.Launcher.Models;
using Miroro.Launcher.Services;
using Miroro.Shared.Auth;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Miroro.Update;
using Miroro.Update.Models;

namespace Miroro.Launcher.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Derived counts and flags refresh only when the collection itself is reassigned. Adding or
    /// removing items in place does not raise these notifications.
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
        // Only clearing the selection resets the original username. A non-null selection leaves it
        // as it was.
        if (value is null)
        {
            _selectedAccountOriginalUsername = "";
        }
    }

    [ObservableProperty]
    private LanguageOption? selectedLauncherLanguage;

    partial void OnSelectedLauncherLanguageChanged(LanguageOption? value)
    {
        // Before _state exists, a language change is neither saved nor announced.
        if (value is null || _state is null)
        {
            return;
        }

        OnPropertyChanged(nameof(CurrentLanguageButtonText));
        OnPropertyChanged(nameof(CurrentLanguageFlagSource));
        OnPropertyChanged(nameof(CurrentLanguageFlag));
        _state.LauncherLanguage = _localizationService.Normalize(value.Code);
        // The client language always follows the launcher language, using the normalized code.
        _state.ClientLanguage = _state.LauncherLanguage;
        _accountStorage.Save(_state);
        SaveCurrentSettings();
        ApplyLocalization();
        ApplyGlobalLanguageToClientIfAvailable();
    }

    [ObservableProperty]
    private string? username;

    partial void OnUsernameChanged(string? value)
    {
        OnPropertyChanged(nameof(ShowLoginWatermark));
        OnPropertyChanged(nameof(ShowAccountUsernameWatermark));
        // While a session username is set, typing in the form leaves the header texts unchanged.
        if (string.IsNullOrWhiteSpace(_sessionInfoUsername))
        {
            OnPropertyChanged(nameof(ConnectedAccountText));
            OnPropertyChanged(nameof(UserMenuText));
        }
    }
    [ObservableProperty]
    private string? password;

    partial void OnPasswordChanged(string? value)
    {
        OnPropertyChanged(nameof(ShowPasswordWatermark));
        OnPropertyChanged(nameof(ShowAccountPasswordWatermark));
    }

    [ObservableProperty]
    private string status = string.Empty;

    partial void OnStatusChanged(string value)
    {
        OnPropertyChanged(nameof(LoginStatusText));
        OnPropertyChanged(nameof(HasLoginStatusMessage));
        OnPropertyChanged(nameof(MainStatusText));
        OnPropertyChanged(nameof(HasMainStatusMessage));
    }

    [ObservableProperty]
    private double progress;

    partial void OnProgressChanged(double value)
    {
        OnPropertyChanged(nameof(ProgressHeadline));
        OnPropertyChanged(nameof(PrimaryActionDisplayText));
    }

    [ObservableProperty]
    private double stageProgress;

    partial void OnStageProgressChanged(double value)
    {
        OnPropertyChanged(nameof(StageProgressValue));
        OnPropertyChanged(nameof(PrimaryActionDisplayText));
    }

    [ObservableProperty]
    private bool isUpdateBusy;

    /// <summary>
    /// Most commands gate on the busy flag, so each one's CanExecute is re-queried here. A new
    /// command that depends on IsUpdateBusy must be added to this list.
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

    [ObservableProperty]
    private bool canPlay;

    partial void OnCanPlayChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLoginScreenVisible));
        OnPropertyChanged(nameof(IsMainScreenVisible));
        RepairClientCommand.NotifyCanExecuteChanged();
        ClearClientCacheCommand.NotifyCanExecuteChanged();
        // Leaving the playable state closes every overlay and shows the ready status. Entering it
        // clears the status.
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

    [ObservableProperty]
    private string primaryActionText = string.Empty;

    partial void OnPrimaryActionTextChanged(string value)
    {
        OnPropertyChanged(nameof(PrimaryActionDisplayText));
    }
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

    /// <summary>
    /// Discord presence reflects whether the game is launching.
    /// </summary>
    partial void OnIsLaunchingGameChanged(bool value)
    {
        UpdatePrimaryAction();
        UpdateDiscordPresenceFromState();
    }
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearClientCacheCommand))]
    private bool isClientInstalled;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RepairClientCommand))]
    private bool isClientRepairable;

    [ObservableProperty]
    private bool isLoginUsernameFocused;

    partial void OnIsLoginUsernameFocusedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowLoginWatermark));
    }

    [ObservableProperty]
    private bool isLoginPasswordFocused;

    partial void OnIsLoginPasswordFocusedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPasswordWatermark));
    }

    [ObservableProperty]
    private bool isAccountUsernameFocused;

    partial void OnIsAccountUsernameFocusedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowAccountUsernameWatermark));
    }

    [ObservableProperty]
    private bool isAccountPasswordFocused;

    partial void OnIsAccountPasswordFocusedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowAccountPasswordWatermark));
    }
    [ObservableProperty]
    private string? clientDirectorySetting;

    partial void OnClientDirectorySettingChanged(string? value)
    {
        // While settings are being loaded, each assignment would otherwise save, refresh the
        // client status and push the language again with half-loaded values.
        if (_loadingSettings)
        {
            return;
        }

        // A null or blank folder is stored as "".
        _config.ClientDirectory = value?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(_config.ClientDirectory))
        {
            // The executable keeps its file name but moves into the new folder. For example,
            // "old/Game.exe" with folder "D:/Client" becomes "D:/Client/Game.exe". An empty folder
            // leaves the executable path untouched.
            _config.GameExecutable = Path.Combine(_config.ClientDirectory, Path.GetFileName(_config.GameExecutable));
        }

        SaveCurrentSettings();
        OnPropertyChanged(nameof(ClientPath));
        RefreshClientStatus();
        ApplyGlobalLanguageToClientIfAvailable();
        UpdatePrimaryAction();
    }
    [ObservableProperty]
    private bool autoLoginOnStartupSetting;

    partial void OnAutoLoginOnStartupSettingChanged(bool value)
    {
        if (_loadingSettings)
        {
            return;
        }

        _config.AutoLoginOnStartup = value;
        SaveCurrentSettings();
    }
    [ObservableProperty]
    private bool rememberPasswordsSetting;

    partial void OnRememberPasswordsSettingChanged(bool value)
    {
        if (_loadingSettings)
        {
            return;
        }

        _config.RememberPasswords = value;
        if (!value)
        {
            // Switching this off erases stored passwords at once. Switching it back on does not
            // restore them.
            _accountStorage.ForgetAllPasswords(_state);
        }

        SaveCurrentSettings();
    }
    [ObservableProperty]
    private bool minimizeToTraySetting;

    partial void OnMinimizeToTraySettingChanged(bool value)
    {
        if (_loadingSettings)
        {
            return;
        }

        SaveCurrentSettings();
    }

    [ObservableProperty]
    private bool allowMultipleClientsSetting;

    partial void OnAllowMultipleClientsSettingChanged(bool value)
    {
        if (_loadingSettings)
        {
            return;
        }

        _logs.Launcher("SETTINGS allowMultipleClients=" + value);
        SaveCurrentSettings();
    }
    [ObservableProperty]
    private TextureResolutionOption? selectedTextureResolution;

    partial void OnSelectedTextureResolutionChanged(TextureResolutionOption? value)
    {
        // Ignored while settings load, while the selection is being set in code, before the HD
        // pack service exists, or when the choice equals the current setting. This keeps
        // programmatic reselection from starting an install or re-applying a pack.
        if (_loadingSettings || _settingTextureSelection || value is null || _hdPackService is null || value.Id == TextureResolutionSetting)
        {
            return;
        }

        if (IsHdModeBusy)
        {
            // While an HD operation runs, a new choice is undone by the posted refresh instead of
            // being applied.
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshTextureResolutions);
            return;
        }

        if (_hdPackService.IsInstalled(value.Id))
        {
            // An installed pack is applied immediately, without a download.
            ApplyTextureResolution(value.Id);
            return;
        }

        var selectedBeforeFailure = value.Id;
        // The list is rebuilt after this handler returns, so the selection falls back to the pack
        // in use. The download below is not awaited, and this handler returns before it ends.
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshTextureResolutions);
        _ = InstallTexturePackAsync(selectedBeforeFailure);
    }

    [ObservableProperty]
    private string? hdModeStatusText;

    partial void OnHdModeStatusTextChanged(string? value)
    {
        OnPropertyChanged(nameof(HasHdModeStatus));
    }

    [ObservableProperty]
    private bool isHdModeBusy;

    partial void OnIsHdModeBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(IsHdModeIdle));
    }

    [ObservableProperty]
    private bool isAccountEditorOpen;

    partial void OnIsAccountEditorOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAccountEditorClosed));
    }

    [ObservableProperty]
    private string accountsPanelErrorText = string.Empty;

    partial void OnAccountsPanelErrorTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasAccountsPanelError));
    }

    [ObservableProperty]
    private string currentOperationText = string.Empty;

    partial void OnCurrentOperationTextChanged(string value)
    {
        OnPropertyChanged(nameof(ProgressHeadline));
        OnPropertyChanged(nameof(PrimaryActionDisplayText));
        UpdateDiscordPresenceFromState();
    }

    [ObservableProperty]
    private string discordUrl = string.Empty;

    partial void OnDiscordUrlChanged(string value)
    {
        OnPropertyChanged(nameof(HasDiscordUrl));
    }
    [ObservableProperty]
    private int connectionModeIndex;

    partial void OnConnectionModeIndexChanged(int value)
    {
        // A negative index, as a list with no selection reports, is not saved.
        if (_loadingSettings || value < 0)
        {
            return;
        }

        SaveCurrentSettings();
    }

    [ObservableProperty]
    private string connectionModeText = string.Empty;

    [ObservableProperty]
    private string[] connectionModes = [];
    [ObservableProperty]
    private bool isTransferDetailsOpen;
    [ObservableProperty]
    private AvaloniaList<Point> debitLigneInstallation = [];

    [RelayCommand]
    private void CancelTextureDownload()
    {
        // Does nothing when no texture download is running.
        _textureDownloadCancellation?.Cancel();
    }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))]
    private void ToggleUserMenu()
    {
        // Checked again inside the command so that a direct call during an update does nothing.
        if (IsUpdateBusy)
        {
            return;
        }

        IsLanguageMenuOpen = false;
        IsAccountsPanelOpen = false;
        IsSettingsPanelOpen = false;
        IsTransferDetailsOpen = false;
        IsDebugPanelOpen = false;
        IsUserMenuOpen = !IsUserMenuOpen;
    }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))]
    private void OpenAccountsPanel()
    {
        if (IsUpdateBusy)
        {
            return;
        }

        // The panel opens only with a signed-in session username and a chosen language code.
        if (string.IsNullOrWhiteSpace(_sessionInfoUsername) || _selectedLanguageCode is null)
        {
            return;
        }

        IsUserMenuOpen = false;
        IsLanguageMenuOpen = false;
        IsSettingsPanelOpen = false;
        IsTransferDetailsOpen = false;
        IsDebugPanelOpen = false;

        // With no saved account selected, the editor starts a new account. Otherwise it loads the
        // selected one.
        if (SelectedAccount is null)
        {
            CreateAccount();
        }
        else
        {
            SelectAccount(SelectedAccount);
        }

        IsAccountsPanelOpen = true;
    }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))]
    private void OpenSettingsPanel()
    {
        if (IsUpdateBusy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_sessionInfoUsername) || _selectedLanguageCode is null)
        {
            return;
        }

        IsUserMenuOpen = false;
        IsLanguageMenuOpen = false;
        IsAccountsPanelOpen = false;
        IsTransferDetailsOpen = false;
        IsDebugPanelOpen = false;
        // The probe flag is reset each time the settings panel opens.
        ProbeGame = false;
        IsSettingsPanelOpen = true;
    }

    [RelayCommand]
    private void CloseOverlay()
    {
        IsUserMenuOpen = false;
        IsLanguageMenuOpen = false;
        IsAccountsPanelOpen = false;
        IsSettingsPanelOpen = false;
        IsTransferDetailsOpen = false;

        // In this mode, closing the overlay ends the launcher instead of only hiding the debug
        // panel.
        if (DebugPanelClosesLauncher)
        {
            CloseLauncherProcess();
            return;
        }

        IsDebugPanelOpen = false;
    }
    [RelayCommand(CanExecute = nameof(CanRunUserAction))]
    private void Disconnect()
    {
        if (IsUpdateBusy)
        {
            return;
        }

        IsUserMenuOpen = false;
        IsLanguageMenuOpen = false;
        IsAccountsPanelOpen = false;
        IsSettingsPanelOpen = false;

        // Session data and the auto sign-in name are cleared in both config and state before
        // saving, so the next start does not sign in automatically.
        _sessionInfoUsername = null;
        _sessionInfoPassword = null;
        _sessionInfoAccessCode = null;
        _sessionInfoAccountId = null;
        SessionInfoJson = null;
        _config.AutoLoginUsername = "";
        _state.AutoLoginUsername = null;
        SaveCurrentSettings();

        ResetSelectedDisplay();
        ResetLoginForm();
        OpenDisconnectedLogin();
    }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))]
    private void ToggleLanguageMenu()
    {
        if (IsUpdateBusy)
        {
            return;
        }

        IsUserMenuOpen = false;
        IsAccountsPanelOpen = false;
        IsSettingsPanelOpen = false;
        IsLanguageMenuOpen = !IsLanguageMenuOpen;
    }

    [RelayCommand(CanExecute = nameof(CanRunUserAction))]
    private void SelectLauncherLanguage(string? languageCode)
    {
        if (IsUpdateBusy)
        {
            return;
        }

        // The code matches case-insensitively. A null or unknown code changes nothing.
        var language = AvailableLanguages.FirstOrDefault(candidate =>
            string.Equals(candidate.Code, languageCode, StringComparison.OrdinalIgnoreCase));
        if (language is null)
        {
            return;
        }

        // The change handler saves the language, relocalizes and pushes it to the client.
        SelectedLauncherLanguage = language;
        IsLanguageMenuOpen = false;
        IsUserMenuOpen = false;
        IsAccountsPanelOpen = false;
        IsSettingsPanelOpen = false;
    }

    [RelayCommand]
    private void ShowCreateAccountInfo()
    {
        const string url = "https://downloads.example/launcher/inscription.html";
        try
        {
            // Shell execution is needed to open a URL in the default browser. Without it, starting
            // a URL fails.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure is only logged and shown in the status; it does not propagate.
            _logs.Error("Impossible d'ouvrir la page de creation de compte", ex);
            Status = T("accounts.create_page_error");
        }
    }
}
