/*
 * Unit tests for the launcher services: remembered-password protection and account storage, HMAC
 * request signing, the signed session call through AuthService, the world status probe and the
 * bounded repair retry loop. Each class stands alone. The password tests point the static
 * PasswordProtector key file into a temporary folder in the constructor and delete that folder on
 * dispose. Network tests use loopback ports picked by the OS, and the session test captures
 * requests with an in-memory handler instead of a server.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Miroro.Launcher.Models;
using Miroro.Launcher.Services;
using Xunit;

namespace Miroro.Tests.Launcher;

/// <summary>Mots de passe retenus : chiffrement, relecture et refus.</summary>
public class ServicesPasswordTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public ServicesPasswordTests()
    {
        // KeyFilePath is static, so it is redirected before any protect or unprotect call in this
        // instance.
        PasswordProtector.KeyFilePath = _folder.Path("config", "password.key");
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void RememberedPasswordIsStoredEncryptedAndReadBackByANewInstance()
    {
        var config = LauncherConfig.Load();
        // Rooting the install in the temporary folder places the accounts file at
        // config/accounts.server.json under it.
        config.Paths.InstallRoot = _folder.Root;
        config.Paths.LogsPath = _folder.Path("logs");
        var storage = new AccountStorageService(config);
        var state = storage.Load();

        storage.Upsert(state, "alice", "s3cret-é", rememberPassword: true);

        var file = File.ReadAllText(_folder.Path("config", "accounts.server.json"));
        // The file holds the dpapi-v2: prefix and none of the password text. A second service
        // instance decrypts it back, including the non-ASCII character.
        Assert.Contains("dpapi-v2:", file);
        Assert.DoesNotContain("s3cret", file);
        var reloaded = new AccountStorageService(config).Load();
        Assert.Equal("s3cret-é", storage.GetPassword(reloaded.Accounts.Single()));
        // Off Windows, the key file must be readable and writable by its owner only.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(PasswordProtector.KeyFilePath));
    }

    [Fact]
    public void AccountsFileLockedDuringALoadIsNotOverwrittenByTheNextSave()
    {
        var config = LauncherConfig.Load();
        config.Paths.InstallRoot = _folder.Root;
        config.Paths.LogsPath = _folder.Path("logs");
        var storage = new AccountStorageService(config);
        storage.Upsert(storage.Load(), "alice", "pw-alice", rememberPassword: true);

        LauncherState state;
        // An exclusive handle makes the file unreadable during this Load. The save that follows
        // must not replace the file with a state missing the stored account, so only the first
        // account remains afterwards.
        using (new FileStream(_folder.Path("config", "accounts.server.json"), FileMode.Open, FileAccess.Read, FileShare.None))
            state = storage.Load();
        storage.Upsert(state, "bob", "pw-bob", rememberPassword: true);

        Assert.Equal(["alice"], new AccountStorageService(config).Load().Accounts.Select(a => a.Username));
    }

    [Fact]
    public void TamperedValueIsRefused()
    {
        var stored = PasswordProtector.Protect("hunter2");
        // The prefix is stripped and the base64 payload decoded. Flipping the low bit of the last
        // byte must make TryUnprotect fail and leave the output empty.
        var blob = Convert.FromBase64String(stored["dpapi-v2:".Length..]);
        blob[^1] ^= 0x01;

        Assert.False(PasswordProtector.TryUnprotect("dpapi-v2:" + Convert.ToBase64String(blob), out var password, out _));
        Assert.Equal("", password);
    }

    /// <summary>
    /// Plain text, the older v1 prefix, invalid base64 and a too-short v2 payload are all refused
    /// without asking for an upgrade, and Unprotect returns an empty string for each.
    /// </summary>
    [Theory]
    [InlineData("hunter2")]
    [InlineData("dpapi-v1:aGVsbG8=")]
    [InlineData("dpapi-v2:not base64!")]
    [InlineData("dpapi-v2:AAAA")]
    public void ValueOfAnotherFormatIsRefused(string stored)
    {
        Assert.False(PasswordProtector.TryUnprotect(stored, out _, out var needsUpgrade));
        Assert.False(needsUpgrade);
        Assert.Equal("", PasswordProtector.Unprotect(stored));
    }
}

/// <summary>Signature des requêtes vers l'API.</summary>
public class ServicesRequestSignerTests
{
    /// <summary>
    /// The clock and nonce are fixed so the signature is reproducible. The signed path is passed to
    /// Sign separately from the request URI.
    /// </summary>
    private static string Signature(byte[] body, string nonce = "00112233445566778899aabbccddeeff")
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.play.example/launcher/login");
        LauncherRequestSigner.Sign(request, "/launcher/login", body, "key", "1.2.3",
            DateTimeOffset.FromUnixTimeSeconds(1_700_000_000), nonce);
        return request.Headers.GetValues(LauncherRequestSigner.SignatureHeader).Single();
    }

    [Fact]
    public void SignatureIsTheDocumentedHmacAndIsDeterministic()
    {
        var body = Encoding.UTF8.GetBytes("{\"username\":\"alice\"}");
        var bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        // The expected value is lowercase hex HMAC-SHA256, keyed with the API key, over method,
        // path, Unix seconds, nonce, version and the lowercase hex SHA-256 of the body, joined by
        // newlines. The fixed time 1_700_000_000 shows up as 1700000000.
        var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("key"),
            Encoding.UTF8.GetBytes($"POST\n/launcher/login\n1700000000\n00112233445566778899aabbccddeeff\n1.2.3\n{bodyHash}"))).ToLowerInvariant();

        Assert.Equal(expected, Signature(body));
        Assert.Equal(Signature(body), Signature(body));
    }

    [Fact]
    public void SignatureChangesWithTheBodyAndTheNonce()
    {
        var body = Encoding.UTF8.GetBytes("{\"username\":\"alice\"}");

        // Changing only the body or only the nonce must change the signature.
        Assert.NotEqual(Signature(body), Signature(Encoding.UTF8.GetBytes("{\"username\":\"bob\"}")));
        Assert.NotEqual(Signature(body), Signature(body, "ffeeddccbbaa99887766554433221100"));
    }

    [Fact]
    public void EachSendGetsAFreshNonceAndTheHeadersTheServerReads()
    {
        using var first = new HttpRequestMessage(HttpMethod.Post, "https://api.play.example/launcher/heartbeat");
        using var second = new HttpRequestMessage(HttpMethod.Post, "https://api.play.example/launcher/heartbeat");
        // Without clock and nonce arguments, Sign picks its own, so two calls yield different
        // nonces. The timestamp header must parse as an integer.
        LauncherRequestSigner.Sign(first, "/launcher/heartbeat", [], "key", "1.2.3");
        LauncherRequestSigner.Sign(second, "/launcher/heartbeat", [], "key", "1.2.3");

        Assert.NotEqual(first.Headers.GetValues(LauncherRequestSigner.NonceHeader).Single(),
            second.Headers.GetValues(LauncherRequestSigner.NonceHeader).Single());
        Assert.Equal("1.2.3", first.Headers.GetValues(LauncherRequestSigner.VersionHeader).Single());
        Assert.True(long.TryParse(first.Headers.GetValues(LauncherRequestSigner.TimestampHeader).Single(), out _));
    }
}

/// <summary>Appels de session vers l'API.</summary>
public class ServicesSessionCallTests
{
    /// <summary>
    /// Reads each request body eagerly and answers 200 with a success JSON, so no server is
    /// involved.
    /// </summary>
    sealed class Recorder : HttpMessageHandler
    {
        public readonly List<(HttpRequestMessage Request, byte[] Body)> Sent = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Sent.Add((request, await request.Content!.ReadAsByteArrayAsync(cancellationToken)));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"success\":true}") };
        }
    }

    static string Header(HttpRequestMessage request, string name) => request.Headers.GetValues(name).Single();

    [Fact]
    public async Task SessionCallKeepsTheApiBasePathAndSignsThePathItSends()
    {
        var config = LauncherConfig.Load();
        config.ApiBaseUrl = "https://api.play.example/v2";
        var recorder = new Recorder();
        var auth = new AuthService(config, handler: recorder, macProvider: () => "", installation: "installation-test");

        Assert.True((await auth.HeartbeatAsync("jeton")).Success);

        var (request, body) = recorder.Sent.Single();
        // The /v2 prefix of the base URL is kept in the sent path. Re-signing with the captured
        // body, timestamp and nonce over that full path must reproduce the sent signature header.
        Assert.Equal("/v2/launcher/heartbeat", request.RequestUri!.AbsolutePath);
        using var expected = new HttpRequestMessage(HttpMethod.Post, request.RequestUri);
        LauncherRequestSigner.Sign(expected, "/v2/launcher/heartbeat", body, config.Network.LauncherApiKey, config.Brand.LauncherVersion,
            DateTimeOffset.FromUnixTimeSeconds(long.Parse(Header(request, LauncherRequestSigner.TimestampHeader))),
            Header(request, LauncherRequestSigner.NonceHeader));
        Assert.Equal(Header(expected, LauncherRequestSigner.SignatureHeader), Header(request, LauncherRequestSigner.SignatureHeader));
    }
}

/// <summary>État du monde : sonde TCP du serveur de connexion et route de l'API.</summary>
public class ServicesWorldStatusTests
{
    /// <summary>
    /// Binds port 0 for a free port and releases it at once, so connections to it are refused.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static WorldStatusService Service(int authPort, int apiPort)
    {
        var config = LauncherConfig.Load();
        config.Network.AuthServerHost = "127.0.0.1";
        config.Network.AuthServerPort = authPort;
        config.ApiBaseUrl = $"http://127.0.0.1:{apiPort}";
        return new WorldStatusService(config);
    }

    [Fact]
    public async Task ListeningAuthServerIsOnline()
    {
        var auth = new TcpListener(IPAddress.Loopback, 0);
        auth.Start();
        try
        {
            var service = Service(((IPEndPoint)auth.LocalEndpoint).Port, ClosedPort());
            // A listening auth port gives Online even though nothing answers on the API port.
            Assert.Equal(WorldStatusKind.Online, await service.GetStatusAsync(Task.FromResult(true)));
        }
        finally
        {
            auth.Stop();
        }
    }

    [Fact]
    public async Task SilentAuthServerIsOfflineWithNetworkAndUnreachableWithout()
    {
        var service = Service(ClosedPort(), ClosedPort());

        // With nothing listening, the result follows the connectivity task passed in: true gives
        // Offline, false gives AuthUnreachable.
        Assert.Equal(WorldStatusKind.Offline, await service.GetStatusAsync(Task.FromResult(true)));
        Assert.Equal(WorldStatusKind.AuthUnreachable, await service.GetStatusAsync(Task.FromResult(false)));
    }

    [Fact]
    public async Task ApiSayingStartingWins()
    {
        var apiPort = ClosedPort();
        using var api = new HttpListener();
        api.Prefixes.Add($"http://127.0.0.1:{apiPort}/");
        api.Start();
        // Answers a single request, checks its path and replies that the world is starting.
        var serve = Task.Run(async () =>
        {
            var context = await api.GetContextAsync();
            Assert.Equal("/launcher/world-status", context.Request.Url!.AbsolutePath);
            var reply = Encoding.UTF8.GetBytes("{\"status\":\"starting\"}");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
        });

        // The API's starting reply outranks the closed auth port.
        var status = await Service(ClosedPort(), apiPort).GetStatusAsync(Task.FromResult(true));

        // Awaiting the server task brings out a failed path assertion made inside it.
        await serve;
        Assert.Equal(WorldStatusKind.Starting, status);
    }
}

/// <summary>Réparation bornée des fichiers critiques avant le jeu.</summary>
public class ServicesModLoadWatchTests
{
    [Fact]
    public async Task RepairConfirmedOnTheSecondAttemptReturnsZero()
    {
        var attempts = new List<(int, int)>();
        var delays = new List<int>();
        // The first recheck still finds two broken files and the second finds none.
        var rechecks = new Queue<int>([2, 0]);

        // Trace: two attempts, each with one wait and one recheck. Progress reports attempt 1 and
        // 2 out of 3, the wait receives the attempt number, and the loop stops once a recheck
        // returns 0.
        var remaining = await ModLoadWatch.RepairWithRetriesAsync(
            () => Task.FromResult((0, 2)),
            () => Task.FromResult(rechecks.Dequeue()),
            attempt => { delays.Add(attempt); return Task.CompletedTask; },
            (attempt, total) => attempts.Add((attempt, total)),
            _ => { });

        Assert.Equal(0, remaining);
        Assert.Equal([(1, 3), (2, 3)], attempts);
        Assert.Equal([1, 2], delays);
    }

    [Fact]
    public async Task FilesThatKeepVanishingReturnTheLastCountAfterEveryAttempt()
    {
        var calls = 0;
        // The second repair call throws, yet the loop still runs MaxAttempts repairs and returns
        // the last recheck count, 4.
        var remaining = await ModLoadWatch.RepairWithRetriesAsync(
            () => ++calls == 2 ? throw new HttpRequestException("down") : Task.FromResult((1, 3)),
            () => Task.FromResult(4),
            _ => Task.CompletedTask,
            null,
            _ => { });

        Assert.Equal(4, remaining);
        Assert.Equal(ModLoadWatch.MaxAttempts, calls);
    }

    [Fact]
    public async Task NothingBrokenNeedsNoWaitNorRecheck()
    {
        var waited = false;
        // A repair returning (0, 0) ends at once: no wait happens, and the recheck that would
        // throw is never called.
        var remaining = await ModLoadWatch.RepairWithRetriesAsync(
            () => Task.FromResult((0, 0)),
            () => throw new InvalidOperationException("no recheck expected"),
            _ => { waited = true; return Task.CompletedTask; },
            null,
            _ => { });

        Assert.Equal(0, remaining);
        Assert.False(waited);
    }
}
