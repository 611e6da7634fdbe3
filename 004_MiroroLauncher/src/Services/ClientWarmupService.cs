using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Miroro.Launcher.Services;

/// <summary>
/// Lit les fichiers du jeu en arrière-plan pour les mettre dans le cache disque du système : le
/// premier lancement après le démarrage du PC est plus court. Sans effet sur le launcher : les
/// erreurs sont seulement journalisées. Restart annule la lecture en cours (par exemple après une
/// mise à jour) et en relance une.
/// </summary>
public sealed class ClientWarmupService
{
    /// <summary>Plafond lu par passe, pour ne pas chasser tout le cache sur une petite machine.</summary>
    private const long ByteBudget = 1L * 1024 * 1024 * 1024;
    private const int BufferSize = 1024 * 1024;

    private readonly LauncherLogService _logs;
    private readonly object _gate = new();
    private CancellationTokenSource? _current;

    public ClientWarmupService(LauncherLogService logs)
    {
        _logs = logs;
    }

    /// <summary>Démarre une passe, sauf si une passe tourne déjà.</summary>
    public void Start(string clientDir)
    {
        lock (_gate)
        {
            if (_current is not null)
            {
                return;
            }

            Launch(clientDir);
        }
    }

    /// <summary>Annule la passe en cours éventuelle et en démarre une nouvelle.</summary>
    public void Restart(string clientDir)
    {
        lock (_gate)
        {
            _current?.Cancel();
            _current = null;
            Launch(clientDir);
        }
    }

    private void Launch(string clientDir)
    {
        var cts = new CancellationTokenSource();
        _current = cts;
        _ = Task.Run(() => Warm(clientDir, cts.Token)).ContinueWith(_ =>
        {
            lock (_gate)
            {
                if (ReferenceEquals(_current, cts))
                {
                    _current = null;
                }
            }

            cts.Dispose();
        }, TaskScheduler.Default);
    }

    private void Warm(string clientDir, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(clientDir) || !Directory.Exists(clientDir))
        {
            return;
        }

        var watch = Stopwatch.StartNew();
        long bytes = 0;
        var files = 0;
        try
        {
            // Les binaires d'abord (chargés en premier au lancement), puis le reste par taille
            // croissante : beaucoup de petits fichiers de données dans le budget.
            var ordered = new DirectoryInfo(clientDir)
                .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .OrderBy(f => IsBinary(f.Name) ? 0 : 1)
                .ThenBy(f => f.Length);

            var buffer = new byte[BufferSize];
            foreach (var file in ordered)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (bytes + file.Length > ByteBudget)
                {
                    continue;
                }

                try
                {
                    using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete, BufferSize, FileOptions.SequentialScan);
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        bytes += read;
                    }

                    files++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Fichier verrouillé ou disparu : on passe au suivant.
                }
            }

            _logs.Launcher($"WARMUP done files={files} bytes={bytes} ms={watch.ElapsedMilliseconds}");
        }
        catch (OperationCanceledException)
        {
            _logs.Launcher($"WARMUP cancelled files={files} bytes={bytes}");
        }
        catch (Exception ex)
        {
            _logs.Launcher("WARMUP failed " + ex.GetType().Name);
        }
    }

    private static bool IsBinary(string name)
    {
        var extension = Path.GetExtension(name);
        return extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".dll", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".dylib", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".so", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".dat", StringComparison.OrdinalIgnoreCase);
    }
}
