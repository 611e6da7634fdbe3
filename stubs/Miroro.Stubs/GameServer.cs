// Stand-in (tests and local runs only) of the game server the client plays on: a TCP listener on
// 127.0.0.1 that greets each connection with one line, then echoes every line it receives.
using System.Net;
using System.Net.Sockets;

namespace Miroro.Stubs;

public sealed class GameServer : IAsyncDisposable
{
    public const string Greeting = "MIRORO-GAME-SERVER READY";

    readonly TcpListener _listener;
    readonly CancellationTokenSource _stop = new();
    readonly Task _accepting;

    public GameServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accepting = AcceptAsync();
    }

    public int Port { get; }

    async Task AcceptAsync()
    {
        try
        {
            while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync(_stop.Token));
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException or InvalidOperationException) { }
    }

    async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                await using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                await writer.WriteLineAsync(Greeting);
                while (await reader.ReadLineAsync(_stop.Token) is { } line)
                    await writer.WriteLineAsync("ECHO " + line);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException) { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _accepting;
    }
}
