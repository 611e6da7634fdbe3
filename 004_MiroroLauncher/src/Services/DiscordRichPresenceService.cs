/*
 * The settings are captured once, at construction. Initialize creates and starts the single
 * client. SetState sends a complete new presence built from the given texts plus the configured
 * images, buttons and start time. Dispose closes the client for good. Every public method locks
 * _gate and checks whether a client exists, so the methods may be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiscordRPC;
using Miroro.Shared;

namespace Miroro.Launcher.Services;

/// <summary>
/// Statut « Rich Presence » affiché dans Discord (écran du launcher, connexion, mise à jour, en
/// jeu). Silencieux quand il est désactivé, quand l'identifiant d'application est absent ou encore
/// le modèle "YOUR_DISCORD_APPLICATION_ID", et quand Discord ne tourne pas (la bibliothèque se
/// reconnecte seule en arrière-plan). Aucune erreur ne remonte au launcher.
/// </summary>
public sealed class DiscordRichPresenceService : IDisposable
{
    private const string PlaceholderApplicationId = "YOUR_DISCORD_APPLICATION_ID";

    private readonly DiscordRichPresenceConfig _settings;
    private readonly LauncherLogService _logs;
    private readonly object _gate = new();
    /// <summary>
    /// Fixed when the service is built, so the elapsed timer keeps counting from that moment across
    /// every SetState call.
    /// </summary>
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private DiscordRpcClient? _client;
    private bool _disposed;

    public DiscordRichPresenceService(LauncherConfig config, LauncherLogService logs)
    {
        _settings = config.DiscordRichPresence;
        _logs = logs;
    }

    public void Initialize()
    {
        lock (_gate)
        {
            // Makes Initialize a no-op after Dispose or once a client exists, so repeated calls
            // never open a second connection.
            if (_disposed || _client is not null)
            {
                return;
            }

            var applicationId = _settings.ApplicationId?.Trim() ?? "";
            // Besides blank and template ids, any id containing a non-digit is refused: " 1234 "
            // passes after Trim, but "12a4" does not.
            if (!_settings.Enabled || applicationId.Length == 0 || applicationId == PlaceholderApplicationId
                || !applicationId.All(char.IsAsciiDigit))
            {
                _logs.Launcher("DISCORD presence off (disabled or no application id)");
                return;
            }

            try
            {
                _client = new DiscordRpcClient(applicationId);
                _client.Initialize();
                _client.SetPresence(Build(_settings.State, _settings.Details));
                _logs.Launcher("DISCORD presence started");
            }
            catch (Exception ex)
            {
                _logs.Launcher("DISCORD presence unavailable " + ex.GetType().Name);
                // Dropping the failed client leaves _client null, so later SetState calls return
                // at once instead of failing again.
                DisposeClient();
            }
        }
    }

    public void SetState(string state, string details)
    {
        lock (_gate)
        {
            if (_client is null)
            {
                return;
            }

            try
            {
                _client.SetPresence(Build(state, details));
            }
            catch (Exception ex)
            {
                // Update failures are only logged. The client is kept, so a later SetState may
                // still succeed.
                _logs.Launcher("DISCORD presence update failed " + ex.GetType().Name);
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Set before disposing, so a later Initialize cannot build a new client.
            _disposed = true;
            DisposeClient();
        }
    }

    private RichPresence Build(string state, string details)
    {
        var buttons = new List<Button>();
        foreach (var (label, url) in new[]
                 {
                     (_settings.Button1Label, _settings.Button1Url),
                     (_settings.Button2Label, _settings.Button2Url)
                 })
        {
            // Discord refuse un bouton sans libellé ou sans adresse absolue : il est omis.
            if (!string.IsNullOrWhiteSpace(label) && Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                buttons.Add(new Button { Label = label, Url = url });
            }
        }

        // Blank image keys and texts become null, and an empty button list becomes null rather
        // than an empty array.
        return new RichPresence
        {
            State = state,
            Details = details,
            Timestamps = new Timestamps(_startedUtc),
            Assets = new Assets
            {
                LargeImageKey = NullIfBlank(_settings.LargeImageKey),
                LargeImageText = NullIfBlank(_settings.LargeImageText),
                SmallImageKey = NullIfBlank(_settings.SmallImageKey),
                SmallImageText = NullIfBlank(_settings.SmallImageText)
            },
            Buttons = buttons.Count > 0 ? buttons.ToArray() : null
        };
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private void DisposeClient()
    {
        try
        {
            // Errors while disposing are swallowed, so both Dispose and the failed Initialize path
            // always finish with _client cleared.
            _client?.Dispose();
        }
        catch
        {
        }

        _client = null;
    }
}
