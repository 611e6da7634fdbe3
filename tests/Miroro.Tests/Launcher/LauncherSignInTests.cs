/*
 * Sign-in tests against the stub accounts cover the login screen and its errors, the main screen
 * after login, remembered accounts with auto-login at the next start, disconnect, and language
 * switching. SignInAsync is shared with other tests and waits for the main screen rather than
 * relying on the command's completion. The language test records the PropertyChanged names raised
 * during a switch. It then checks, by reflection, that each label in Labels was announced and
 * equals the translation of its key.
 */
using System.ComponentModel;
using Avalonia.Headless.XUnit;
using Miroro.Launcher.ViewModels;

namespace Miroro.Tests.Launcher;

[Collection("launcher")]
public class LauncherSignInTests
{
    /// <summary>
    /// Callers start from a signed-in state; Until fails after 30 seconds if the main screen never
    /// shows.
    /// </summary>
    internal static async Task SignInAsync(MainWindowViewModel vm, string username, string password)
    {
        vm.Username = username;
        vm.Password = password;
        await vm.LoginCommand.ExecuteAsync(null);
        await LauncherHarness.Until(() => vm.IsMainScreenVisible, "main screen");
    }

    /// <summary>Labels of the login screen, the main screen, the panels and the tray menu.</summary>
    static readonly (string Key, string Property)[] Labels =
    [
        ("welcome.title", nameof(MainWindowViewModel.WelcomeTitleText)), ("login.button", nameof(MainWindowViewModel.LoginButtonText)),
        ("password.watermark", nameof(MainWindowViewModel.PasswordWatermarkText)), ("app.subtitle", nameof(MainWindowViewModel.AppSubtitleText)),
        ("world.status.online", nameof(MainWindowViewModel.WorldStatusText)), ("settings.title", nameof(MainWindowViewModel.SettingsTitleText)),
        ("settings.minimizeToTray", nameof(MainWindowViewModel.MinimizeToTrayText)), ("accounts.saved", nameof(MainWindowViewModel.AccountsSavedText)),
        ("menu.disconnect", nameof(MainWindowViewModel.DisconnectText)), ("tray.open", nameof(MainWindowViewModel.TrayOpenText))
    ];

    [AvaloniaFact]
    public async Task OpensOnTheLoginScreenInFrenchAndTheLanguageMenuSwitchesEveryLabel()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = harness.NewViewModel();
        Assert.True(vm.IsLoginScreenVisible);
        Assert.Equal("Connexion", vm.LoginButtonText);
        await SignInAsync(vm, "joueur", "motdepasse");
        // Waits for the world status so the world label is set before its translation is compared.
        await LauncherHarness.Until(() => vm.HasWorldStatus, "world status banner");

        foreach (var (code, loginButton) in new[] { ("en", "Login"), ("es", "Iniciar sesión") })
        {
            // A fresh set for each language, so a property announced for English does not satisfy
            // the check for Spanish.
            var announced = new HashSet<string?>();
            PropertyChangedEventHandler note = (_, e) => announced.Add(e.PropertyName);
            vm.PropertyChanged += note;
            // The menu is opened first, and selecting a language must close it again.
            vm.ToggleLanguageMenuCommand.Execute(null);
            vm.SelectLauncherLanguageCommand.Execute(code);
            // The handler is removed before the asserts, so only notifications raised by the
            // switch are recorded.
            vm.PropertyChanged -= note;

            Assert.False(vm.IsLanguageMenuOpen);
            Assert.Equal(loginButton, vm.LoginButtonText);
            Assert.All(Labels, label =>
            {
                Assert.Contains(label.Property, announced);
                // Reads the property by name; a renamed property makes GetProperty return null and
                // fails here.
                Assert.Equal(vm.Translate(label.Key), typeof(MainWindowViewModel).GetProperty(label.Property)!.GetValue(vm));
            });
        }
    }

    [AvaloniaFact]
    public async Task SignsInWithAStandInAccountAndShowsTheMainScreen()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = harness.NewViewModel();
        Assert.True(vm.IsLoginScreenVisible);

        await SignInAsync(vm, "joueur", "motdepasse");

        Assert.False(vm.IsLoginScreenVisible);
        // The user menu is the translated prefix followed by the username in angle brackets.
        Assert.Equal(vm.Translate("topbar.connectedAs") + "<joueur>", vm.UserMenuText);
    }

    [AvaloniaFact]
    public async Task AWrongPasswordShowsTheRefusalAndAnEmptyFieldItsOwnMessage()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = harness.NewViewModel();

        vm.Username = "joueur";
        // With only the username set, the status asks for credentials.
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal(vm.Translate("status.enterCredentials"), vm.LoginStatusText);

        vm.Password = "mauvais";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.Equal(vm.Translate("login.error.invalidCredentials"), vm.LoginStatusText);
        Assert.True(vm.IsLoginScreenVisible);
    }

    [AvaloniaFact]
    public async Task ARememberedAccountIsInTheSavedLoginPickerAndSignsInAtTheNextStart()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var first = harness.NewViewModel();
        // Remember passwords is on by default, and the rest of this test relies on it.
        Assert.True(first.RememberPasswordsSetting);
        await SignInAsync(first, "joueur", "motdepasse");
        // The account is remembered before the next view-model starts.
        await first.ShutdownAsync();

        var next = harness.NewViewModel();

        // Exactly one remembered account is listed, and the next view-model signs in with it
        // without any input.
        Assert.Equal(["joueur"], next.Accounts.Select(a => a.Username));
        await LauncherHarness.Until(() => next.IsMainScreenVisible, "auto-login at the next start");
        Assert.Equal(next.Translate("topbar.connectedAs") + "<joueur>", next.UserMenuText);
    }

    [AvaloniaFact]
    public async Task DisconnectReturnsToTheLoginScreen()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = harness.NewViewModel();
        await SignInAsync(vm, "joueur", "motdepasse");

        // Disconnect completes synchronously: the login screen shows right after Execute, and the
        // username is kept while the session is dropped.
        vm.DisconnectCommand.Execute(null);

        Assert.True(vm.IsLoginScreenVisible);
        Assert.Equal("joueur", vm.Username);
        Assert.Equal(vm.Translate("status.noSession"), vm.SessionInfo);
    }
}
