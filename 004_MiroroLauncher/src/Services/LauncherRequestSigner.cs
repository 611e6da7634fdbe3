using System;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Miroro.Launcher.Services;

/// <summary>
/// Signature des requêtes du launcher vers l'API (connexion et routes de session).
/// <para>
/// En-têtes ajoutés à chaque envoi :
/// <c>X-Miroro-Timestamp</c> (secondes Unix UTC), <c>X-Miroro-Nonce</c> (16 octets aléatoires en
/// hexadécimal minuscule, neuf à chaque envoi), <c>X-Miroro-Version</c> (version du launcher) et
/// <c>X-Miroro-Signature</c> = hexadécimal minuscule de
/// HMAC-SHA256(clé = UTF-8 de la clé d'API, message = UTF-8 de
/// <c>METHODE \n chemin \n horodatage \n nonce \n version \n SHA256-hex(corps)</c>), les lignes
/// jointes par un seul "\n", la méthode en majuscules, le chemin tel que passé (ex.
/// "/launcher/login"), le SHA-256 du corps exact en hexadécimal minuscule (corps vide : SHA-256
/// de zéro octet).
/// </para>
/// <para>
/// Le serveur recalcule le HMAC avec la même clé, refuse un horodatage trop éloigné de son heure
/// et un couple (horodatage, nonce) déjà vu : d'où une signature neuve à chaque nouvel essai.
/// La clé d'API elle-même n'est jamais envoyée.
/// </para>
/// </summary>
public static class LauncherRequestSigner
{
    public const string TimestampHeader = "X-Miroro-Timestamp";
    public const string NonceHeader = "X-Miroro-Nonce";
    public const string VersionHeader = "X-Miroro-Version";
    public const string SignatureHeader = "X-Miroro-Signature";

    public static void Sign(HttpRequestMessage request, string path, byte[] body, string apiKey, string launcherVersion)
    {
        Sign(request, path, body, apiKey, launcherVersion,
            DateTimeOffset.UtcNow, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
    }

    internal static void Sign(HttpRequestMessage request, string path, byte[] body, string apiKey, string launcherVersion,
        DateTimeOffset now, string nonce)
    {
        var timestamp = now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var version = launcherVersion ?? "";
        var bodyHash = Convert.ToHexString(SHA256.HashData(body ?? Array.Empty<byte>())).ToLowerInvariant();
        var message = string.Join('\n',
            request.Method.Method.ToUpperInvariant(), path, timestamp, nonce, version, bodyHash);
        var signature = Convert.ToHexString(
            HMACSHA256.HashData(Encoding.UTF8.GetBytes(apiKey ?? ""), Encoding.UTF8.GetBytes(message))).ToLowerInvariant();

        foreach (var (name, value) in new[]
                 {
                     (TimestampHeader, timestamp), (NonceHeader, nonce), (VersionHeader, version), (SignatureHeader, signature)
                 })
        {
            request.Headers.Remove(name);
            request.Headers.TryAddWithoutValidation(name, value);
        }
    }
}
