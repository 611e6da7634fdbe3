using Avalonia.Headless.XUnit;
using Miroro.Launcher.Services;

namespace Miroro.Tests.Launcher;

[Collection("launcher")]
public class LauncherSelfUpdateTests
{
    /// <summary>
    /// The stand-in publishes launcher 99.0 in the "win" manifest, which Linux reads too: the launcher
    /// blocks on it, downloads it on the click and stops at the hand-over, then stays usable.
    /// </summary>
    [AvaloniaFact]
    public async Task ShowsANewerLauncherPreparesItAndOnLinuxStopsAtTheHandOver()
    {
        if (!OperatingSystem.IsLinux()) return;
        await using var harness = await LauncherHarness.StartAsync();
        var launcher = harness.Dir.Write("release/Miroro Launcher.exe", "MZ launcher 99");
        await harness.PublishAsync(2, null, "--launcher", launcher, "--launcher-version", "99.0",
            "--updater", harness.Dir.Write("release/Miroro.Launcher.Updater.exe", "MZ updater"));
        var vm = harness.NewViewModel();
        var updateNow = new LauncherLocalizationService().Translate("fr", "primary.launcherUpdateNow");

        // The server's website link marks the end of the startup manifest check, which blocks too.
        await LauncherHarness.Until(() => vm.PrimaryActionText == updateNow && vm.WebsiteUrl.EndsWith("/stand-in"), "newer launcher shown");
        Assert.Contains("99.0", vm.MainStatusText);
        await vm.ExecutePrimaryActionCommand.ExecuteAsync(null);

        Assert.Equal("MZ launcher 99", File.ReadAllText(harness.Dir.Path("install", "Launcher", "Updates", "Miroro Launcher.exe.update")));
        Assert.Contains("updater not started: --pid", File.ReadAllText(harness.Dir.Path("install", "logs", "launcher-update.log")));
        Assert.Contains("99.0", vm.MainStatusText);
        Assert.NotEqual(updateNow, vm.PrimaryActionText);
    }
}
