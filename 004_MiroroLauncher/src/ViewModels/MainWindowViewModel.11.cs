using Avalonia.Media;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Miroro.Launcher.ViewModels;

public partial class MainWindowViewModel
{
    private static readonly Avalonia.Media.Imaging.Bitmap FrenchFlag = LoadFlag("avares://Miroro%20Launcher/Assets/Flags/fr.png");

    private static readonly Avalonia.Media.Imaging.Bitmap EnglishFlag = LoadFlag("avares://Miroro%20Launcher/Assets/Flags/gb.png");

    private static readonly Avalonia.Media.Imaging.Bitmap SpanishFlag = LoadFlag("avares://Miroro%20Launcher/Assets/Flags/es.png");
    private static readonly IBrush WorldOnlineBrush = new SolidColorBrush(Color.Parse("#A9CF3B"));

    private static readonly IBrush WorldStartingBrush = new SolidColorBrush(Color.Parse("#E8B33A"));

    private static readonly IBrush WorldOfflineBrush = new SolidColorBrush(Color.Parse("#E0604C"));

    private async Task RefreshLauncherManifestLoopAsync()
    {
        while (true)
        {
            // The wait comes first, so the first refresh runs ten minutes after the loop starts.
            await Task.Delay(TimeSpan.FromMinutes(10));
            await RefreshLauncherManifestAsync();
        }
    }

    private async Task PollWorldStatusLoopAsync()
    {
        while (true)
        {
            try
            {
                var status = await _worldStatusService.ReadAsync(CancellationToken.None);
                // Notify only on a change, so the three derived properties refresh once per
                // transition, not every poll.
                if (status != _worldStatus)
                {
                    _logs.Launcher($"WORLD status {_worldStatus} -> {status}");
                    _worldStatus = status;
                    OnPropertyChanged(nameof(WorldStatusText));
                    OnPropertyChanged(nameof(HasWorldStatus));
                    OnPropertyChanged(nameof(WorldStatusBrush));
                }
            }
            catch (Exception exception)
            {
                // A failed read keeps the previous status.
                _logs.Launcher($"WORLD status read failed errorType={exception.GetType().Name}");
            }

            // Runs after both success and failure, so a failed read is retried and reads start at
            // least five seconds apart.
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
    }
}

public sealed class DebitEchantillon
{
    public double HauteurTelechargement { get; init; }
}
