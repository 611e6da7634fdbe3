/*
 * Signs and sends launcher login and session calls to an HTTP API, and turns HTTP statuses and
 * server error codes into LoginFailureKind values and error strings. LoginAsync lets one login run
 * at a time through a semaphore. It refuses early while a local sliding window or a server-imposed
 * hold is active. It retries while the server answers 503, then reads the JSON body even on error
 * statuses. Heartbeat, game-token and logout share PostSessionAsync, which sends a small signed
 * body with a bearer token. The attempt queue and the server hold are shared state guarded by one
 * lock.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Miroro.Shared;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Miroro.Launcher.Models;

namespace Miroro.Launcher.Services;

public sealed class AuthService
{
    /// <summary>
    /// With the one-minute AttemptWindow, an eleventh login inside 60 seconds is refused without a
    /// network call. Example: attempts at 0s through 9s, checked at 30s, give a 30s wait (0 + 60 -
    /// 30).
    /// </summary>
    private const int MaxAttemptsPerWindow = 10;
    /// <summary>
    /// CamelCase makes LoginRequest serialize as username, password, mac, lang and installation.
    /// The relaxed encoder leaves accented and HTML-sensitive characters unescaped in the bytes
    /// that are both signed and sent.
    /// </summary>
    private static readonly JsonSerializerOptions RequestJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    /// <summary>
    /// Case-insensitive matching lets camelCase fields from the server bind to the PascalCase
    /// properties of LoginResult and SessionReply.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private static readonly TimeSpan AttemptWindow = TimeSpan.FromMinutes(1);
    /// <summary>
    /// ReadRetryAfter returns this when a response carries no usable Retry-After value.
    /// </summary>
    private static readonly TimeSpan DefaultServerRateLimit = TimeSpan.FromMinutes(5);

    private readonly HttpClient _http;
    private readonly LauncherConfig _config;
    private readonly LauncherLogService? _logs;
    private readonly Func<string> _macProvider;
    /// <summary>
    /// Only LoginAsync takes this gate, so concurrent logins queue up; session calls are not
    /// serialized.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    private readonly object _attemptsGate = new();
    private readonly Queue<DateTime> _attemptsUtc = new();
    /// <summary>
    /// The default DateTime.MinValue means no hold; SetServerRateLimit only ever pushes this value
    /// later.
    /// </summary>
    private DateTime _serverRateLimitUntilUtc;

    public AuthService(
        LauncherConfig config,
        LauncherLogService? logs = null,
        HttpMessageHandler? handler = null,
        Func<string>? macProvider = null,
        string? installation = null)
    {
        config.EnsureSecureTransport();
        _config = config;
        _logs = logs;
        // Le calcul reste un repli pour les appelants qui ne fourniraient pas
        // l'installationId.
        Installation = installation ?? InstallationIdService.GetOrCreate(config);
        _macProvider = macProvider ?? HardwareIdentityService.GetPrimaryMacAddress;
        // An injected handler is left undisposed by the client, so its owner stays responsible for
        // it; otherwise the client builds its handler from Ipv4Seulement.Gestionnaire.
        _http = handler is null
            ? new HttpClient(Ipv4Seulement.Gestionnaire(false))
            : new HttpClient(handler, disposeHandler: false);
        // Trimming and re-adding one slash makes relative routes append to the base path instead
        // of replacing its last segment, e.g. "/api" plus "launcher/heartbeat" gives
        // "/api/launcher/heartbeat".
        _http.BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/");
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public Func<string>? LanguageProvider { get; set; }

    public string Installation { get; }

    /// <summary>
    /// Upper bound on sends per LoginAsync call while the server keeps answering 503; with 20, the
    /// twentieth 503 is returned as a failure.
    /// </summary>
    internal int EssaisSiOccupe { get; set; } = 20;
    /// <summary>
    /// Fallback wait after a 503 without Retry-After; half of it, capped at 1000 ms, is also the
    /// jitter bound.
    /// </summary>
    internal TimeSpan AttenteSiOccupe { get; set; } = TimeSpan.FromSeconds(2);

    public async Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancelled wait throws to the caller without reaching
        // Release, which is right because nothing was acquired.
        await _requestGate.WaitAsync(cancellationToken);
        try
        {
        var now = DateTime.UtcNow;
        // The check runs before any request; a refusal records no attempt and carries the
        // remaining delay in RetryAfter.
        var rateLimitDelay = GetRateLimitDelay(now);
        if (rateLimitDelay > TimeSpan.Zero)
        {
            _logs?.Auth($"LOGIN rate-limited locally user={username} retryAfterSeconds={Math.Ceiling(rateLimitDelay.TotalSeconds)}");
            return LoginResult.Failed(LoginFailureKind.RateLimited, "too_many_attempts", rateLimitDelay);
        }

        var loginUri = BuildLoginUri();
        // An attempt is counted once per call, before sending, so transport failures and all 503
        // retries together still count as one attempt.
        RegisterAttempt(now);

        var mac = ResolveMac();
        _logs?.Auth($"LOGIN HTTP POST URL={loginUri} user={username} macPresent={mac.Length > 0}");

        var lang = GameLauncher.ClientLanguageCode(LanguageProvider?.Invoke());
        var json = JsonSerializer.Serialize(
            new LoginRequest(username, password, mac, lang, Installation),
            RequestJsonOptions);
        // The bytes are built once and reused for every retry's body and signature, so what is
        // signed always equals what is sent.
        var jsonBytes = Encoding.UTF8.GetBytes(json);

        HttpResponseMessage? response = null;
        try
        {
            // The loop leaves on any status other than 503, or once essai reaches EssaisSiOccupe,
            // keeping the last response.
            for (int essai = 1; ; essai++)
            {
                // Une requête s'envoie une fois : la réessaye recrée un nonce (et un
                // horodatage), car un couple rejoué serait refusé par le filtre anti-rejeu.
                using var request = new HttpRequestMessage(HttpMethod.Post, loginUri);
                request.Content = new ByteArrayContent(jsonBytes);
                request.Content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                LauncherRequestSigner.Sign(request, loginUri.AbsolutePath, jsonBytes,
                    _config.Network.LauncherApiKey, _config.Brand.LauncherVersion);

                response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
                _logs?.Auth($"LOGIN HTTP STATUS={(int)response.StatusCode} {response.StatusCode} URL={loginUri} user={username}");
                // Only 503 is retried; 429 and every other status go straight to result handling.
                if (response.StatusCode != HttpStatusCode.ServiceUnavailable || essai >= EssaisSiOccupe)
                    break;

                // Le Retry-After du serveur fixe l'attente de base ; l'étalement y
                // ajoute un aléa pour que les clients refusés ensemble ne se
                // présentent pas de concert (chaque essai recrée nonce et horodatage).
                var delai = (response.Headers.RetryAfter is not null
                    ? ReadRetryAfter(response, DateTime.UtcNow)
                    : null) ?? AttenteSiOccupe;
                // With the default 2s, the random bound is min(1000, 1000) + 1, so 0–1000 ms is
                // added. A Retry-After of 5s then waits between 5.0s and 6.0s.
                var attente = delai + TimeSpan.FromMilliseconds(
                    Random.Shared.Next(0, (int)Math.Min(1_000, AttenteSiOccupe.TotalMilliseconds / 2) + 1));
                // The response is disposed here because the variable is reassigned next turn, and
                // the outer finally only disposes the last one.
                response.Dispose();
                _logs?.Auth($"LOGIN busy user={username} attempt={essai} retryInSeconds={Math.Ceiling(attente.TotalSeconds)}");
                await Task.Delay(attente, cancellationToken);
            }

            LoginResult? result;
            try
            {
                // The body is read for error statuses too, so the server's error code can refine
                // the failure; a non-JSON body becomes null.
                result = await response.Content.ReadFromJsonAsync<LoginResult>(ResponseJsonOptions, cancellationToken);
            }
            catch (JsonException)
            {
                result = null;
            }

            if (!response.IsSuccessStatusCode)
            {
                // The status gives a first kind, and the body's error code may override it, e.g.
                // 401 with "account_not_activated" becomes AccountNotActivated.
                var failureKind = RefineFailure(MapHttpFailure(response.StatusCode), result?.Error);
                // Retry-After is read only for rate limits and measured from the time before
                // sending. A 429 without the header sets a five-minute hold, so later calls in
                // that span are refused locally.
                var retryAfter = failureKind == LoginFailureKind.RateLimited
                    ? ReadRetryAfter(response, now)
                    : null;
                if (retryAfter > TimeSpan.Zero)
                    SetServerRateLimit(now + retryAfter.Value);

                _logs?.Auth($"LOGIN failed user={username} http={(int)response.StatusCode} failure={failureKind} retryAfterSeconds={Math.Ceiling(retryAfter?.TotalSeconds ?? 0)}");
                // A missing or blank server error is replaced by the default code for the kind.
                return LoginResult.Failed(
                    failureKind,
                    string.IsNullOrWhiteSpace(result?.Error) ? GetDefaultError(failureKind) : result.Error!,
                    retryAfter);
            }

            // A success status with an unreadable or empty JSON body is reported as Unavailable.
            if (result is null)
            {
                _logs?.Auth($"LOGIN invalid api response user={username}");
                return LoginResult.Failed(LoginFailureKind.Unavailable, "invalid_api_response");
            }

            // A 2xx body with Success false gets its kind from the error string; unknown or empty
            // codes become InvalidCredentials.
            if (!result.Success)
                result.FailureKind = MapApiFailure(result.Error);

            // Only the presence of tokens and hashes is logged, never their values.
            _logs?.Auth($"LOGIN API result user={username} success={result.Success} tokenPresent={!string.IsNullOrWhiteSpace(result.Token)} zaapHashPresent={!string.IsNullOrWhiteSpace(result.ZaapHash)} sessionTokenPresent={!string.IsNullOrWhiteSpace(result.SessionToken)} zaapBlocPresent={result.Zaap is not null} failure={result.FailureKind}");
            return result;
        }
        finally
        {
            response?.Dispose();
        }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only cancellations not requested by the caller's token, such as the 30-second client
            // timeout, land here; caller cancellation propagates.
            _logs?.Auth($"LOGIN timeout user={username}");
            return LoginResult.Failed(LoginFailureKind.Unavailable, "network_timeout");
        }
        catch (Exception ex) when (ex is HttpRequestException or UriFormatException or InvalidOperationException)
        {
            // Only the exception type name is logged, not its message.
            _logs?.Auth($"LOGIN transport exception user={username} errorType={ex.GetType().Name}");
            return LoginResult.Failed(LoginFailureKind.Unavailable, "network_unavailable");
        }
        finally
        {
            // Runs on every path after the gate was acquired, including early returns and rethrown
            // cancellations.
            _requestGate.Release();
        }
    }

    /// <summary>
    /// Routes are relative and resolve against BaseAddress, so they inherit its path.
    /// </summary>
    public const string RouteHeartbeat = "launcher/heartbeat";
    public const string RouteGameToken = "launcher/game-token";
    public const string RouteLogout = "launcher/logout";

    public Task<SessionReply> HeartbeatAsync(string sessionToken, CancellationToken cancellationToken = default) =>
        PostSessionAsync(RouteHeartbeat, sessionToken, cancellationToken);

    public Task<SessionReply> GameTokenAsync(string sessionToken, CancellationToken cancellationToken = default) =>
        PostSessionAsync(RouteGameToken, sessionToken, cancellationToken);

    public Task<SessionReply> LogoutAsync(string sessionToken, CancellationToken cancellationToken = default) =>
        PostSessionAsync(RouteLogout, sessionToken, cancellationToken);

    /// <summary>
    /// No gate or rate limit applies here; callers read StatusCode and SessionDead to decide what
    /// to do with the session.
    /// </summary>
    private async Task<SessionReply> PostSessionAsync(string route, string sessionToken, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, route);
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", sessionToken);

            var mac = ResolveMac();
            var lang = GameLauncher.ClientLanguageCode(LanguageProvider?.Invoke());
            // The body is built by hand. The MAC goes through JsonSerializer so it is quoted and
            // escaped, and it is left out when empty, e.g. {"lang":"fr"}. The same string is both
            // sent and signed.
            var signatureBody = mac.Length > 0
                ? $"{{\"mac\":{JsonSerializer.Serialize(mac)},\"lang\":\"{lang}\"}}"
                : $"{{\"lang\":\"{lang}\"}}";
            request.Content = new StringContent(signatureBody,
                System.Text.Encoding.UTF8, "application/json");

            // The signed path is the one sent: the route joined to the API base path.
            LauncherRequestSigner.Sign(request, new Uri(_http.BaseAddress!, route).AbsolutePath,
                System.Text.Encoding.UTF8.GetBytes(signatureBody),
                _config.Network.LauncherApiKey, _config.Brand.LauncherVersion);

            // The default completion option buffers the whole body before the status is inspected.
            using var response = await _http.SendAsync(request, cancellationToken);
            // 5xx / proxy HTML : body non JSON. On n'expose jamais l'exception brute.
            SessionReply? result;
            try
            {
                // The body is parsed whatever the status, since error replies are also expected to
                // be JSON with an error field.
                result = await response.Content.ReadFromJsonAsync<SessionReply>(
                    ResponseJsonOptions, cancellationToken);
            }
            catch (JsonException)
            {
                return SessionReply.Transport("invalid_api_response");
            }

            if (result is null)
                return SessionReply.Transport("invalid_api_response");

            // The HTTP status is stored after parsing, because the body cannot supply it;
            // SessionDead depends on it.
            result.StatusCode = (int)response.StatusCode;
            return result;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Transport failures report StatusCode 0, which SessionDead never treats as a dead
            // session.
            return SessionReply.Transport("network_timeout");
        }
        catch (Exception ex) when (ex is HttpRequestException or UriFormatException or InvalidOperationException)
        {
            return SessionReply.Transport("network_unavailable");
        }
    }

    /// <summary>
    /// Any exception from the provider or from normalisation yields an empty MAC, and the request
    /// then goes out without one.
    /// </summary>
    private string ResolveMac()
    {
        try
        {
            return HardwareIdentityService.Normalize(_macProvider());
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// An absolute AuthLoginUrl is used as is; a relative one is resolved against BaseAddress.
    /// </summary>
    private Uri BuildLoginUri()
    {
        return Uri.TryCreate(_config.Network.AuthLoginUrl, UriKind.Absolute, out var absoluteUri)
            ? absoluteUri
            : new Uri(_http.BaseAddress!, _config.Network.AuthLoginUrl);
    }

    /// <summary>
    /// Expired timestamps are purged first. An active server hold wins over the local window.
    /// Otherwise a full window waits until its oldest entry is a minute old.
    /// </summary>
    private TimeSpan GetRateLimitDelay(DateTime now)
    {
        lock (_attemptsGate)
        {
            while (_attemptsUtc.Count > 0 && now - _attemptsUtc.Peek() >= AttemptWindow)
                _attemptsUtc.Dequeue();

            var serverDelay = _serverRateLimitUntilUtc - now;
            if (serverDelay > TimeSpan.Zero)
                return serverDelay;

            if (_attemptsUtc.Count < MaxAttemptsPerWindow)
                return TimeSpan.Zero;

            var localDelay = _attemptsUtc.Peek() + AttemptWindow - now;
            return localDelay > TimeSpan.Zero ? localDelay : TimeSpan.Zero;
        }
    }

    private void RegisterAttempt(DateTime now)
    {
        lock (_attemptsGate)
        {
            _attemptsUtc.Enqueue(now);
        }
    }

    /// <summary>
    /// A hold is only extended, never shortened, so a short Retry-After cannot cancel a longer one.
    /// </summary>
    private void SetServerRateLimit(DateTime untilUtc)
    {
        lock (_attemptsGate)
        {
            if (untilUtc > _serverRateLimitUntilUtc)
                _serverRateLimitUntilUtc = untilUtc;
        }
    }

    /// <summary>
    /// A delta or date in the past clamps to zero. The caller then sets no hold but still returns
    /// that zero as RetryAfter.
    /// </summary>
    private static TimeSpan? ReadRetryAfter(HttpResponseMessage response, DateTime now)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
            return delta > TimeSpan.Zero ? delta : TimeSpan.Zero;

        if (retryAfter?.Date is { } date)
        {
            var remaining = date.UtcDateTime - now;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        return DefaultServerRateLimit;
    }

    /// <summary>
    /// Every status not listed, including 500 and 503, maps to Unavailable.
    /// </summary>
    private static LoginFailureKind MapHttpFailure(HttpStatusCode statusCode)
    {
        return statusCode switch
        {
            HttpStatusCode.BadRequest => LoginFailureKind.MissingCredentials,
            HttpStatusCode.Unauthorized => LoginFailureKind.InvalidCredentials,
            HttpStatusCode.Forbidden => LoginFailureKind.Banned,
            HttpStatusCode.RequestEntityTooLarge => LoginFailureKind.PayloadTooLarge,
            HttpStatusCode.TooManyRequests => LoginFailureKind.RateLimited,
            HttpStatusCode.UpgradeRequired => LoginFailureKind.LauncherRejected,
            _ => LoginFailureKind.Unavailable
        };
    }

    /// <summary>
    /// Only launcher and activation codes override the status-derived kind; the code is trimmed and
    /// lowercased first.
    /// </summary>
    private static LoginFailureKind RefineFailure(LoginFailureKind fromStatus, string? error)
    {
        return error?.Trim().ToLowerInvariant() switch
        {
            "launcher_required" or "launcher_outdated" or "mac_required" => LoginFailureKind.LauncherRejected,
            "account_not_activated" => LoginFailureKind.AccountNotActivated,
            _ => fromStatus
        };
    }

    /// <summary>
    /// Used only for success statuses whose body reports failure; the empty string stands in for a
    /// null error.
    /// </summary>
    private static LoginFailureKind MapApiFailure(string? error)
    {
        return (error?.Trim().ToLowerInvariant() ?? "") switch
        {
            "missing_credentials" => LoginFailureKind.MissingCredentials,
            "wrong_credentials" => LoginFailureKind.InvalidCredentials,
            "banned" => LoginFailureKind.Banned,
            "payload_too_large" => LoginFailureKind.PayloadTooLarge,
            "too_many_attempts" => LoginFailureKind.RateLimited,
            "launcher_required" or "launcher_outdated" or "mac_required" => LoginFailureKind.LauncherRejected,
            "account_not_activated" => LoginFailureKind.AccountNotActivated,
            _ => LoginFailureKind.InvalidCredentials
        };
    }

    /// <summary>
    /// The three launcher codes all collapse to "launcher_required", and Unavailable gives
    /// "internal_error".
    /// </summary>
    private static string GetDefaultError(LoginFailureKind failureKind)
    {
        return failureKind switch
        {
            LoginFailureKind.MissingCredentials => "missing_credentials",
            LoginFailureKind.InvalidCredentials => "wrong_credentials",
            LoginFailureKind.Banned => "banned",
            LoginFailureKind.PayloadTooLarge => "payload_too_large",
            LoginFailureKind.RateLimited => "too_many_attempts",
            LoginFailureKind.LauncherRejected => "launcher_required",
            LoginFailureKind.AccountNotActivated => "account_not_activated",
            _ => "internal_error"
        };
    }
}

/// <summary>
/// Serialized with camelCase names; lang defaults to "fr" and installation to an empty string.
/// </summary>
public sealed class LoginRequest
{
    public LoginRequest(string username, string password, string mac, string lang = "fr", string installation = "")
    {
        Username = username;
        Password = password;
        Mac = mac;
        Lang = lang;
        Installation = installation;
    }
    public string Username { get; }
    public string Password { get; }
    public string Mac { get; }
    public string Lang { get; }
    public string Installation { get; }
}

public sealed class ZaapBloc
{
    public string? GameSession { get; set; }
    public Dictionary<string, string>? Settings { get; set; }
    public string? UserInfo { get; set; }
    /// <summary>
    /// Both access flags default to true, so a reply that omits them deserializes as access
    /// granted.
    /// </summary>
    public bool HasGameAccess { get; set; } = true;
    public bool HasPremiumAccess { get; set; } = true;
    public string? GameToken { get; set; }
    public string? ZaapVersion { get; set; }
    public bool ZaapMustUpdate { get; set; }
    public bool UpdateAvailable { get; set; }
}

public sealed class SessionReply
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public bool Ignored { get; set; }
    public int SafeIpTtl { get; set; }

    public string? GameToken { get; set; }
    public string? AuthHost { get; set; }
    public int AuthPort { get; set; }
    public ZaapBloc? Zaap { get; set; }

    /// <summary>
    /// Filled from the HTTP response rather than JSON; 0 marks a transport failure.
    /// </summary>
    [JsonIgnore] public int StatusCode { get; set; }
    [JsonIgnore] public TimeSpan? RetryAfter { get; set; }

    /// <summary>
    /// Any 401 ends the session, but 403 does so only with the exact, case-sensitive error
    /// "banned".
    /// </summary>
    [JsonIgnore] public bool SessionDead => StatusCode == 401 || (StatusCode == 403 && Error == "banned");

    public static SessionReply Transport(string error) => new() { Success = false, Error = error, StatusCode = 0 };
}

public sealed class LoginResult
{
    public bool Success { get; set; }
    public string? Token { get; set; }
    public string? Error { get; set; }
    public LoginFailureKind FailureKind { get; set; }

    public int ZaapPort { get; set; }
    public string? ZaapHash { get; set; }

    public string? AuthHost { get; set; }
    public int AuthPort { get; set; }
    public string? SessionToken { get; set; }
    public ZaapBloc? Zaap { get; set; }

    /// <summary>
    /// Failed sets this only for rate-limit results, from the local window or the server's
    /// Retry-After.
    /// </summary>
    public TimeSpan? RetryAfter { get; set; }

    public static LoginResult Failed(LoginFailureKind kind, string error, TimeSpan? retryAfter = null) =>
        new() { Success = false, Error = error, FailureKind = kind, RetryAfter = retryAfter };
}
