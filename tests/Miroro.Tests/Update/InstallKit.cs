/*
 * Sets up an end-to-end install. The stub CDN app is built over a cdn folder and started on a free
 * port, releases are published into that folder from an app folder, and installs run fetch, plan
 * and execute into a client folder. Instances come from Start, and DisposeAsync shuts the servers
 * and HTTP client down before deleting the folder. The signing keys are read once from the
 * stubs/keys folder of the repository.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Miroro.Update;

namespace Miroro.Tests.Update;

/// <summary>
/// Un client, un dossier de publication et le CDN de remplacement (stubs/) sur 127.0.0.1 :
/// publier avec le ReleaseBuilder, puis installer par ManifestClient, InstallPlanner et ClientInstaller.
/// </summary>
sealed class InstallKit : IAsyncDisposable
{
    public const int ChunkSize = 4096;
    /// <summary>
    /// The keys are static, so every kit in the run shares one pair.
    /// </summary>
    public static readonly string PrivateKey = StubKey("test-manifest.private.key");
    public static readonly string PublicKey = StubKey("test-manifest.public.key");

    readonly TestFolder _dir = new();
    readonly WebApplication _cdn;

    public HttpDownloader Http { get; } = new("Miroro-Tests", 30);
    public string App => _dir.Path("app");
    public string Cdn => _dir.Path("cdn");
    public string Client => _dir.Path("client");
    public string BaseUrl { get; }

    InstallKit()
    {
        Directory.CreateDirectory(Cdn);
        // Port 0 lets the stub bind a free port, and the real address is read back from Urls after
        // it starts.
        _cdn = Miroro.Stubs.Program.Build(Cdn, 0);
        // Started synchronously because a constructor cannot await.
        _cdn.StartAsync().GetAwaiter().GetResult();
        BaseUrl = _cdn.Urls.First() + "/";
    }

    public static InstallKit Start() => new();

    static string StubKey(string name)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Miroro.sln"))) dir = dir.Parent!;
        return File.ReadAllText(Path.Combine(dir.FullName, "stubs", "keys", name)).Trim();
    }

    /// <summary>Contenu pseudo-aléatoire reproductible.</summary>
    public static byte[] Bytes(int size, int seed)
    {
        var bytes = new byte[size];
        // The same seed and size give the same bytes on a given runtime.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    public string WriteApp(string relative, byte[] content)
    {
        var path = Path.Combine(App, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    public string ClientPath(string relative) => Path.Combine(Client, relative);

    public async Task PublishAsync(int version)
    {
        // PackTargetSize 1 << 20 is 1,048,576 bytes. The manifest is signed with the stub private
        // key so FetchAsync can verify it with PublicKey.
        var report = await ReleaseBuilder.BuildAsync(new ReleaseBuildOptions
        {
            Platform = "win", Version = version, AppRoot = App, OutputRoot = Cdn,
            ChunkSize = ChunkSize, PackTargetSize = 1 << 20, HashParallelism = 2,
            FreeSpaceProvider = _ => -1, PrivateKeyBase64 = PrivateKey
        }, NullUpdateProgress.Instance, CancellationToken.None);
        // L'ETag des fichiers statiques vient de la date à la seconde près et de la taille : deux
        // manifestes de même taille publiés dans la même seconde passeraient pour inchangés (304).
        File.SetLastWriteTimeUtc(report.ManifestPath, new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(version));
    }

    public Task<ManifestFetchResult> FetchAsync() =>
        new ManifestClient(Http, BaseUrl, "win", PublicKey, _dir.Path("cache")).FetchAsync(CancellationToken.None);

    /// <summary>Le parcours du launcher ; <paramref name="objectsBaseUrl"/> sert les objets à la place du CDN.</summary>
    public async Task<InstallResult> InstallAsync(InstallerOptions? options = null, string? objectsBaseUrl = null)
    {
        var manifest = (await FetchAsync()).Manifest;
        // State left in the client folder by earlier installs is reused, so repeated calls start
        // from what was recorded; a new state is used when none exists.
        var state = InstallState.TryLoad(Client);
        var plan = await InstallPlanner.PlanAsync(manifest, Client, state, new PlannerOptions(),
            NullUpdateProgress.Instance, CancellationToken.None);
        return await ClientInstaller.ExecuteAsync(plan, objectsBaseUrl ?? BaseUrl, Http, state ?? new InstallState(),
            options ?? new InstallerOptions { FreeSpaceProvider = _ => -1, DownloadParallelism = 4 },
            NullUpdateProgress.Instance, CancellationToken.None);
    }

    /// <summary>
    /// Serveur minimal qui ignore l'en-tête Range : chaque fichier du dossier de publication est
    /// rendu entier, en 200. Rend sa base d'URL.
    /// </summary>
    public string StartServerIgnoringRanges()
    {
        // The listener is kept in a field so DisposeAsync can stop it, which makes the accept loop
        // throw and end.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ignoringRanges = listener;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var request = new StringBuilder();
                var one = new byte[1];
                while (!request.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) request.Append((char)one[0]);
                // The second space-separated token of the request line is the path, resolved under
                // the cdn folder.
                var path = request.ToString().Split(' ')[1].TrimStart('/');
                var file = Path.Combine(Cdn, path);
                var body = File.Exists(file) ? File.ReadAllBytes(file) : [];
                // Replies with a full 200 and its Content-Length, or a 404 with an empty body, and
                // closes the connection after each reply.
                var head = $"HTTP/1.1 {(File.Exists(file) ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(body);
            }
        });
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
    }

    TcpListener? _ignoringRanges;

    public async ValueTask DisposeAsync()
    {
        // The range-ignoring server and the HTTP client go first, then the stub CDN, and the
        // folder is deleted last, after nothing serves from it any more.
        _ignoringRanges?.Stop();
        Http.Dispose();
        await _cdn.StopAsync();
        await _cdn.DisposeAsync();
        _dir.Dispose();
    }
}
