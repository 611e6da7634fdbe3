/*
 * Forces HTTP connections onto IPv4. Gestionnaire builds a SocketsHttpHandler whose
 * ConnectCallback is ConnecterAsync. That callback resolves the host itself, tries each usable
 * address in order, and returns the first TCP socket that connects, wrapped as a stream. If none
 * connects, only the last error is kept as the inner exception.
 */
using System.Net;
using System.Net.Sockets;

namespace Miroro.Shared;

/// <summary>
/// DNS pour IPv4. Utilise-le dans chaque HttpClient du launcher :
/// <code>new SocketsHttpHandler { ConnectCallback = Ipv4Seulement.ConnecterAsync }</code>
/// </summary>
public static class Ipv4Seulement
{
    public static SocketsHttpHandler Gestionnaire(bool redirections = true) =>
        new()
        {
            AllowAutoRedirect = redirections,
            ConnectCallback = ConnecterAsync
        };

    public static async ValueTask<Stream> ConnecterAsync(
        SocketsHttpConnectionContext contexte,
        CancellationToken annulation)
    {
        var hote = contexte.DnsEndPoint.Host;

        // Adresse numérique : IPv4 uniquement, pas d’IPv6 en premier
        IPAddress[] adresses = IPAddress.TryParse(hote, out var ip)
            ? new[] { ip }
            : await Dns.GetHostAddressesAsync(hote, AddressFamily.InterNetwork, annulation)
                .ConfigureAwait(false);

        Exception? erreur = null;
        foreach (var adresse in adresses)
        {
            // DNS results are already limited to IPv4, so this filter only affects a literal
            // address. A literal IPv6 address is skipped unless it is loopback, which means "::1"
            // still connects.
            if (adresse.AddressFamily != AddressFamily.InterNetwork && !IPAddress.IsLoopback(adresse))
                continue;

            var socket = new Socket(adresse.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true
            };
            try
            {
                await socket.ConnectAsync(new IPEndPoint(adresse, contexte.DnsEndPoint.Port), annulation)
                    .ConfigureAwait(false);
                // With ownsSocket true, disposing the returned stream also closes the socket, so
                // the HTTP handler takes over its lifetime.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex)
            {
                // A socket that failed is disposed before the next address is tried, so failed
                // attempts do not pile up.
                socket.Dispose();
                erreur = ex;
            }
        }

        // This is reached when every address fails or none is usable. In the second case the inner
        // error is null.
        throw new HttpRequestException(
            $"Aucune adresse IPv4 joignable pour {hote}",
            erreur);
    }
}
