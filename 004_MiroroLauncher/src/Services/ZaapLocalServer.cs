using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Miroro.Launcher.Services;

/// <summary>
/// Zaap local : le jeu, lancé avec --port et --hash, ouvre une connexion Thrift (protocole binaire,
/// non tramé) vers 127.0.0.1:<see cref="Port"/> et y demande sa session, ses réglages, les
/// informations du compte et son jeton. Chaque réponse vient du bloc zaap que le serveur a renvoyé
/// pour ce lancement (<see cref="ZaapBloc"/>).
/// <para>
/// Méthodes (champ : valeur) et réponses :
/// connect(1 jeu, 2 version, 3 instanceId, 4 hash) -> GameSession ;
/// getGameToken(1 session) -> GameToken ; getUserInfo(1 session) -> UserInfo ;
/// getSetting(1 session, 2 clé) -> Settings[clé] ou "" ; setSetting(1 session, 2 clé, 3 valeur) -> void ;
/// hasGameAccess / hasPremiumAccess / isUpdateAvailable / zaapMustUpdate(1 session) -> bool ;
/// getZaapVersion() -> ZaapVersion ; disconnect(1 session) -> void.
/// Un hash inconnu, une session inconnue ou une autre méthode reçoivent une exception Thrift.
/// </para>
/// </summary>
public sealed class ZaapLocalServer
{
    // Types de TApplicationException.
    private const int UnknownError = 0;
    private const int UnknownMethod = 1;

    private readonly LauncherLogService? _logs;
    private readonly object _sync = new();
    private readonly Dictionary<string, Launch> _byHash = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Launch> _bySession = new(StringComparer.Ordinal);
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public ZaapLocalServer(LauncherLogService? logs = null)
    {
        _logs = logs;
    }

    public int Port { get; private set; }
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Enregistre le lancement identifié par <paramref name="hash"/> puis écoute (une seule fois)
    /// sur le port voulu, ou sur un port libre s'il est pris (le proxy Zaap occupe souvent le même
    /// port par défaut) : les appelants lisent <see cref="Port"/>. Faux si aucun port ne s'ouvre.
    /// <paramref name="closeAccepted"/> lit l'accord du joueur pour fermer le jeu : un client qui se
    /// reconnecte avec le même hash (doublon) ne se voit alors plus demander de mise à jour de Zaap.
    /// </summary>
    public bool Start(int preferredPort, string hash, ZaapBloc bloc, Func<bool>? closeAccepted = null)
    {
        lock (_sync)
        {
            var launch = new Launch(bloc, closeAccepted);
            if (_byHash.Remove(hash, out var previous))
            {
                _bySession.Remove(previous.Session);
            }

            _byHash[hash] = launch;
            _bySession[launch.Session] = launch;

            if (IsRunning)
            {
                return true;
            }

            foreach (var candidate in new[] { preferredPort, 0 })
            {
                if (candidate is < 0 or > 65535)
                {
                    continue;
                }

                var listener = new TcpListener(IPAddress.Loopback, candidate);
                try
                {
                    listener.Start();
                }
                catch (SocketException ex)
                {
                    listener.Stop();
                    _logs?.Launcher($"ZAAP local port {candidate} unavailable: {ex.SocketErrorCode}");
                    continue;
                }

                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                _listener = listener;
                _cts = new CancellationTokenSource();
                IsRunning = true;
                var token = _cts.Token;
                _ = Task.Run(() => AcceptLoopAsync(listener, token), token);
                _logs?.Launcher($"ZAAP local listening 127.0.0.1:{Port}");
                return true;
            }

            return false;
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
            _cts?.Cancel();
            _listener?.Stop();
            _cts?.Dispose();
            _cts = null;
            _listener = null;
            _byHash.Clear();
            _bySession.Clear();
        }

        _logs?.Launcher("ZAAP local stopped");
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
                return;
            }

