/*
 * These tests check settings persistence across view-models and the tray behaviour of the real
 * MainWindow on the headless platform. The first changes settings, closes the panel and shuts
 * down; a fresh view-model on the same install root must show the same values. The second shows a
 * window, clicks its buttons by name, and captures the TrayNotificationWindow through a
 * class-level opened handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Miroro.Launcher.Views;

namespace Miroro.Tests.Launcher;

[Collection("launcher")]
public class LauncherSettingsTests
{
    [AvaloniaFact]
    public async Task TheSettingsPanelKeepsItsChoicesAcrossARestart()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = harness.NewViewModel();
        vm.OpenSettingsPanelCommand.Execute(null);
        vm.AutoLoginOnStartupSetting = false;
        vm.RememberPasswordsSetting = false;
        vm.MinimizeToTraySetting = true;
        vm.ConnectionModeIndex = 2;
        // The panel is closed and the view-model shut down before the second view-model is
        // created, and that one is read straight after construction.
        vm.CloseOverlayCommand.Execute(null);
        await vm.ShutdownAsync();

        var next = harness.NewViewModel();

        Assert.Equal((false, false, true, 2),
            (next.AutoLoginOnStartupSetting, next.RememberPasswordsSetting, next.MinimizeToTraySetting, next.ConnectionModeIndex));
    }

    [AvaloniaFact]
    public async Task MinimizeToTrayHidesTheWindowTheNotificationBringsItBackAndCloseQuits()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = harness.NewViewModel();
        vm.MinimizeToTraySetting = true;
        var window = new MainWindow { DataContext = vm };
        TrayNotificationWindow? notification = null;
        // Class handler for any TrayNotificationWindow that opens; disposed at the end of the test
        // so later tests' windows are not captured.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<TrayNotificationWindow>((w, _) => notification = w);
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();

        Click(window, "MinimizeButton");
        Assert.False(window.IsVisible);
        Assert.NotNull(notification);

        // A headless left click inside the notification brings the window back.
        notification.MouseDown(new Point(20, 20), MouseButton.Left);
        Assert.True(window.IsVisible);

        Click(window, "CloseButton");
        await LauncherHarness.Until(() => closed, "the window closing");
    }

    /// <summary>
    /// Raises Click directly on the named button, which runs its handlers without pointer input; if
    /// FindControl returns null, this line throws.
    /// </summary>
    static void Click(Window window, string name) =>
        window.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
