using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Miroro.Launcher.Models;

namespace Miroro.Launcher.Services;

/// <summary>
/// Lance et suit le client du jeu : un client par compte (ClientLaunchRegistry), arguments tirés
/// de ZaapLaunchTemplate, fin de processus signalée par ClientExited ou, si le jeu se ferme peu
/// après son démarrage, par ClientExitedEarly.
/// </summary>
public sealed class GameLauncher
{
    /// <summary>
    /// Une sortie avant ce délai compte comme une fermeture au démarrage (plantage, fichier
    /// bloqué par un antivirus…).
    /// </summary>
    internal static readonly TimeSpan EarlyExitWindow = TimeSpan.FromSeconds(20);

    private static readonly string[] Languages = ["fr", "en", "es"];

    private readonly LauncherConfig _config;
    private readonly ClientLaunchRegistry _registry = new();
    /// <summary>Clients fermés par le launcher : leur sortie n'est jamais une fermeture au démarrage.</summary>
    private readonly ConcurrentDictionary<Guid, bool> _stopRequested = new();

    public GameLauncher(LauncherConfig config)
    {
        _config = config;
    }

    public Func<string?>? ClientLanguageProvider { get; set; }

    /// <summary>
    /// Traduit une clé launchlog.* et ses arguments en ligne lisible pour le journal.
    /// </summary>
    public Func<string, object?[], string>? ReadableLogProvider { get; set; }

    /// <summary>0 = serveur, 1 = personnage, 2 = dernier personnage.</summary>
    public Func<int>? ConnectionModeProvider { get; set; }

    /// <summary>Argument de textures (--hdReady, --4kReady) placé en tête, ou null.</summary>
    public Func<string?>? TextureArgumentProvider { get; set; }

    public event Action<AccountLaunchContext>? ClientExited;
    public event Action<AccountLaunchContext>? ClientExitedEarly;

    public IEnumerable<AccountLaunchContext> ActiveLaunches => _registry.Snapshot();

    public bool IsAnyClientRunning => _registry.Snapshot().Any(x => x.Status == AccountLaunchStatus.Running);

    public bool IsAccountRunning(string username) => _registry.IsAccountRunning(username.Trim());

    /// <summary>
    /// "fr", "en" ou "es" d'après les deux premières lettres ("en-US" donne "en") ; tout le
    /// reste, vide compris, donne "fr".
    /// </summary>
    public static string ClientLanguageCode(string? language)
    {
        var code = (language ?? "").Trim().ToLowerInvariant();
        code = code.Length >= 2 ? code[..2] : code;
        return Languages.Contains(code) ? code : "fr";
    }

    public string ResolveExecutablePath() => _config.ResolveGameExecutablePath();

    /// <summary>
    /// Même ordre que ClientUpdateService : le dossier configuré, sinon celui de l'exécutable.
    /// </summary>
    public string ResolveClientDirectory()
    {
        if (!string.IsNullOrWhiteSpace(_config.ClientDirectory))
        {
            return Path.GetFullPath(_config.ClientDirectory);
        }

        return Path.GetDirectoryName(ResolveExecutablePath()) ?? AppContext.BaseDirectory;
    }

    public bool ClientExists() => File.Exists(ResolveExecutablePath());

