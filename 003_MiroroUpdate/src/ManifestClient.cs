using System.Net;
using System.Text;

namespace Miroro.Update;

/// <summary>Manifeste obtenu ; <see cref="NotModified"/> : le CDN a confirmé la copie en cache (304).</summary>
public sealed record ManifestFetchResult(Manifest Manifest, bool NotModified);

/// <summary>
/// Télécharge <c>manifest.&lt;platform&gt;.json</c> et sa signature depuis la base du CDN, vérifie la
/// signature sur les octets exacts, lit, valide et contrôle la plateforme. La dernière copie
/// acceptée est gardée dans le dossier de cache, avec son ETag.
/// </summary>
public sealed class ManifestClient
{
    readonly HttpDownloader _http;
    readonly string _baseUrl;
    readonly string _platform;
    readonly string _publicKey;
    readonly string _cacheDirectory;

    public ManifestClient(HttpDownloader http, string baseUrl, string platform, string publicKeyBase64, string cacheDirectory)
    {
        _http = http;
        _baseUrl = baseUrl.TrimEnd('/') + "/";
        _platform = platform;
        _publicKey = publicKeyBase64?.Trim() ?? "";
        _cacheDirectory = cacheDirectory;
    }

    /// <summary>Sans clé publique configurée, un manifeste non signé est accepté.</summary>
    public bool RequiresSignature => _publicKey.Length > 0;

    string FileName => Manifest.FileNameFor(_platform);
    string CachePath(string suffix) => Path.Combine(_cacheDirectory, FileName + suffix);

    public async Task<ManifestFetchResult> FetchAsync(CancellationToken cancellationToken)
    {
        var url = _baseUrl + FileName;
        var cached = ReadCache();
        // A cached copy that no longer passes the signature (key changed) is not offered to the CDN,
        // or its 304 would keep confirming a copy that is refused.
        if (cached is not null && RequiresSignature && !ManifestSigning.Verify(cached.Body, cached.Signature ?? "", _publicKey))
            cached = null;
        byte[] body;
        string? signature = null;
        string? etag = null;
        bool notModified;
        try
        {
            var fetched = await _http.FetchAsync(url, cached?.ETag, cancellationToken);
            notModified = fetched.Status == HttpStatusCode.NotModified && cached is not null;
            if (notModified)
            {
                body = cached!.Body;
                signature = cached.Signature;
            }
            else if (fetched.Status == HttpStatusCode.OK)
            {
                body = fetched.Body;
                if (RequiresSignature)
                {
                    var sig = await _http.FetchAsync(url + ".sig", null, cancellationToken);
                    if (sig.Status == HttpStatusCode.NotFound)
                        throw new UpdateException(UpdateErrorKind.ManifestSignatureInvalid, "Signature du manifeste absente.", null, url + ".sig");
                    if (sig.Status != HttpStatusCode.OK)
                        throw new UpdateException(UpdateErrorKind.ManifestUnavailable, "Signature du manifeste indisponible.", null, $"HTTP {(int)sig.Status} {url}.sig");
                    signature = Encoding.ASCII.GetString(sig.Body);
                }
                etag = fetched.ETag;
            }
            else
            {
                throw new UpdateException(UpdateErrorKind.ManifestUnavailable, "Manifeste indisponible.", null, $"HTTP {(int)fetched.Status} {url}");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new UpdateException(UpdateErrorKind.ManifestUnavailable, ex.Message, ex, url);
        }

        // Même en 304, la copie en cache est revérifiée : le dossier de cache n'est pas une source sûre.
        if (RequiresSignature) ManifestSigning.EnsureTrusted(body, signature ?? "", _publicKey);

        Manifest manifest;
        try
        {
            manifest = Manifest.Parse(body);
            manifest.Validate();
        }
        catch (InvalidDataException ex)
        {
            throw new UpdateException(UpdateErrorKind.ManifestInvalid, ex.Message, ex, url);
        }
        if (!string.Equals(manifest.Platform, _platform, StringComparison.Ordinal))
            throw new UpdateException(UpdateErrorKind.ManifestWrongPlatform,
                $"Manifeste pour '{manifest.Platform}', attendu '{_platform}'.", null, url);

        if (!notModified) WriteCache(body, signature, etag);
        return new ManifestFetchResult(manifest, notModified);
    }

    sealed record CachedManifest(byte[] Body, string? Signature, string? ETag);

    /// <summary>Dernière copie acceptée ; null s'il n'y en a pas ou si elle est illisible.</summary>
    CachedManifest? ReadCache()
    {
        try
        {
            var path = CachePath("");
            if (!File.Exists(path)) return null;
            return new CachedManifest(File.ReadAllBytes(path),
                File.Exists(CachePath(".sig")) ? File.ReadAllText(CachePath(".sig")) : null,
                File.Exists(CachePath(".etag")) ? File.ReadAllText(CachePath(".etag")).Trim() : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Le cache n'est qu'une économie : une écriture impossible est ignorée.</summary>
    void WriteCache(byte[] body, string? signature, string? etag)
    {
        try
        {
            Directory.CreateDirectory(_cacheDirectory);
            // L'ETag est effacé d'abord : un cache à moitié écrit ne peut jamais être confirmé par un 304.
            File.Delete(CachePath(".etag"));
            File.WriteAllBytes(CachePath(""), body);
            if (signature is null) File.Delete(CachePath(".sig"));
            else File.WriteAllText(CachePath(".sig"), signature);
            if (!string.IsNullOrEmpty(etag)) File.WriteAllText(CachePath(".etag"), etag);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
