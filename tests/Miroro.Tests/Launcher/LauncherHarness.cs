/*
 * Each launcher test gets a throwaway folder, the stub API/CDN web app and a GameServer on
 * loopback, and launcher.config.json is written next to the test binaries so every
 * MainWindowViewModel built afterwards reads those addresses. StartAsync must finish before
 * NewViewModel, because the config file is written only as its last step. Every harness writes the
 * same config path, so two harnesses alive at once would overwrite each other's file. DisposeAsync
 * shuts down every view-model it handed out before stopping the servers, then deletes the config
 * and the folder. Until pumps the Avalonia dispatcher so work queued on the UI thread runs while a
 * test waits.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Miroro.Launcher.ViewModels;
using Miroro.Stubs;
using Miroro.Tests.Launcher;
using Microsoft.AspNetCore.Builder;

[assembly: AvaloniaTestApplication(typeof(HeadlessApp))]

namespace Miroro.Tests.Launcher;

/// <summary>
/// The assembly attribute above points here, so headless tests run the launcher's App on Avalonia's
/// headless platform instead of a real windowing system.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Miroro.Launcher.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The launcher as the start command runs it: the stand-ins (API, CDN with the sample client, game
/// server) on loopback and a launcher.config.json beside the executable pointing at them.
/// </summary>
public sealed class LauncherHarness : IAsyncDisposable
{
    /// <summary>
    /// Field initializers run before the static constructor body, so RepoRoot is already resolved
    /// when it is exported as MIRORO_REPO, and child processes inherit that variable.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>The sample client's Dofus.exe starts the game client stand-in of the repository named here.</summary>
    static LauncherHarness() => Environment.SetEnvironmentVariable("MIRORO_REPO", RepoRoot);
    public TestFolder Dir { get; } = new();
    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// All paths live under Dir; ClientFolder is install/Client/app below the InstallRoot that
    /// WriteConfig writes, and tests read installed files and the game log from it.
    /// </summary>
    public string Cdn => Dir.Path("cdn");
    public string Accounts => Dir.Path("accounts.json");
    public string ClientFolder => Dir.Path("install", "Client", "app");
    public GameServer? Game { get; private set; }
    /// <summary>
    /// Null until StartAsync builds the stub; DisposeAsync checks for that.
    /// </summary>
    WebApplication? _stub;
    /// <summary>
    /// Every view-model handed out, kept so DisposeAsync can shut each one down.
    /// </summary>
    readonly List<MainWindowViewModel> _viewModels = new();

    static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "launcher.config.json");

    /// <summary>
    /// A clientVersion of 0 or less publishes nothing and leaves an empty CDN folder, so the
    /// launcher finds no client to install; the default of 1 publishes one version.
    /// </summary>
    public static async Task<LauncherHarness> StartAsync(int clientVersion = 1)
    {
        var harness = new LauncherHarness();
        File.Copy(Path.Combine(RepoRoot, "stubs", "accounts.json"), harness.Accounts);
        if (clientVersion > 0) await harness.PublishAsync(clientVersion);
        else Directory.CreateDirectory(harness.Cdn);
        // The HD pack files are copied whatever the client version.
        CopyFolder(Path.Combine(RepoRoot, "stubs", "pack-hd"), Path.Combine(harness.Cdn, "pack-hd"));
        // Both servers are given port 0; the ports they report back (Game.Port, the stub's first
        // URL) are what the stub and the config receive.
        harness.Game = new GameServer(0);
        harness._stub = Miroro.Stubs.Program.Build(harness.Cdn, 0, harness.Accounts, harness.Game.Port);
        await harness._stub.StartAsync();
        // Read only after StartAsync, once the bound address is known.
        harness.BaseUrl = harness._stub.Urls.First();
        // Written last because it needs both BaseUrl and Game.Port.
        harness.WriteConfig();
        return harness;
    }

    /// <summary>Publishes stubs/sample-client (plus <paramref name="extraFiles"/>) as version <paramref name="version"/>; <paramref name="options"/> go to the publisher.</summary>
    public async Task PublishAsync(int version, IDictionary<string, string>? extraFiles = null, params string[] options)
    {
        // Each version is copied into its own sample-v<version> folder, so publishing several
        // versions in one test keeps their sources apart.
        var app = Dir.Path("sample-v" + version);
        CopyFolder(Path.Combine(RepoRoot, "stubs", "sample-client"), app);
        // Extra files are written after the copy, so one with the same relative path replaces the
        // sample file.
        foreach (var (path, text) in extraFiles ?? new Dictionary<string, string>()) Dir.Write(Path.Combine("sample-v" + version, path), text);
        // Runs the publisher's Main in process with command-line arguments. The output lands in
        // the CDN folder the stub serves and is signed with the test private key, whose public
        // half WriteConfig puts in the config; caller options are appended last.
        var exit = await Miroro.Publisher.Program.Main(["build", "--app", app, "--out", Cdn, "--version", version.ToString(),
            "--key", Path.Combine(RepoRoot, "stubs", "keys", "test-manifest.private.key"), "--website", "https://play.example/stand-in", .. options]);
        // A non-zero exit fails the test here rather than later, during install.
        Assert.Equal(0, exit);
    }

    void WriteConfig()
    {
        // An anonymous object serialised with default System.Text.Json options, so property names
        // keep their Pascal casing. The public key text is trimmed so a trailing newline from the
        // key file does not end up in the value.
        var config = new
        {
            Paths = new { InstallRoot = Dir.Path("install") },
            Network = new
            {
                ApiBaseUrl = BaseUrl, AuthLoginUrl = BaseUrl + "/launcher/login",
                AuthServerHost = "127.0.0.1", AuthServerPort = Game!.Port
            },
            Cdn = new
            {
                ClientUpdateBaseUrl = BaseUrl + "/", HdPackUrl = BaseUrl + "/pack-hd/",
                ManifestPublicKey = File.ReadAllText(Path.Combine(RepoRoot, "stubs", "keys", "test-manifest.public.key")).Trim()
            }
        };
        // Overwrites any config already at that path.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config));
    }

    public MainWindowViewModel NewViewModel()
    {
        var viewModel = new MainWindowViewModel();
        _viewModels.Add(viewModel);
        return viewModel;
    }

    /// <summary>Runs the UI jobs until <paramref name="condition"/> holds; fails after <paramref name="seconds"/>.</summary>
    public static async Task Until(Func<bool> condition, string what, int seconds = 30)
    {
        // The condition is checked before the deadline, so one that already holds returns at once
        // without running jobs. Each pass runs the queued UI-thread jobs, then waits 50 ms; with
        // the default of 30 s that is roughly 600 passes.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Assert.Fail throws, which ends the loop.
            if (DateTime.UtcNow > deadline) Assert.Fail("Timed out waiting for: " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    static void CopyFolder(string from, string to)
    {
        // Copies every file recursively, recreating subfolders and overwriting existing targets;
        // empty folders are not copied because only files are enumerated.
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    static string FindRepoRoot()
    {
        // Walks up from the test binaries' folder to the first folder holding Miroro.sln; reaching
        // the filesystem root without finding it throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Miroro.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Miroro.sln not found above " + AppContext.BaseDirectory);
    }

    public async ValueTask DisposeAsync()
    {
        // View-models shut down first, while the servers they talk to are still up; an exception
        // from one is swallowed so the others and the rest of the cleanup still run.
        foreach (var viewModel in _viewModels)
        {
            try { await viewModel.ShutdownAsync(); } catch (Exception) { }
        }
        if (_stub != null) await _stub.DisposeAsync();
        if (Game != null) await Game.DisposeAsync();
        // Removed so a later harness or test run does not read stale ports.
        File.Delete(ConfigPath);
        Dir.Dispose();
    }
}
