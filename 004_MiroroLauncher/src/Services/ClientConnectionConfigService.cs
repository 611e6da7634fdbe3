using System.Text.Json;
using System.Text.Json.Nodes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Miroro.Launcher.Models;

namespace Miroro.Launcher.Services;

/// <summary>
/// Writes the client's dofus3.json so that connectionHosts names one chosen server and every listed
/// address is overwritten, while other keys already in the file are kept.
/// </summary>
public sealed class ClientConnectionConfigService
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    /// <summary>
    /// Comments and trailing commas are tolerated so a hand-edited file still parses and is merged,
    /// instead of being replaced by the default document.
    /// </summary>
    private static readonly JsonDocumentOptions LenientRead = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
    // Adresses morte par défaut du client Ankama (le client officiel ne prend configuré
    // que ces déclarations ; connectionHosts reste l'élément officiel qui sélectionne le
    // serveur de jeu). NE PAS modifier : elles garantissent qu'aucun appel public Ankama
    // (haapi, shop, web, version, avatars) ne part d'un client Miroro.
    public static readonly IReadOnlyDictionary<string, string> AdressesMiroro =
        new Dictionary<string, string>
        {
            ["haapiAnkamaUrl"] = "http://127.0.0.1:9/haapi/ankama/",
            ["haapiDofusUrl"] = "http://127.0.0.1:9/haapi/dofus/",
            ["shopiDofusUrl"] = "http://127.0.0.1:9/shop-api",
            ["webShopDofusUrl"] = "https://portal.example/",
            ["gamesActivityDescriptorUrl"] = "http://127.0.0.1:9/useractivities.json",
            ["avatarUrlFormat"] = "http://127.0.0.1:9/avatar/{0}.png",
            ["dofusWebsiteUrl"] = "https://portal.example",
            ["chatServerHost"] = ""
        };

    private readonly LauncherLogService? _logs;
    public ClientConnectionConfigService(LauncherLogService? logs = null)
    {
        _logs = logs;
    }

    public static string GetConfigPath(string clientDirectory)
    {
        return Path.Combine(clientDirectory, "DofusLocalConfig", "dofus3.json");
    }

    public static string BuildEntry(string label, string host, int port)
    {
        string safeLabel = string.IsNullOrWhiteSpace(label) ? "Miroro" : label.Trim();
        return $"{safeLabel}:{host.Trim()}:{port}";
    }

    /// Un hôte est utilisable s'il est IP/DNS réel (jamais vide, localhost, 0.0.0.0, ::).
    public static bool IsUsableServerHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        host = host.Trim();
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return false;
        if (System.Net.IPAddress.TryParse(host, out var ip))
        {
            return !System.Net.IPAddress.IsLoopback(ip)
                && !ip.Equals(System.Net.IPAddress.Any)
                && !ip.Equals(System.Net.IPAddress.IPv6Any);
        }
        return Uri.CheckHostName(host) == UriHostNameType.Dns;
    }

    /// URL dérivée de l'API du jeu : origine seule + /cinematiques/.
    public static string? CinematicsUrl(string apiBaseUrl)
    {
        // Absolue ET protocole HTTP(S) uniquement (éviter mailto:, file:, javascript:…
        // produit par une API compromise ou mal configurée).
        if (!Uri.TryCreate(apiBaseUrl?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        string origin = uri.GetLeftPart(UriPartial.Authority);
        return origin + "/cinematiques/";
    }

    private static bool AdressesAJour(JsonObject? root)
    {
        // True only when every listed key holds exactly its listed value. A missing key counts as
        // out of date.
        return root is not null && AdressesMiroro.All(a => root[a.Key]?.ToString() == a.Value);
    }

    /// <summary>
    /// Construit le document dofus3.json final : connectionHosts officiel (seul élément
    /// identifiant le serveur de jeu) + déclarations Ankama déjà fermées au loopback mort.
    /// Préserve les clés locales non concernées (gameAppId, chatAppId, buildType, etc.).
    /// Les anciennes valeurs Miroro sont rafraîchies.
    /// </summary>
    public static string BuildDocument(string label, string host, int port, string? existingJson = null,
        string? cinematicsUrl = null)
    {
        // A file that does not parse, or is not a JSON object, is replaced by the defaults rather
        // than merged.
        var root = TryParseObject(existingJson) ?? CreateDefaultDocument();

        // connectionHosts is replaced by a single entry, never appended to, so Classify reports
        // OurServer after a write.
        root["connectionHosts"] = new JsonArray(JsonValue.Create(BuildEntry(label, host, port)));
        foreach (var (key, value) in AdressesMiroro)
            root[key] = value;
        // chatServerPort is reset to 0 on every write, even when the file already existed.
        root["chatServerPort"] = 0;

        // Réécrit dès qu'une URL est fournie (comme les adresses morte).
        if (cinematicsUrl != null)
            root["cinematicsUrl"] = cinematicsUrl;

        return root.ToJsonString(WriteOptions);
    }

    public ClientConfigResult Ensure(string clientDirectory, string label, string host, int port,
        string? cinematics = null)
    {
        try
        {
            // Invalid arguments return Failed before the file is read or written.
            if (string.IsNullOrWhiteSpace(clientDirectory) || string.IsNullOrWhiteSpace(host) || port <= 0)
            {
                return ClientConfigResult.Failed;
            }

            string path = GetConfigPath(clientDirectory);
            string expected = BuildEntry(label, host, port);
            string? existing = File.Exists(path) ? File.ReadAllText(path) : null;

            // Correct ET adresses morte à jour ET cinématiques correctes -> aucune réécriture.
            if (existing != null
                && Classify(existing, expected) == ServedConfigTarget.OurServer
                && AdressesAJour(TryParseObject(existing))
                && (cinematics == null
                    || TryParseObject(existing)?["cinematicsUrl"]?.ToString() == cinematics))
            {
                return ClientConfigResult.AlreadyCorrect;
            }

            // Sauvegarde unique (premier niveau) de la config d'origine.
            if (existing != null && TryParseObject(existing) != null)
            {
                // The backup is taken only when the existing file parses as an object, and only
                // once. Later runs never overwrite it, so it keeps the contents from before the
                // launcher's first write.
                string backup = path + ".launcher-backup";
                try
                {
                    if (!File.Exists(backup))
                    {
                        File.Copy(path, backup);
                        // Attributes copied from the source, such as read-only, are cleared on the
                        // backup.
                        File.SetAttributes(backup, FileAttributes.Normal);
                    }
                }
                catch (Exception)
                {
                    // Sauvegarde best-effort : l'écriture de la config prime.
                }
            }

            // The existing text is passed in so that unrelated keys survive the rewrite.
            AtomicFile.WriteAllText(path, BuildDocument(label, host, port, existing, cinematics));
            _logs?.Launcher($"CLIENT CONFIG connectionHosts -> {expected} ({path})");
            return ClientConfigResult.Written;
        }
        catch (Exception ex)
        {
            // Any exception, including a failed read, is logged and reported as Failed instead of
            // propagating.
            _logs?.Launcher("CLIENT CONFIG update failed errorType=" + ex.GetType().Name + " message=" + ex.Message);
            return ClientConfigResult.Failed;
        }
    }

    /// <summary>
    /// Returns OurServer only when connectionHosts holds exactly one entry that matches
    /// expectedEntry ordinally, so an extra entry or a case difference gives Other. An empty
    /// object, or a missing or empty array, gives Unknown.
    /// </summary>
    public static ServedConfigTarget Classify(string json, string expectedEntry)
    {
        var root = TryParseObject(json);
        if (root is not { Count: > 0 } || root["connectionHosts"] is not JsonArray hosts || hosts.Count == 0)
            return ServedConfigTarget.Unknown;

        try
        {
            // A non-string element makes GetValue throw, which maps to Unknown. Null elements
            // become empty strings.
            string[] entries = hosts.Select(x => x?.GetValue<string>() ?? "").ToArray();
            return entries.Length == 1 && string.Equals(entries[0], expectedEntry, StringComparison.Ordinal)
                ? ServedConfigTarget.OurServer
                : ServedConfigTarget.Other;
        }
        catch (Exception)
        {
            return ServedConfigTarget.Unknown;
        }
    }

    private static JsonObject? TryParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // A leading byte-order mark is stripped before parsing.
            string cleaned = json.TrimStart('\uFEFF');
            return JsonNode.Parse(cleaned, documentOptions: LenientRead) as JsonObject;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static JsonObject CreateDefaultDocument()
    {
        return new JsonObject
        {
            ["gameAppId"] = 1,
            ["connectionHosts"] = new JsonArray(),
            ["buildType"] = "release",
            ["chatAppId"] = 99,
            ["chatServerHost"] = "",
            ["chatServerPort"] = 0,
            ["versionFileUrl"] = "",
            ["haapiAnkamaUrl"] = "http://127.0.0.1:9/haapi/ankama/",
            ["haapiDofusUrl"] = "http://127.0.0.1:9/haapi/dofus/",
            ["shopiDofusUrl"] = "http://127.0.0.1:9/shop-api",
            ["webShopDofusUrl"] = "https://portal.example/",
            ["gamesActivityDescriptorUrl"] = "http://127.0.0.1:9/useractivities.json",
            ["avatarUrlFormat"] = "http://127.0.0.1:9/avatar/{0}.png",
            ["dofusWebsiteUrl"] = "https://portal.example"
        };
    }
}
