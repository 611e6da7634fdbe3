using Avalonia.Headless.XUnit;

namespace Miroro.Tests.Launcher;

[Collection("launcher")]
public class LauncherSignInTests
{
    [AvaloniaFact]
    public async Task SignsInWithAStandInAccountAndShowsTheMainScreen()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = harness.NewViewModel();
        Assert.True(vm.IsLoginScreenVisible);

        vm.Username = "joueur";
        vm.Password = "motdepasse";
        await vm.LoginCommand.ExecuteAsync(null);

        await LauncherHarness.Until(() => vm.IsMainScreenVisible, "main screen");
    }
}
