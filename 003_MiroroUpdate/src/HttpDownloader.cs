using System.Net;
using System.Net.Http.Headers;
using Miroro.Shared;

namespace Miroro.Update;

/// <summary>Réponse complète d'un GET : statut et corps (vide hors 200).</summary>
public sealed record FetchResult(HttpStatusCode Status, byte[] Body, string? ETag);

/// <summary>
/// Client HTTP du CDN (IPv4 seulement, comme chaque HttpClient du launcher). Les réponses non 200
/// sont rendues, pas levées ; un délai dépassé devient <see cref="UpdateErrorKind.NetworkStalled"/>.
/// </summary>
public sealed class HttpDownloader : IDisposable
{
    readonly HttpClient _client;
    readonly TimeSpan _timeout;

    public HttpDownloader(string userAgent, int timeoutSeconds) : this(userAgent, timeoutSeconds, 16) { }

    public HttpDownloader(string userAgent, int timeoutSeconds, int maxConnections)
    {
        var handler = Ipv4Seulement.Gestionnaire();
        handler.MaxConnectionsPerServer = Math.Max(1, maxConnections);
        // Le délai vaut pour l'attente des en-têtes et pour chaque lecture du corps, pas pour tout
        // le transfert : un gros paquet lent mais vivant n'est jamais coupé.
        _timeout = TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds));
        _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        _client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
    }

    /// <summary>
    /// GET entier. Avec <paramref name="ifNoneMatch"/>, un 304 revient avec un corps vide.
    /// </summary>
    public async Task<FetchResult> FetchAsync(string url, string? ifNoneMatch, CancellationToken cancellationToken)
    {
        using var response = await OpenAsync(url, null, ifNoneMatch, cancellationToken);
        if (response.StatusCode != HttpStatusCode.OK)
            return new FetchResult(response.StatusCode, Array.Empty<byte>(), null);
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await ReadAsync(body, buffer, cancellationToken)) > 0)
            memory.Write(buffer, 0, read);
        return new FetchResult(response.StatusCode, memory.ToArray(), response.Headers.ETag?.ToString());
    }

    /// <summary>
    /// Ouvre une réponse en flux (en-têtes seulement). <paramref name="range"/> demande les octets
    /// [Offset, Offset + Length) : un serveur qui l'honore répond 206.
    /// </summary>
    public async Task<HttpResponseMessage> OpenAsync(string url, (long Offset, long Length)? range,
        string? ifNoneMatch, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (range is { } r) request.Headers.Range = new RangeHeaderValue(r.Offset, r.Offset + r.Length - 1);
        if (!string.IsNullOrEmpty(ifNoneMatch)) request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(_timeout);
        try
        {
            return await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timer.Token);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw Stalled(url, ex);
        }
    }

    /// <summary>Une lecture du corps ; aucun octet pendant le délai : NetworkStalled.</summary>
    public async Task<int> ReadAsync(Stream body, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(_timeout);
        try
        {
            return await body.ReadAsync(buffer, timer.Token);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw Stalled("", ex);
        }
    }

    UpdateException Stalled(string url, Exception inner) =>
        new(UpdateErrorKind.NetworkStalled, $"Aucune donnee recue depuis {_timeout.TotalSeconds:0} s.", inner, url);

    public void Dispose() => _client.Dispose();
}
