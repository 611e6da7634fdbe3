using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Miroro.Launcher.Models;
using Miroro.Shared.Paths;
using Miroro.Shared.Settings;
using Miroro.Update;
using CommunityToolkit.Mvvm.ComponentModel;
using Miroro.Shared.Games;
using Miroro.Shared.Games.Coh3Tweaks;
using Miroro.Shared.Games.Hosts;
using Miroro.Shared.Ipc;
using Miroro.Shared.Launch;


namespace Miroro.Launcher.ViewModels;
public partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty]
    private string disconnectText = Loc.T("MainWindow.Button.Disconnect", "DISCONNECT");

    [ObservableProperty]
    private string forgetPasswordText = Loc.T("MainWindow.Button.ForgetPassword", "FORGET ACCOUNT PASSWORD");

    [ObservableProperty]
    private string closeText = Loc.T("MainWindow.Button.Close", "CLOSE");

    [ObservableProperty]
    private string launcherUpdateAvailableText = Loc.T("MainWindow.Update.Available", "New Miroro Launcher update available");

    [ObservableProperty]
    private string launcherUpdateActionText = Loc.T("MainWindow.Update.Button", "Update");

    [ObservableProperty]
    private string trayNotificationText = Loc.T("MainWindow.Tray.Running", "Launcher is running");

    [ObservableProperty]
    private string trayOpenText = Loc.T("MainWindow.Tray.Open", "Open launcher");

    [ObservableProperty]
    private string trayQuitText = Loc.T("MainWindow.Tray.Quit", "Quit launcher");

    [ObservableProperty]
    private string websiteTooltipText = Loc.T("MainWindow.Tooltip.Site", "Official website");

    [ObservableProperty]
    private string discordTooltipText = Loc.T("MainWindow.Tooltip.Discord", "Discord");

    [ObservableProperty]
    private string savedAccountsTooltipText = Loc.T("MainWindow.Tooltip.Accounts", "Saved accounts");

    [ObservableProperty]
    private string clientDirectorySetting = Loc.T("SettingMenu.Path", "Game directory: CoH3 not found");

    /// <summary>
    /// A new directory text can change three states, so the editor, texture choices and tooltips
    /// are all refreshed.
    /// </summary>
    partial void OnClientDirectorySettingChanged(string? value)
    {
        UpdateTextureResolutionAvailability();
        UpdateAccountEditorState();
        UpdateTooltipText();
    }

    [ObservableProperty]
    private bool autoLoginOnStartupSetting;

    partial void OnAutoLoginOnStartupSettingChanged(bool value)
    {
        // While _settings is null, the toggle only changes the bound value and nothing is stored.
        _settings?.SetAutoLoginOnStartup(value);
    }

    [ObservableProperty]
    private bool rememberPasswordsSetting;

    partial void OnRememberPasswordsSettingChanged(bool value)
    {
        if (_settings is not null)
        {
            _settings.SetRememberPasswords(value);
        }

        // This runs even when _settings is null, so the button's visibility always follows the
        // checkbox.
        UpdateForgetPasswordButtonVisibility();
    }

    [ObservableProperty]
    private bool minimizeToTraySetting;

    partial void OnMinimizeToTraySettingChanged(bool value)
    {
        _settings?.SetMinimizeToTray(value);
    }

    [ObservableProperty]
    private bool allowMultipleClientsSetting;

    partial void OnAllowMultipleClientsSettingChanged(bool value)
    {
        _settings?.SetAllowMultipleClients(value);
        // Texture resolution availability depends on this option, so it is refreshed after each
        // change.
        UpdateTextureResolutionAvailability();
    }

    [ObservableProperty]
    private string allowMultipleClientsText = Loc.T("SettingMenu.AllowMultipleClients", "Allow multiple game clients");

    [ObservableProperty]
    private string minimizeToTrayText = Loc.T("SettingMenu.MinimizeToTray", "Minimize to tray when closing");

    /// <summary>
    /// Until an option is selected, the label shows the text that FormatTextureResolution gives for
    /// 0.
    /// </summary>
    [ObservableProperty]
    private string textureResolutionSetting = FormatTextureResolution(0);

    [ObservableProperty]
    private string textureResolutionText = Loc.T("SettingMenu.TextureResolution.Header", "Textures");

    [ObservableProperty]
    private string cancelTextureDownloadText = Loc.T("TextureDownload.CancelButton", "Cancel");

    [ObservableProperty]
    private ObservableCollection<TextureResolutionOption> textureResolutions = [];

    [ObservableProperty]
    private TextureResolutionOption? selectedTextureResolution;

    /// <summary>
    /// The toolkit calls this only when the selection actually changes, so picking the already
    /// selected option again neither updates the label nor writes the setting again.
    /// </summary>
    partial void OnSelectedTextureResolutionChanged(TextureResolutionOption? value)
    {
        // A null selection, such as while the list is cleared or replaced, keeps the last shown
        // text and the stored resolution as they are.
        if (value is null)
        {
            return;
        }

        TextureResolutionSetting = value.DisplayName;
        _settings?.SetTextureResolution(value.Resolution);
    }

    [ObservableProperty]
    private string hdModeStatusText = Loc.T("SettingMenu.HdMode.Status.Checking", "Checking HD mode...");

    /// <summary>
    /// Every status text change re-evaluates the editor and texture states, not only the end of an
    /// HD mode run.
    /// </summary>
    partial void OnHdModeStatusTextChanged(string? value)
    {
        UpdateAccountEditorState();
        UpdateTextureResolutionAvailability();
    }

    [ObservableProperty]
    private double hdModeProgress;

    [ObservableProperty]
    private bool isHdModeBusy;

    partial void OnIsHdModeBusyChanged(bool value)
    {
        // The private field is set before the refreshes below, so it already holds the new busy
        // state when they run.
        _isHdModeBusy = value;
        UpdateAccountEditorState();
        UpdateTextureResolutionAvailability();
    }

    [ObservableProperty]
    private string accountUseText = Loc.T("MainWindow.UserMenu.Use", "Use this account");

    [ObservableProperty]
    private string accountCurrentText;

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

    partial void OnIsAccountEditorOpenChanged(bool value) => UpdateDodgeMoveActions();
}
