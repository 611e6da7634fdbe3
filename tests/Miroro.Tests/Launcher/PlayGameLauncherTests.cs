/*
 * GameLauncher runs against a temporary client folder whose game executable is a shell script
 * writing its arguments, one per line, to args.txt. Both tests return at once on Windows. The
 * first checks template filling and the early-exit event. The second checks the one-client rule,
 * case-insensitive account matching, instance ids and stopping owned clients.
 */
using Miroro.Launcher.Models;
using Miroro.Launcher.Services;
using Xunit;

namespace Miroro.Tests.Launcher;

public class PlayGameLauncherTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "miroro-play-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // An IOException during cleanup is ignored so it does not turn a finished test into a
        // failure.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>A temp client folder whose "game" is a shell script that records its arguments.</summary>
    private LauncherConfig ClientWithScript(string scriptTail)
    {
        var app = Path.Combine(_root, "app");
        Directory.CreateDirectory(app);
        Directory.CreateDirectory(Path.Combine(_root, "logs"));
        var script = Path.Combine(app, "game.sh");
        // printf '%s\n' "$@" writes each argument on its own line; scriptTail runs afterwards, and
        // "exec sleep 30" keeps the process alive.
        File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n" + scriptTail);
        // On Unix the file needs the execute bit to be started directly.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // Starts from LauncherConfig.Load, then overrides the logs folder, client folder,
        // executable and template with this test's values.
        var config = LauncherConfig.Load();
        config.Paths.LogsPath = Path.Combine(_root, "logs");
        config.ClientDirectory = app;
        config.GameExecutable = script;
        // {port}, {hash} and {connectionPort} are filled from LaunchAsync's arguments, while the
        // fixed langCode and autoConnectType values are replaced by the providers, as the expected
        // arguments below show.
        config.Network.ZaapLaunchTemplate =
            "--port {port} --gameName dofus --instanceId 1 --hash {hash} --langCode fr --autoConnectType 0 --connectionPort {connectionPort}";
        return config;
    }

    [Fact]
    public async Task StartsTheGameWithTheFilledTemplateAndReportsAnEarlyExit()
    {
        if (OperatingSystem.IsWindows()) return;
        var launcher = new GameLauncher(ClientWithScript(""))
        {
            ClientLanguageProvider = () => "en-US",
            ConnectionModeProvider = () => 2,
            TextureArgumentProvider = () => "--hdReady"
        };
        var early = new TaskCompletionSource<AccountLaunchContext>();
        launcher.ClientExitedEarly += context => early.TrySetResult(context);

        // Arguments: account, port, hash, connection port, and whether a second concurrent client
        // is allowed.
        var launch = await launcher.LaunchAsync("alice", 40001, "abc123", 26118, false);

        Assert.NotNull(launch);
        // The script exits right after writing, inside the early-exit window, so ClientExitedEarly
        // fires with the same context LaunchAsync returned, marked Failed.
        var exited = await early.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Same(launch, exited);
        Assert.Equal(AccountLaunchStatus.Failed, exited.Status);
        Assert.False(launcher.IsAccountRunning("alice"));
        // Traced: the texture provider's --hdReady comes first, 40001, abc123 and 26118 fill the
        // placeholders, en-US becomes en, and the connection mode 2 replaces the template's 0.
        Assert.Equal(
            ["--hdReady", "--port", "40001", "--gameName", "dofus", "--instanceId", "1", "--hash", "abc123",
             "--langCode", "en", "--autoConnectType", "2", "--connectionPort", "26118"],
            File.ReadAllLines(Path.Combine(_root, "app", "args.txt")));
    }

    [Fact]
    public async Task RefusesASecondClientUnlessAllowedAndStopsOwnedClients()
    {
        if (OperatingSystem.IsWindows()) return;
        var launcher = new GameLauncher(ClientWithScript("exec sleep 30\n"));
        var exits = 0;
        var early = 0;
        launcher.ClientExited += _ => Interlocked.Increment(ref exits);
        launcher.ClientExitedEarly += _ => Interlocked.Increment(ref early);

        var alice = await launcher.LaunchAsync("alice", 40001, "h1", 26118, false);
        Assert.NotNull(alice);
        Assert.True(launcher.IsAnyClientRunning);
        // With the flag false, a different account is refused while one runs; with it true, the
        // running account in other letter case is still refused, so names are compared
        // case-insensitively.
        Assert.Null(await launcher.LaunchAsync("bob", 40001, "h2", 26118, false));
        Assert.Null(await launcher.LaunchAsync("ALICE", 40001, "h3", 26118, true));
        var bob = await launcher.LaunchAsync("bob", 40001, "h4", 26118, true);
        Assert.NotNull(bob);
        // The second concurrent client gets ZaapInstanceId 2.
        Assert.Equal(2, bob.ZaapInstanceId);

        Assert.True(await launcher.StopLaunchAsync(alice.LaunchInstanceId, CancellationToken.None));
        Assert.True(await launcher.StopLaunchAsync(bob.LaunchInstanceId, CancellationToken.None));

        // Polls for up to 10 s for both exit events, which are raised on other threads, hence
        // Interlocked and Volatile.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (Volatile.Read(ref exits) < 2 && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        Assert.Equal(2, exits);
        // Stopped clients count as normal exits, not early ones.
        Assert.Equal(0, early);
        Assert.False(launcher.IsAnyClientRunning);
    }
}
