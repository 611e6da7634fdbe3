using Miroro.Update;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace Miroro.Launcher.Views;
/// <summary>
/// Small notification window placed near the notification area.
/// Clicking it restores the launcher.
/// </summary>
internal sealed class TrayNotificationWindow : Window
{
    public event Action? RestoreRequested;
    private void PositionNearNotificationArea()
    {
        var screen = Screens.Primary?.WorkingArea;
        if (screen is null) return;
        // Keeps an 18 px margin from the working area's bottom-right corner; right 1920 and width
        // 300 give x 1602.
        Position = new Avalonia.PixelPoint(screen.Value.Right - (int)Width - 18, screen.Value.Bottom - (int)Height - 18);
    }
    private void OnPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        RestoreRequested?.Invoke();
        // Restore is raised before Close, while the window is still open.
        Close();
        e.Handled = true;
    }
    private void OnOpened(object? sender, EventArgs e)
    {
        PositionNearNotificationArea();
    }
    private sealed class AutoCloseState
    {
        public DispatcherTimer timer = null!;
        public TrayNotificationWindow owner = null!;
        internal void OnTimerTick(object? sender, EventArgs e)
        {
            // Stopping first keeps a later tick from closing the window again.
            timer.Stop();
            owner.Close();
        }
    }
}
