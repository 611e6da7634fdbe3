using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Miroro.Launcher.Services;

/// <summary>
/// Sessions launcher API-only : un jeton opaque par compte (champ <c>SessionToken</c> du
/// login), jamais le mot de passe — pas de relogin transparent.
/// Le service l'entretient : heartbeat périodique, retour réseau déclenchant un heartbeat
/// immédiat, session déclarée morte par le serveur ⇒ session perdue (l'UI rend la main).
/// Identité du jeu : fraîche à chaque lancement via <c>game-token</c>. Le logout est best-effort.
/// Les jetons ne sont jamais écrits dans les logs.
/// </summary>
public sealed class LauncherSessionService : IDisposable
{
    /// <summary>Intervalle du heartbeat périodique.</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Each new network event replaces the pending timer, so the beat fires 6 s after the last
    /// event of a burst. Five events within 2 s give a single beat.
    /// </summary>
    private static readonly TimeSpan NetworkChangeDelay = TimeSpan.FromSeconds(6);

    private readonly AuthService _auth;
    private readonly LauncherLogService? _logs;
    private readonly object _sync = new();
    /// <summary>
    /// Accounts match ignoring case. Store, lookups and removals trim the name first.
    /// </summary>
    private readonly Dictionary<string, string> _tokens = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _beatGate = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private System.Threading.Timer? _timer;
    private System.Threading.Timer? _networkTimer;
    private bool _disposed;

    public LauncherSessionService(AuthService auth, LauncherLogService? logs = null)
    {
        _auth = auth;
        _logs = logs;
    }

    /// <summary>Une session vient d'être déclarée morte par le serveur :
    /// compte en cause, cause machine (ex. "session_revoked") ; l'UI rend la main.</summary>
    public event Action<string, string>? SessionLost;

