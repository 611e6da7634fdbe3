/*
 * End-to-end play tests. ReadyToPlayAsync signs in, installs the published client and waits for
 * the play action. PlayUntilInGameAsync presses play, polls game-client.log until the game
 * server's echo appears, and returns the pid the game process logged. That log is the only channel
 * back from the game process, so every check on what the launcher handed it is a text match. The
 * tests cover a normal launch, a kill after the early-exit window versus a client that quits at
 * once, shutdown with the game running, a session the server now refuses, and the world status
 * following the GameServer.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using Miroro.Launcher.Services;
using Miroro.Launcher.ViewModels;
using Miroro.Stubs;

namespace Miroro.Tests.Launcher;

/// <summary>
/// Play as the launcher joins it: the sample client's Dofus.exe starts the game client stand-in
/// (stubs/Miroro.GameClient), which logs what the launcher's Zaap server, config responder and proxy
/// give it to game-client.log in the client folder.
/// </summary>
[Collection("launcher")]
public class LauncherPlayTests
{
    /// <summary>
    /// Expected texts are the French translations, the language the launcher opens in according to
    /// the sign-in tests.
    /// </summary>
    static readonly LauncherLocalizationService Texts = new();
    static string T(string key) => Texts.Translate("fr", key);

    static async Task<MainWindowViewModel> ReadyToPlayAsync(LauncherHarness harness)
    {
        var vm = harness.NewViewModel();
        vm.Username = "joueur";
        vm.Password = "motdepasse";
        await vm.LoginCommand.ExecuteAsync(null);
        // Both the text and the enabled flag are required, so the wait ends only when the action
        // can actually run.
        await LauncherHarness.Until(() => vm.PrimaryActionText == T("primary.install") && vm.IsPrimaryActionEnabled, "install offered");
        await vm.ExecutePrimaryActionCommand.ExecuteAsync(null);
        await LauncherHarness.Until(() => vm.PrimaryActionText == T("primary.play") && vm.IsPrimaryActionEnabled, "play offered");
        return vm;
    }

    static string GameLog(LauncherHarness harness)
    {
        var path = Path.Combine(harness.ClientFolder, "game-client.log");
        // Returns an empty string before the game has written anything, so callers can poll
        // without handling a missing file.
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    /// <summary>Plays, then waits for the game stand-in to get the game server's echo through the proxy.</summary>
    static async Task<int> PlayUntilInGameAsync(LauncherHarness harness, MainWindowViewModel vm)
    {
        await vm.ExecutePrimaryActionCommand.ExecuteAsync(null);
        await LauncherHarness.Until(() => GameLog(harness).Contains("game server ECHO HELLO"), "the game server's echo through the proxy");
        // The pid comes from the first line starting with "pid " in the log; if no such line
        // exists the group is empty and int.Parse throws.
        return int.Parse(Regex.Match(GameLog(harness), @"^pid (\d+)", RegexOptions.Multiline).Groups[1].Value);
    }

    static bool Exited(int pid)
    {
        // GetProcessById throws ArgumentException when no process has that id, which counts as
        // exited.
        try { return Process.GetProcessById(pid).HasExited; }
        catch (ArgumentException) { return true; }
    }

    [AvaloniaFact]
    public async Task PlayStartsTheGameWhichGetsItsZaapAnswersAndReachesTheGameServerThroughTheProxy()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = await ReadyToPlayAsync(harness);

        await PlayUntilInGameAsync(harness, vm);

        Assert.Equal(T("status.clientLaunched"), vm.Status);
        var log = GameLog(harness);
        // The hash must be 32 lowercase hex characters, and the arguments must appear in this
        // order.
        Assert.Matches(@"args .*--port \d+ .*--hash [0-9a-f]{32} .*--langCode fr .*--connectionPort \d+", log);
        Assert.Matches("zaap session [0-9a-f]{32}", log);
        Assert.Contains("zaap setting autoConnectType=0", log);
        Assert.Contains("\"login\":\"joueur\"", log);
        Assert.Matches("zaap token [0-9a-f]{32}", log);
        Assert.Matches(@"served config Miroro:127\.0\.0\.1:\d+", log);
        Assert.Contains("game server " + GameServer.Greeting, log);
        // A second client stays refused while this one runs.
        Assert.True(vm.HasRunningClient);
        Assert.False(vm.IsPrimaryActionEnabled);
    }

    [AvaloniaFact]
    public async Task TheGameClosingNormallyGivesPlayBackAndAnEarlyExitIsRepairedOnceThenReported()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = await ReadyToPlayAsync(harness);
        var pid = await PlayUntilInGameAsync(harness, vm);
        // Waiting out GameLauncher.EarlyExitWindow first makes the kill count as a normal close
        // rather than an early exit.
        await Task.Delay(GameLauncher.EarlyExitWindow);
        Process.GetProcessById(pid).Kill();
        await LauncherHarness.Until(() => !vm.HasRunningClient && vm.IsPrimaryActionEnabled, "play offered after the game closed");
        Assert.Equal(string.Format(T("launchlog.exited"), "joueur"), vm.Status);
        Assert.Contains("PLAY game closed account=joueur", File.ReadAllText(harness.Dir.Path("install", "logs", "launcher.log")));

        // The exit-at-once file in the client folder makes the game program leave immediately on
        // its next starts, each logging "exit-at-once: leaving", which the launcher sees as an
        // early exit.
        File.WriteAllText(Path.Combine(harness.ClientFolder, "exit-at-once"), "");
        await vm.ExecutePrimaryActionCommand.ExecuteAsync(null);

        // Allows 60 seconds because this path includes a repair and a second launch.
        await LauncherHarness.Until(() => vm.Status == T("status.gameClosedEarly"), "early exit message", 60);
        // One automatic repair and relaunch, then the message.
        Assert.Equal(2, Regex.Matches(GameLog(harness), "exit-at-once: leaving").Count);
    }

    [AvaloniaFact]
    public async Task QuittingWithAGameRunningClosesTheGame()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = await ReadyToPlayAsync(harness);
        var pid = await PlayUntilInGameAsync(harness, vm);
        // The window asks for confirmation when this holds, then shuts the view-model down.
        Assert.True(vm.HasRunningClient);

        // Exited is checked right after this returns, so shutdown must already have stopped the
        // game.
        await vm.ShutdownAsync();

        Assert.True(Exited(pid));
        Assert.False(vm.HasRunningClient);
    }

    [AvaloniaFact]
    public async Task ASessionTheServerRefusesReturnsToTheLoginScreenWithItsMessage()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = await ReadyToPlayAsync(harness);
        // Changing the password in the stub's accounts file after sign-in makes the server refuse
        // the existing session when play is pressed.
        File.WriteAllText(harness.Accounts, File.ReadAllText(harness.Accounts).Replace("\"motdepasse\"", "\"changed\""));

        await vm.ExecutePrimaryActionCommand.ExecuteAsync(null);

        await LauncherHarness.Until(() => vm.IsLoginScreenVisible && vm.Status == string.Format(T("session.passwordChanged"), "joueur"), "login screen with the session message");
        // An empty log means the game was never started.
        Assert.Equal("", GameLog(harness));
    }

    [AvaloniaFact]
    public async Task TheWorldBannerFollowsTheGameServer()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = harness.NewViewModel();

        // No sign-in happens here; the world and API status are fetched without a session.
        await LauncherHarness.Until(() => vm.WorldStatusText == T("world.status.online"), "world online");
        Assert.Equal(T("api.status.accessible"), vm.ApiStatusText);
        // Stopping the GameServer is the only change, and the banner must notice it on its own.
        await harness.Game!.DisposeAsync();

        await LauncherHarness.Until(() => vm.WorldStatusText == T("world.status.offline"), "world offline");
    }
}
