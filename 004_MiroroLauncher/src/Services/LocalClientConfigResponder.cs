/*
 * Serves the client's configuration JSON over plain HTTP on a loopback port. Start binds the
 * listener and launches an accept loop that answers each connection on its own task. Each request
 * is read only up to the end of its headers, then the document from the supplied function is
 * returned and the connection closed. When the port is taken, Start probes it over HTTP and
 * compares the first connectionHosts entry to classify the holder. Start and Stop share _sync, and
 * Stop cancels the token watched by the loop and the responders.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Miroro.Launcher.Models;

namespace Miroro.Launcher.Services;

public enum ClientConfigResponderResult
{
    /// <summary>Le launcher sert le document sur le port.</summary>
    Started,
    /// <summary>Le port est déjà tenu par un programme qui sert la même configuration (un autre launcher Miroro).</summary>
    AlreadyServed,
    /// <summary>Un autre programme tient le port et ne sert pas notre configuration.</summary>
    PortHeld,
    /// <summary>
    /// Binding failed for a reason other than a busy or forbidden port, and nothing is served.
    /// </summary>
    Failed
}

/// <summary>
/// Petit répondeur HTTP sur 127.0.0.1:port : toute requête reçoit le document de configuration du
/// client (JSON, recalculé à chaque requête).
/// </summary>
public sealed class LocalClientConfigResponder
{
    /// <summary>
    /// Caps how much of a request is buffered. A request whose headers do not end within 16 KiB
    /// still gets the full response.
    /// </summary>
    private const int MaxRequestBytes = 16384;
    /// <summary>
    /// Bounds the whole probe, which runs synchronously while _sync is held.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// One budget per connection covers both reading the request and writing the answer. When it
    /// runs out, the connection is dropped.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Called for every response and by the probe, so the served JSON always reflects the current
    /// configuration.
    /// </summary>
    private readonly Func<string> _document;
    private readonly LauncherLogService? _logs;
    private readonly int _port;
    private readonly object _sync = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public LocalClientConfigResponder(Func<string> document, LauncherLogService? logs, int port)
    {
        _document = document;
        _logs = logs;
        _port = port;
    }

    public bool IsRunning { get; private set; }

    /// <summary>
    /// Ouvre le port (sans effet si déjà ouvert). Port pris : ce qui y répond est classé avec
    /// <see cref="ClientConnectionConfigService.Classify"/> contre notre entrée connectionHosts.
    /// </summary>
    public ClientConfigResponderResult Start()
    {
        lock (_sync)
        {
            if (IsRunning)
            {
                return ClientConfigResponderResult.Started;
            }

            var listener = new TcpListener(IPAddress.Loopback, _port);
            try
            {
                listener.Start();
            }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.AddressAlreadyInUse or SocketError.AccessDenied)
            {
                listener.Stop();
                // The port holder is asked for its document. A match with our connectionHosts
                // entry means AlreadyServed; any other answer, timeout or error means PortHeld.
                var served = Probe();
                _logs?.Launcher($"CLIENT CONFIG port {_port} busy ({ex.SocketErrorCode}), answered by: {served}");
                return served == ServedConfigTarget.OurServer
                    ? ClientConfigResponderResult.AlreadyServed
                    : ClientConfigResponderResult.PortHeld;
            }
            catch (Exception ex)
            {
                listener.Stop();
                _logs?.Launcher($"CLIENT CONFIG responder start failed on port {_port}: {ex.GetType().Name}");
                return ClientConfigResponderResult.Failed;
            }

            // State is stored only after a successful bind, so a failed Start leaves IsRunning
            // false and makes Stop a no-op.
            _listener = listener;
            _cts = new CancellationTokenSource();
            IsRunning = true;
            var token = _cts.Token;
            _ = Task.Run(() => AcceptLoopAsync(listener, token), token);
            _logs?.Launcher($"CLIENT CONFIG served on 127.0.0.1:{_port}");
            return ClientConfigResponderResult.Started;
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (!IsRunning)
            {
                return;
            }

            IsRunning = false;
            // Cancelling first ends the pending accept and any in-flight responses. Stopping the
            // listener then frees the port.
            _cts?.Cancel();
            _listener?.Stop();
            _cts?.Dispose();
            _cts = null;
            _listener = null;
        }
    }

    private ServedConfigTarget Probe()
    {
        try
        {
            using var http = new HttpClient { Timeout = ProbeTimeout };
            using var response = http.Send(new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{_port}/"));
            using var reader = new StreamReader(response.Content.ReadAsStream());
            // Any exception here, such as a refused connection or the two-second timeout, becomes
            // Unknown in the catch below.
            return ClientConnectionConfigService.Classify(reader.ReadToEnd(), ExpectedEntry());
        }
        catch (Exception)
        {
            return ServedConfigTarget.Unknown;
        }
    }

    /// <summary>La seule entrée connectionHosts de notre document.</summary>
    private string ExpectedEntry()
    {
        // Returns an empty string when connectionHosts is missing. An empty array, a non-string
        // entry or a document that is not JSON throws instead, which Probe turns into Unknown.
        return JsonNode.Parse(_document())?["connectionHosts"]?[0]?.GetValue<string>() ?? "";
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(token);
            }
            catch (Exception)
            {
                // Any accept failure, including the cancellation from Stop, ends the loop for
                // good. The listener is not restarted here.
                return;
            }

            // Each client is answered on its own task, so a slow client cannot hold up the accept
            // loop.
            _ = Task.Run(() => RespondAsync(client, token), token);
        }
    }

    private async Task RespondAsync(TcpClient client, CancellationToken token)
    {
        using var _ = client;
        try
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
            budget.CancelAfter(ReadTimeout);
            var stream = client.GetStream();

            // Seule la fin des en-têtes compte : la réponse est la même pour toute requête.
            var buffer = new byte[MaxRequestBytes];
            var length = 0;
            // Reading stops at the blank line that ends the headers, at 16 KiB, or when the client
            // closes its side. Any request body is never read.
            while (length < buffer.Length && !HeadersComplete(buffer, length))
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length), budget.Token);
                if (read == 0)
                {
                    break;
                }

                length += read;
            }

            byte[] response;
            try
            {
                var body = Encoding.UTF8.GetBytes(_document());
                var head = "HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\n"
                           + $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
                // Content-Length counts UTF-8 bytes, not characters, so a document with accented
                // text is still framed correctly.
                response = [.. Encoding.ASCII.GetBytes(head), .. body];
            }
            catch (Exception ex)
            {
                _logs?.Launcher("CLIENT CONFIG document failed: " + ex.GetType().Name);
                // If the document function fails, the client still gets an empty 500 answer
                // instead of a dropped connection.
                response = Encoding.ASCII.GetBytes("HTTP/1.1 500 Internal Server Error\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            }

            await stream.WriteAsync(response, budget.Token);
            await stream.FlushAsync(budget.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // Client parti ou trop lent : rien à répondre.
        }
    }

    private static bool HeadersComplete(byte[] buffer, int length)
    {
        return length >= 4 && buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8) >= 0;
    }
}