    /// <summary>Démarre le heartbeat périodique et la veille sur les changements réseau.
    /// Sans session, les beats sont de pures pertes de temps (no-op).</summary>
    public void Start()
    {
        lock (_sync)
        {
            // A second Start does nothing, and so does a Start after Dispose.
            if (_timer != null || _disposed)
            {
                return;
            }

            // The first periodic beat comes one interval (60 s) after Start, not immediately.
            _timer = new System.Threading.Timer(
                _ => BeatAllAsync("minute"),
                state: null, dueTime: HeartbeatInterval, period: HeartbeatInterval);
        }

        // If the platform cannot watch the network, only this is lost; the periodic heartbeat
        // keeps running.
        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }
        catch (Exception ex)
        {
            _logs?.Launcher($"SESSION network change watch unavailable: {ex.GetType().Name}");
        }
    }

    public bool HasSession(string username)
    {
        lock (_sync)
        {
            return _tokens.ContainsKey(username.Trim());
        }
    }

    public string? GetToken(string username)
    {
        lock (_sync)
        {
            return _tokens.TryGetValue(username.Trim(), out string? token) ? token : null;
        }
    }

    /// <summary>Enregistre le <c>SessionToken</c> d'un login réussi.</summary>
    public void Store(string username, string sessionToken)
    {
        // Blank input is ignored. Storing again for the same account replaces its previous token.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(sessionToken))
        {
            return;
        }

        lock (_sync)
        {
            _tokens[username.Trim()] = sessionToken.Trim();
        }

        // Only the account name is logged, never the token.
        _logs?.Launcher($"SESSION opened account={username.Trim()}");
    }

    public void Forget(string username, string reason)
    {
        bool removed;
        lock (_sync)
        {
            removed = _tokens.Remove(username.Trim());
        }

        if (removed)
        {
            _logs?.Launcher($"SESSION closed account={username.Trim()} reason={reason}");
        }
    }

    /// <summary>Identité du jeu fraîche à chaque lancement.
    /// <c>SessionDead</c> ⇒ session perdue (l'UI rend la main).</summary>
    public async Task<SessionReply> GameTokenAsync(string username, CancellationToken cancellationToken = default)
    {
        string? token = GetToken(username);
        if (token == null)
        {
            // With no local session, a 401-like reply is returned without calling the server and
            // without raising SessionLost.
            return new SessionReply { Success = false, Error = "session_invalid", StatusCode = 401 };
        }

        SessionReply reply = await _auth.GameTokenAsync(token, cancellationToken);
        if (reply.SessionDead)
        {
            Lose(username, token, reply.Error ?? "session_invalid");
        }

        return reply;
    }

    /// <summary>Logout best-effort : retire la session puis essaie de prévenir le serveur.
    /// Les erreurs sont avalées.</summary>
    public async Task LogoutAsync(string username, TimeSpan timeout)
    {
        string? token;
        lock (_sync)
        {
            // The session is removed locally before the server call. The account is therefore
            // logged out even if the server is unreachable or the timeout expires.
            if (!_tokens.TryGetValue(username.Trim(), out token))
            {
                return;
            }

            _tokens.Remove(username.Trim());
        }

        using CancellationTokenSource budget = new(timeout);
        try
        {
            await _auth.LogoutAsync(token, budget.Token);
        }
        catch
        {
            // Best-effort.
        }

        _logs?.Launcher($"SESSION logout account={username.Trim()}");
    }

    public async Task LogoutAllAsync(TimeSpan timeout)
    {
        string[] users;
        lock (_sync)
        {
            // The keys are copied so that each LogoutAsync can remove its entry. All logouts run
            // in parallel, each with its own timeout.
            users = _tokens.Keys.ToArray();
        }

        await Task.WhenAll(users.Select(user => LogoutAsync(user, timeout)));
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        ScheduleNetworkBeat();
    }

    private void OnNetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        // Only a return of the network schedules a beat; losing it does not.
        if (e.IsAvailable)
        {
            ScheduleNetworkBeat();
        }
    }

    /// <summary>Un coup de reconnexion mobile déclenche souvent une rafale d'événements :
    /// on attend que le réseau se stabilise avant un (seul) heartbeat.</summary>
    private void ScheduleNetworkBeat()
    {
        lock (_sync)
        {
            if (_disposed || _tokens.Count == 0)
            {
                return;
            }

            _networkTimer?.Dispose();
            _networkTimer = new System.Threading.Timer(
                _ => BeatAllAsync("network"),
                state: null, dueTime: NetworkChangeDelay, period: System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    private async Task BeatAllAsync(string cause)
    {
        // Zero wait: a beat that arrives while another is running is dropped, not queued.
        if (!await _beatGate.WaitAsync(0))
        {
            return; // Un heartbeat est déjà en cours.
        }

        try
        {
            KeyValuePair<string, string>[] sessions;
            lock (_sync)
            {
                // Snapshot taken under the lock. Calls run outside it, and sessions added
                // meanwhile wait for the next beat.
                sessions = _tokens.ToArray();
            }

            foreach ((string username, string token) in sessions)
            {
                if (_cts.IsCancellationRequested)
                {
                    return;
                }

                using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                // Each account gets 20 s. A timeout or Dispose ends the whole round, and the
                // remaining accounts wait for the next beat.
                budget.CancelAfter(TimeSpan.FromSeconds(20));
                SessionReply reply;
                try
                {
                    reply = await _auth.HeartbeatAsync(token, budget.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                // Only a session the server reports as dead is removed. Other failures keep it,
                // and they are logged only for network-triggered beats.
                if (reply.SessionDead)
                {
                    Lose(username, token, reply.Error ?? "session_invalid");
                }
                else if (!reply.Success && cause == "network")
                {
                    _logs?.Launcher($"SESSION heartbeat after network change failed account={username} error={reply.Error}");
                }
            }
        }
        finally
        {
            _beatGate.Release();
        }
    }

    private void Lose(string username, string token, string reason)
    {
        // Sessions are stored under the trimmed name.
        username = username.Trim();
        lock (_sync)
        {
            // Relis à l'identique : ne pas écraser une session plus récente (re-login) acquise
            // pendant que l'appel était en vol.
            if (!_tokens.TryGetValue(username, out string? current) || current != token)
            {
                return;
            }

            _tokens.Remove(username);
        }

        _logs?.Launcher($"SESSION lost account={username} reason={reason}");
        try
        {
            // Raised outside the lock, possibly on a timer thread.
            SessionLost?.Invoke(username, reason);
        }
        catch
        {
            // Un abonné défaillant ne doit pas faire échouer le service de fond.
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Set under the lock so that Start and ScheduleNetworkBeat create no new timers
            // afterwards.
            _disposed = true;
            _timer?.Dispose();
            _networkTimer?.Dispose();
        }

        try
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        }
        catch
        {
            // Base ciblée non supportée.
        }

        // Cancelled last, which ends any heartbeat still in flight and stops the round.
        _cts.Cancel();
    }
}