            _ = Task.Run(() => Serve(client, token), token);
        }
    }

    /// <summary>
    /// Un appel, une réponse, jusqu'à ce que le jeu ferme la connexion ou que le serveur s'arrête.
    /// </summary>
    private void Serve(TcpClient client, CancellationToken token)
    {
        using var _ = client;
        using var stop = token.Register(client.Dispose);
        Launch? current = null;
        var duplicate = false;
        try
        {
            var stream = client.GetStream();
            while (!token.IsCancellationRequested)
            {
                var request = ThriftRequest.Read(stream);
                if (request.Method == "connect")
                {
                    current = Find(_byHash, request.Text(4));
                    if (current is null)
                    {
                        _logs?.Launcher("ZAAP local connect refused: unknown hash");
                        ThriftRequest.WriteException(stream, request, "unknown hash", UnknownError);
                        continue;
                    }

                    duplicate = Interlocked.Increment(ref current.Connections) > 1;
                    _logs?.Launcher($"ZAAP local connect instance={request.Int32(3)} duplicate={duplicate}");
                    ThriftRequest.WriteString(stream, request, current.Session);
                    continue;
                }

                var launch = Find(_bySession, request.Text(1)) ?? current;
                if (launch is null)
                {
                    ThriftRequest.WriteException(stream, request, "unknown session", UnknownError);
                    continue;
                }

                Answer(stream, request, launch, duplicate);
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or InvalidDataException
                                       or ObjectDisposedException or SocketException)
        {
            // Connexion fermée par le jeu ou message illisible : on ferme de notre côté.
        }
    }

    private void Answer(Stream stream, ThriftRequest request, Launch launch, bool duplicate)
    {
        var bloc = launch.Bloc;
        switch (request.Method)
        {
            case "getGameToken":
                ThriftRequest.WriteString(stream, request, bloc.GameToken ?? "");
                break;
            case "getUserInfo":
                ThriftRequest.WriteString(stream, request, bloc.UserInfo ?? "");
                break;
            case "getSetting":
                string? value;
                lock (launch.Settings)
                {
                    launch.Settings.TryGetValue(request.Text(2) ?? "", out value);
                }

                ThriftRequest.WriteString(stream, request, value ?? "");
                break;
            case "setSetting":
                lock (launch.Settings)
                {
                    launch.Settings[request.Text(2) ?? ""] = request.Text(3) ?? "";
                }

                ThriftRequest.WriteVoid(stream, request);
                break;
            case "hasGameAccess":
                ThriftRequest.WriteBool(stream, request, bloc.HasGameAccess);
                break;
            case "hasPremiumAccess":
                ThriftRequest.WriteBool(stream, request, bloc.HasPremiumAccess);
                break;
            case "isUpdateAvailable":
                ThriftRequest.WriteBool(stream, request, bloc.UpdateAvailable);
                break;
            case "zaapMustUpdate":
                // Fermeture déjà acceptée : le client revenu (doublon) n'a pas à la redemander.
                ThriftRequest.WriteBool(stream, request,
                    bloc.ZaapMustUpdate && !(duplicate && launch.CloseAccepted?.Invoke() == true));
                break;
            case "getZaapVersion":
                ThriftRequest.WriteString(stream, request, bloc.ZaapVersion ?? "");
                break;
            case "disconnect":
                ThriftRequest.WriteVoid(stream, request);
                break;
            default:
                _logs?.Launcher("ZAAP local unknown method " + request.Method);
                ThriftRequest.WriteException(stream, request, "Unknown method " + request.Method, UnknownMethod);
                break;
        }
    }

    private Launch? Find(Dictionary<string, Launch> map, string? key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        lock (_sync)
        {
            return map.TryGetValue(key, out var launch) ? launch : null;
        }
    }

    private sealed class Launch
    {
        public Launch(ZaapBloc bloc, Func<bool>? closeAccepted)
        {
            Bloc = bloc;
            CloseAccepted = closeAccepted;
            Session = string.IsNullOrWhiteSpace(bloc.GameSession) ? Guid.NewGuid().ToString("N") : bloc.GameSession.Trim();
            Settings = new Dictionary<string, string>(bloc.Settings ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        }

        public ZaapBloc Bloc { get; }
        public Func<bool>? CloseAccepted { get; }
        public string Session { get; }
        public Dictionary<string, string> Settings { get; }
        public int Connections;
    }
}
