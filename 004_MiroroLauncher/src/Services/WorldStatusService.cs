using System;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Miroro.Launcher.Models;
using Miroro.Shared;

namespace Miroro.Launcher.Services;

/// <summary>
/// État du monde pour le bandeau de l'écran de lancement. Deux sondes courtes :
/// <list type="bullet">
/// <item>une connexion TCP au serveur de connexion (Network.AuthServerHost:AuthServerPort) ;</item>
/// <item>l'API : <c>GET {ApiBaseUrl}/launcher/world-status</c>, réponse JSON
/// <c>{"status":"online"|"offline"|"starting"}</c>. Un serveur plus ancien sans cette route (404,
/// autre corps) ou muet laisse la décision à la sonde TCP seule.</item>
/// </list>
/// </summary>
public sealed class WorldStatusService
{
    public const string StatusRoute = "launcher/world-status";

    private static readonly TimeSpan TcpTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(4);

    private readonly LauncherConfig _config;
    private readonly HttpClient _http;

    public WorldStatusService(LauncherConfig config)
    {
        _config = config;
        _http = new HttpClient(Ipv4Seulement.Gestionnaire(false))
        {
            BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/"),
            Timeout = ApiTimeout
        };
    }

    /// <summary>
    /// Référence réseau, lancée une fois par le view-model : vrai quand cette machine a une
    /// carte réseau active et résout le nom du serveur de connexion (une adresse IP écrite telle
    /// quelle suffit). Elle distingue « le serveur ne répond pas » (Offline) de « rien ne passe de
    /// notre côté » (AuthUnreachable). Ne lève jamais.
    /// </summary>
    public Task<bool> IsNetworkReachableAsync()
    {
        return Task.Run(async () =>
        {
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    return false;
                }

                var host = _config.Network.AuthServerHost;
                if (IPAddress.TryParse(host, out _))
                {
                    return true;
                }

                using var limit = new CancellationTokenSource(TcpTimeout);
                var addresses = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, limit.Token);
                return addresses.Length > 0;
            }
            catch
            {
                return false;
            }
        });
    }

    /// <summary>
    /// Serveur de connexion joignable : l'état donné par l'API, Online par défaut. Injoignable :
    /// Offline ou Starting si l'API le dit ; sinon Offline quand la référence réseau passe,
    /// AuthUnreachable quand elle échoue. Ne lève jamais.
    /// </summary>
    public async Task<WorldStatusKind> GetStatusAsync(Task networkReferenceTask)
    {
        var authTask = CanConnectAsync(_config.Network.AuthServerHost, _config.Network.AuthServerPort);
        var apiTask = ReadApiStatusAsync();
        var authReachable = await authTask;
        var api = await apiTask;

        if (authReachable)
        {
            return api is WorldStatusKind.Offline or WorldStatusKind.Starting ? api.Value : WorldStatusKind.Online;
        }

        if (api is WorldStatusKind.Offline or WorldStatusKind.Starting)
        {
            return api.Value;
        }

        return await NetworkReferenceAsync(networkReferenceTask) ? WorldStatusKind.Offline : WorldStatusKind.AuthUnreachable;
    }

    private static async Task<bool> NetworkReferenceAsync(Task networkReferenceTask)
    {
        try
        {
            await networkReferenceTask;
            return networkReferenceTask is not Task<bool> result || result.Result;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<bool> CanConnectAsync(string host, int port)
    {
        try
        {
            using var limit = new CancellationTokenSource(TcpTimeout);
            using var client = new TcpClient(AddressFamily.InterNetwork);
            await client.ConnectAsync(host, port, limit.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task<WorldStatusKind?> ReadApiStatusAsync()
    {
        try
        {
            using var response = await _http.GetAsync(StatusRoute);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("status", out var status)
                || status.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return status.GetString()?.Trim().ToLowerInvariant() switch
            {
                "online" => WorldStatusKind.Online,
                "offline" => WorldStatusKind.Offline,
                "starting" => WorldStatusKind.Starting,
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }
}
