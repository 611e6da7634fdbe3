// Stand-in (tests and local runs only): hosts the stand-ins of the launcher's remote services on
// 127.0.0.1: the client CDN (Cdn.cs), the API (Api.cs) and the game server (GameServer.cs). Not a
// production server.
using System.Net;

namespace Miroro.Stubs;

public static class Program
{
    const string Usage = "Usage: Miroro.Stubs [--cdn <release folder>] [--accounts <accounts.json>] [--port <n>] [--game-port <n>] [--auth-port <n>]";

    /// <summary>
    /// <c>--cdn</c> and <c>--accounts</c> are served over HTTP on <c>--port</c> (0 = any free port);
    /// <c>--game-port</c> starts the game server, which the API names as the auth host (or the game
    /// server of another instance, named by <c>--auth-port</c>).
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        string? cdn = null, accounts = null;
        int port = 0, gamePort = -1, authPort = 5555;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--cdn": cdn = args[i + 1]; break;
                case "--accounts": accounts = args[i + 1]; break;
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--game-port": gamePort = int.Parse(args[i + 1]); break;
                case "--auth-port": authPort = int.Parse(args[i + 1]); break;
                default: Console.Error.WriteLine(Usage); return 2;
            }
        }
        if ((cdn is null && accounts is null && gamePort < 0) || (cdn is not null && !Directory.Exists(cdn)) || (accounts is not null && !File.Exists(accounts)))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        await using var game = gamePort >= 0 ? new GameServer(gamePort) : null;
        if (game is not null) Console.WriteLine($"Game server stand-in: 127.0.0.1:{game.Port}");
        if (cdn is null && accounts is null)
        {
            await Task.Delay(Timeout.Infinite);
            return 0;
        }
        var app = Build(cdn, port, accounts, game?.Port ?? authPort);
        await app.StartAsync();
        Console.WriteLine("HTTP stand-in: " + string.Join(", ", app.Urls) + "/"
            + (cdn is null ? "" : " CDN -> " + Path.GetFullPath(cdn)) + (accounts is null ? "" : " API accounts -> " + Path.GetFullPath(accounts)));
        await app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>The stand-in app, listening on 127.0.0.1:<paramref name="port"/>; not started.</summary>
    public static WebApplication Build(string? cdnRoot, int port, string? accountsFile = null, int authPort = 5555)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        if (cdnRoot is not null) Cdn.Map(app, cdnRoot);
        if (accountsFile is not null) Api.Map(app, accountsFile, "127.0.0.1", authPort);
        return app;
    }
}