    /// <summary>
    /// Démarre le jeu pour un compte. Null si l'exécutable manque, si le compte a déjà un client,
    /// si un autre client tourne alors que le multi-client n'est pas permis, ou si le démarrage
    /// échoue.
    /// </summary>
    public Task<AccountLaunchContext?> LaunchAsync(string username, int zaapPort, string hash, int connectionPort,
        bool allowMultipleClients, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Launch(username.Trim(), zaapPort, hash, connectionPort, allowMultipleClients), cancellationToken);
    }

    private AccountLaunchContext? Launch(string username, int zaapPort, string hash, int connectionPort, bool allowMultipleClients)
    {
        var executable = ResolveExecutablePath();
        if (!File.Exists(executable))
        {
            Log("GAME_START missing " + executable);
            Readable("launchlog.missing");
            return null;
        }

        if (!allowMultipleClients && IsAnyClientRunning)
        {
            Log("GAME_START refused account=" + username + " reason=client_already_running");
            return null;
        }

        var context = new AccountLaunchContext
        {
            Username = username,
            ExecutablePath = executable,
            IsMiroroOwned = true,
            LaunchTimestampUtc = DateTime.UtcNow
        };
        if (!_registry.TryRegister(context))
        {
            Log("GAME_START refused account=" + username + " reason=account_already_running");
            return null;
        }

        var language = ClientLanguageCode(ClientLanguageProvider?.Invoke());
        var texture = TextureArgumentProvider?.Invoke();
        var arguments = BuildArguments(_config.ZaapLaunchTemplate, zaapPort, hash, connectionPort, context.ZaapInstanceId,
            language, Math.Clamp(ConnectionModeProvider?.Invoke() ?? 0, 0, 2), texture);
        Readable("launchlog.summary", username, language, texture);

        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = Path.GetDirectoryName(executable) ?? "",
            UseShellExecute = false
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            Log("GAME_START failed account=" + username + " errorType=" + ex.GetType().Name + " " + ex.Message);
            process = null;
        }

        if (process is null)
        {
            _registry.MarkFailed(context.LaunchInstanceId);
            Readable("launchlog.failed", username);
            return null;
        }

        context.Process = process;
        context.ProcessId = process.Id;
        context.ProcessStartTimeUtc = DateTime.UtcNow;
        context.Status = AccountLaunchStatus.Running;
        // Le hash de session n'est pas écrit dans le journal.
        Log($"GAME_START ok account={username} pid={process.Id} instance={context.ZaapInstanceId} zaapPort={zaapPort} connectionPort={connectionPort}");
        Readable("launchlog.started", username);
        _ = WatchAsync(context, process);
        return context;
    }

    /// <summary>
    /// Découpe le modèle sur les espaces, remplace {port}, {hash} et {connectionPort}, fixe
    /// --instanceId, --langCode et --autoConnectType (ajoutés s'ils manquent) et place l'argument
    /// de textures en tête.
    /// </summary>
    internal static List<string> BuildArguments(string template, int zaapPort, string hash, int connectionPort,
        int instanceId, string language, int connectionMode, string? textureArgument)
    {
        var arguments = template
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x
                .Replace("{port}", zaapPort.ToString(), StringComparison.Ordinal)
                .Replace("{hash}", hash, StringComparison.Ordinal)
                .Replace("{connectionPort}", connectionPort.ToString(), StringComparison.Ordinal))
            .ToList();

        SetOption(arguments, "--instanceId", instanceId.ToString());
        SetOption(arguments, "--langCode", language);
        SetOption(arguments, "--autoConnectType", connectionMode.ToString());
        if (!string.IsNullOrWhiteSpace(textureArgument))
        {
            arguments.Insert(0, textureArgument.Trim());
        }

        return arguments;
    }

    private static void SetOption(List<string> arguments, string name, string value)
    {
        var index = arguments.IndexOf(name);
        if (index < 0)
        {
            arguments.Add(name);
            arguments.Add(value);
        }
        else if (index + 1 < arguments.Count)
        {
            arguments[index + 1] = value;
        }
        else
        {
            arguments.Add(value);
        }
    }

    /// <summary>
    /// Ferme le client (fenêtre d'abord, puis arrêt forcé de l'arborescence après 5 s ou s'il n'a
    /// pas de fenêtre). Vrai
    /// quand le processus est terminé.
    /// </summary>
    public async Task<bool> StopLaunchAsync(Guid launchInstanceId, CancellationToken cancellationToken)
    {
        if (!_registry.TryGet(launchInstanceId, out var context))
        {
            return false;
        }

        var process = context.Process;
        if (process is null || process.HasExited)
        {
            _registry.MarkExited(launchInstanceId);
            return true;
        }

        _stopRequested[launchInstanceId] = true;
        bool exited;
        try
        {
            // Sans fenêtre à qui demander la fermeture, l'arrêt est immédiat.
            if (!process.CloseMainWindow() || !await WaitForExitAsync(process, TimeSpan.FromSeconds(5), cancellationToken))
            {
                process.Kill(entireProcessTree: true);
                await WaitForExitAsync(process, TimeSpan.FromSeconds(5), cancellationToken);
            }

            exited = process.HasExited;
        }
        catch (InvalidOperationException)
        {
            // Déjà terminé entre-temps.
            exited = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log("GAME_STOP failed account=" + context.Username + " errorType=" + ex.GetType().Name);
            exited = false;
        }

        Log("GAME_STOP account=" + context.Username + " exited=" + exited);
        return exited;
    }

    private static async Task<bool> WaitForExitAsync(Process process, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(budget.Token);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    private async Task WatchAsync(AccountLaunchContext context, Process process)
    {
        try
        {
            await process.WaitForExitAsync();
        }
        catch (Exception ex)
        {
            Log("GAME_WATCH failed account=" + context.Username + " errorType=" + ex.GetType().Name);
        }

        var lifetime = DateTime.UtcNow - (context.ProcessStartTimeUtc ?? context.LaunchTimestampUtc);
        var early = !_stopRequested.TryRemove(context.LaunchInstanceId, out _) && lifetime < EarlyExitWindow;
        int? exitCode = null;
        try
        {
            exitCode = process.ExitCode;
        }
        catch (InvalidOperationException)
        {
        }

        if (early)
        {
            _registry.MarkFailed(context.LaunchInstanceId);
        }
        else
        {
            _registry.MarkExited(context.LaunchInstanceId);
        }

        Log($"GAME_EXIT account={context.Username} pid={context.ProcessId} code={exitCode} lifetimeSeconds={lifetime.TotalSeconds:F0} early={early}");
        Readable("launchlog.exited", context.Username);
        context.Process = null;
        process.Dispose();
        try
        {
            (early ? ClientExitedEarly : ClientExited)?.Invoke(context);
        }
        catch (Exception ex)
        {
            Log("GAME_EXIT handler failed errorType=" + ex.GetType().Name);
        }
    }

    private void Readable(string key, params object?[] args)
    {
        var provider = ReadableLogProvider;
        if (provider is null)
        {
            return;
        }

        try
        {
            Log(provider(key, args));
        }
        catch (Exception)
        {
            Log(key + " " + string.Join(" ", args));
        }
    }

    private void Log(string message)
    {
        LogFiles.Append(Path.Combine(_config.Paths.LogsPath, "client-process.log"), message);
    }
}
