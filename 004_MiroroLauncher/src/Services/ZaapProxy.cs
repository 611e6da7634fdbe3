/*
 * Runs a loopback TCP listener and relays each accepted connection to a target endpoint that can
 * change at run time. EnsureStarted binds the listener, trying the configured port and then a free
 * one, and starts a background accept loop. SetTarget may be called before or after that, and the
 * target is read again each time a tunnel opens. Each connection gets its own RelayAsync session,
 * in which a game-to-server loop and a server-to-game pump share a gate semaphore, a buffer of
 * unanswered game bytes and the current upstream. Stop cancels the shared token, which ends the
 * accept loop and all sessions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Miroro.Launcher.Services;

/// <summary>
/// Loopback relay standing between the game executable and the login server.
/// The client dials 127.0.0.1:<see cref="Port"/>; each connection is forwarded to the
/// host and port last given to <see cref="SetTarget"/>.
/// </summary>
public sealed class ZaapProxy : IDisposable
{
    /// <summary>
    /// Each connect attempt is cut off after 5 seconds. Attempts repeat, one second apart, for up
    /// to 30 seconds before a session gives up.
    /// </summary>
    private const int UpstreamDialSeconds = 5;
    private const int UpstreamRetrySeconds = 30;
    /// <summary>
    /// At most 1 MiB of unanswered game bytes is kept for resending; going past it drops the older
    /// bytes instead of growing.
    /// </summary>
    private const int PendingLimit = 1048576;

    private readonly LauncherConfig _config;
    private readonly LauncherLogService? _logs;
    /// <summary>
    /// Guards the running state, listener, token source and target, so SetTarget can run while
    /// sessions read the target.
    /// </summary>
    private readonly object _sync = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private string _targetHost = "";
    private int _targetPort;

    public ZaapProxy(LauncherConfig config, LauncherLogService? logs = null)
    {
        _config = config;
        _logs = logs;
    }

    public int Port { get; private set; }
    public bool IsRunning { get; private set; }

    public bool EnsureStarted()
    {
        lock (_sync)
        {
            if (IsRunning)
            {
                return true;
            }

            // LocalServerPort wins when positive; otherwise ZaapPort is used as given.
            var preferred = _config.Network.LocalServerPort > 0
                ? _config.Network.LocalServerPort
                : _config.Network.ZaapPort;

            // Tries the preferred port, then 0, which asks the OS for any free port. An
            // out-of-range preferred value skips straight to 0.
            foreach (var candidate in new[] { preferred, 0 })
            {
                if (candidate is < 0 or > 65535)
                {
                    continue;
                }

                TcpListener? listener = null;
                try
                {
                    listener = new TcpListener(IPAddress.Loopback, candidate);
                    listener.Start();
                    // Read back from the bound endpoint, because with port 0 the real number is
                    // known only after Start.
                    Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    _listener = listener;
                    _cts = new CancellationTokenSource();
                    IsRunning = true;
                    var token = _cts.Token;
                    // Not awaited; the loop ends when the token is cancelled or the listener is
                    // stopped.
                    _ = Task.Run(() => AcceptLoopAsync(listener, token), token);
                    _logs?.Launcher($"ZAAP proxy listening 127.0.0.1:{Port}{(candidate == 0 ? $" (configured port {preferred} busy, free port chosen)" : "")}");
                    return true;
                }
                catch (SocketException socketException)
                {
                    listener?.Stop();
                    _logs?.Launcher($"ZAAP proxy port {candidate} unavailable: {socketException.SocketErrorCode}");
                }
                catch (Exception exception)
                {
                    listener?.Stop();
                    _logs?.Launcher($"ZAAP proxy start failed on port {candidate}: {exception.GetType().Name}");
                }
            }

            // Reached only when both tries failed, so IsRunning stays false.
            return false;
        }
    }

    public void SetTarget(string host, int port)
    {
        lock (_sync)
        {
            // Trim throws on a null host. An empty host or a non-positive port later makes every
            // new tunnel fail with "no target".
            _targetHost = host.Trim();
            _targetPort = port;
        }

        _logs?.Launcher($"ZAAP proxy target {host}:{port}");
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (!IsRunning)
            {
                return;
            }

            // Cleared first so a repeated Stop returns at once. Cancelling ends the accept loop
            // and every session linked to the token, and stopping the listener releases the port.
            IsRunning = false;
            try
            {
                _cts?.Cancel();
            }
            catch
            {
            }

            try
            {
                _listener?.Stop();
            }
            catch
            {
            }

            _cts?.Dispose();
            _cts = null;
            _listener = null;
            _logs?.Launcher("ZAAP proxy stopped");
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Cancellation and a disposed listener end the loop. Any other error waits 200 ms
                // and retries, so a lasting failure does not spin.
                client = await listener.AcceptTcpClientAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception exception)
            {
                _logs?.Launcher($"ZAAP proxy accept error {exception.GetType().Name}");
                try
                {
                    await Task.Delay(200, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                continue;
            }

            // Each connection relays on its own task with the proxy-wide token, so Stop also ends
            // active sessions.
            _ = Task.Run(() => RelayAsync(client, cancellationToken), cancellationToken);
        }
    }

    /// <summary>
    /// One server-side connection and its pump task. Dead is volatile because the pump sets it on
    /// one task while the relay loop reads it on another.
    /// </summary>
    private sealed class Upstream : IDisposable
    {
        public readonly TcpClient Client = new();
        public NetworkStream? Stream;
        public Task Pump = Task.CompletedTask;
        public volatile bool Dead;

        public void Dispose()
        {
            // Marked dead before closing, so any holder checking the flag treats a disposed tunnel
            // as unusable.
            Dead = true;
            try
            {
                Client.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Relays one game connection. What the game sends is kept in a pending buffer while a
    /// tunnel towards the current target is (re)opened; when the server side drops, the
    /// local side stays open and the next write, or the pending request, opens a new tunnel.
    /// </summary>
    private async Task RelayAsync(TcpClient local, CancellationToken cancellationToken)
    {
        // The game connection lives as long as this method. The linked source lets one session end
        // without stopping the proxy.
        using var _ = local;
        using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        local.NoDelay = true;
        var localStream = local.GetStream();

        // Serialises access to pending and upstream between the game loop and the pump. It is held
        // across awaits, which a lock statement cannot contain.
        var gate = new SemaphoreSlim(1, 1);
        // Game bytes sent since the server last answered. They are resent in full whenever a new
        // tunnel opens.
        var pending = new MemoryStream();
        Upstream? upstream = null;
        // Counts successful opens and only feeds the log line.
        var reopened = 0;

        _logs?.Launcher("ZAAP proxy local session open");

        // Returns null when no target is set, the session is cancelled, or the retry window has
        // passed. Every caller holds gate while this runs. The target is re-read on each attempt,
        // so a SetTarget during retries takes effect.
        async Task<Upstream?> OpenUpstreamAsync()
        {
            // The deadline is fixed once per call, so the 30-second window covers all attempts
            // together.
            var deadline = DateTime.UtcNow.AddSeconds(UpstreamRetrySeconds);
            while (!sessionCts.IsCancellationRequested)
            {
                string host;
                int port;
                lock (_sync)
                {
                    host = _targetHost;
                    port = _targetPort;
                }

                if (string.IsNullOrWhiteSpace(host) || port <= 0)
                {
                    _logs?.Launcher("ZAAP proxy connection refused: no target yet (login first)");
                    return null;
                }

                var candidate = new Upstream();
                try
                {
                    // Linked, so either session cancellation or the 5-second timeout aborts the
                    // connect.
                    using var dialCts = CancellationTokenSource.CreateLinkedTokenSource(sessionCts.Token);
                    dialCts.CancelAfter(TimeSpan.FromSeconds(UpstreamDialSeconds));
                    await candidate.Client.ConnectAsync(host, port, dialCts.Token);
                    candidate.Client.NoDelay = true;
                    candidate.Stream = candidate.Client.GetStream();
                    // Each tunnel gets its own pump, started at once so server bytes flow even
                    // before the game writes.
                    candidate.Pump = Task.Run(() => PumpServerToGameAsync(candidate));
                    _logs?.Launcher($"ZAAP proxy session open -> {host}:{port}{(reopened > 0 ? $" (reopened {reopened})" : "")}");
                    reopened++;
                    return candidate;
                }
                catch (Exception exception)
                {
                    // Only the failed candidate is disposed. A cancelled session returns null
                    // without logging a failure.
                    candidate.Dispose();
                    if (sessionCts.IsCancellationRequested)
                    {
                        return null;
                    }

                    _logs?.Launcher($"ZAAP proxy cannot reach {host}:{port}: {exception.GetType().Name}");
                    if (DateTime.UtcNow >= deadline)
                    {
                        return null;
                    }

                    try
                    {
                        await Task.Delay(1000, sessionCts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Forwards server bytes to the game. A server-side EOF does not close the game:
        /// the tunnel is marked dead and, if a request is pending, a fresh one is opened.
        /// </summary>
        async Task PumpServerToGameAsync(Upstream source)
        {
            var buffer = new byte[16384];
            try
            {
                while (!sessionCts.IsCancellationRequested)
                {
                    // Stream is set before the pump starts, which the null-forgiving operator
                    // relies on.
                    var read = await source.Stream!.ReadAsync(buffer, sessionCts.Token);
                    if (read == 0)
                    {
                        break;
                    }

                    // Taken so the game loop is not appending to or resending the buffer while it
                    // is cleared.
                    await gate.WaitAsync(sessionCts.Token);
                    try
                    {
                        // The server answered, so what was pending is no longer needed.
                        pending.SetLength(0);
                    }
                    finally
                    {
                        gate.Release();
                    }

                    // The gate is already released here, so the game-to-server loop is not held up
                    // while the game is written to.
                    await localStream.WriteAsync(buffer.AsMemory(0, read), sessionCts.Token);
                    await localStream.FlushAsync(sessionCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }

            // Reached on EOF or any caught error. The flag makes the game loop's next write reopen
            // a tunnel.
            source.Dead = true;
            if (sessionCts.IsCancellationRequested)
            {
                return;
            }

            // If nobody has noticed yet (no further game write), the tunnel still needs to be
            // rebuilt so an already-pending request is delivered without the client waiting.
            try
            {
                await gate.WaitAsync(sessionCts.Token);
                try
                {
                    // If the game loop already replaced this tunnel, the replacement is left
                    // alone.
                    if (!ReferenceEquals(upstream, source))
                    {
                        return;
                    }

                    upstream = null;
                    source.Dispose();
                    _logs?.Launcher("ZAAP proxy server side closed, local side kept" + (pending.Length > 0 ? " (request pending, resending)" : ""));

                    if (pending.Length == 0)
                    {
                        return;
                    }

                    // The gate is still held, so the game loop waits until the resend is done.
                    var replacement = await OpenUpstreamAsync();
                    if (replacement is null)
                    {
                        // Cancelling ends the game loop's read, and the session then closes the
                        // game connection.
                        sessionCts.Cancel();
                        return;
                    }

                    upstream = replacement;
                    await replacement.Stream!.WriteAsync(pending.GetBuffer().AsMemory(0, (int)pending.Length), sessionCts.Token);
                    await replacement.Stream.FlushAsync(sessionCts.Token);
                }
                finally
                {
                    gate.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                _logs?.Launcher("ZAAP proxy resend failed: " + exception.GetType().Name);
                try
                {
                    sessionCts.Cancel();
                }
                catch
                {
                }
            }
        }

        var localBuffer = new byte[16384];
        try
        {
            // The server may speak first, so the tunnel opens as soon as the game connects.
            await gate.WaitAsync(sessionCts.Token);
            try
            {
                upstream = await OpenUpstreamAsync();
            }
            finally
            {
                gate.Release();
            }

            // Without a first tunnel the session is cancelled, and the loop below does not run.
            if (upstream is null)
            {
                sessionCts.Cancel();
            }

            while (!sessionCts.IsCancellationRequested)
            {
                var read = await localStream.ReadAsync(localBuffer, sessionCts.Token);
                if (read == 0)
                {
                    // The game closed its side; the finally tears down the tunnel.
                    break;
                }

                await gate.WaitAsync(sessionCts.Token);
                try
                {
                    // Cap the pending buffer.
                    if (pending.Length + read > PendingLimit)
                    {
                        // With 1,048,000 bytes pending and 1,000 just read, 1,049,000 exceeds
                        // 1,048,576. The old bytes are dropped and only the new 1,000 are kept.
                        pending.SetLength(0);
                    }

                    pending.Write(localBuffer, 0, read);

                    // Allows attempts 0 to 3. At attempt 3 the filters stop matching, so the
                    // exception leaves the loop and the session ends through the finally.
                    for (var attempt = 0; ; attempt++)
                    {
                        // A fresh tunnel gets the whole pending buffer, which already holds the
                        // bytes just read, so the plain write below is skipped.
                        if (upstream is null || upstream.Dead)
                        {
                            upstream?.Dispose();
                            upstream = await OpenUpstreamAsync();
                            if (upstream is null)
                            {
                                // No tunnel could be opened, so close now rather than hang.
                                sessionCts.Cancel();
                                break;
                            }

                            try
                            {
                                await upstream.Stream!.WriteAsync(pending.GetBuffer().AsMemory(0, (int)pending.Length), sessionCts.Token);
                                await upstream.Stream.FlushAsync(sessionCts.Token);
                                break;
                            }
                            catch (Exception) when (attempt < 3 && !sessionCts.IsCancellationRequested)
                            {
                                // The write to the fresh tunnel failed, so it is marked and the
                                // loop opens another.
                                upstream.Dead = true;
                                continue;
                            }
                        }

                        try
                        {
                            // On a live tunnel only the new bytes go, because the earlier pending
                            // bytes already went out on it.
                            await upstream.Stream!.WriteAsync(localBuffer.AsMemory(0, read), sessionCts.Token);
                            await upstream.Stream.FlushAsync(sessionCts.Token);
                            break;
                        }
                        catch (Exception) when (attempt < 3 && !sessionCts.IsCancellationRequested)
                        {
                            // Tunnel went down between calls; reopen it and re-send what is pending.
                            upstream.Dead = true;
                        }
                    }
                }
                finally
                {
                    gate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }
        finally
        {
            try
            {
                // Cancelling here also stops this session's pump and any open attempt still using
                // the token.
                sessionCts.Cancel();
            }
            catch
            {
            }

            // Closing the tunnel also ends its pump's read if cancellation had not already.
            upstream?.Dispose();
            _logs?.Launcher("ZAAP proxy session closed");
        }
    }
}
