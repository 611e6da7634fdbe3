using System;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Miroro.Launcher.Views;
/// <summary>
/// Small notification window placed near the notification area.
/// Clicking it restores the launcher.
/// </summary>
internal sealed class TrayNotificationWindow : Window
{
    public event Action? RestoreRequested;

    // Duree d'affichage avant la fermeture automatique.
    private static readonly TimeSpan AutoCloseDelay = TimeSpan.FromSeconds(8);

    public TrayNotificationWindow(string title, string message)
    {
        // Taille fixe : PositionNearNotificationArea lit Width et Height.
        Width = 300;
        Height = 110;
        Title = title;
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = new SolidColorBrush(Color.Parse("#10151D"));
        Content = new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#A9CF3B")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Child = new StackPanel
            {
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White },
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#C9D2DC")) }
                }
            }
        };

        var autoClose = new AutoCloseState
        {
            timer = new DispatcherTimer { Interval = AutoCloseDelay },
            owner = this
        };
        autoClose.timer.Tick += autoClose.OnTimerTick;
        Opened += OnOpened;
        Opened += (_, _) => autoClose.timer.Start();
        // Une fenetre fermee par un clic ne doit plus recevoir de tic.
        Closed += (_, _) => autoClose.timer.Stop();
        PointerPressed += OnPointerPressed;
    }

    private void PositionNearNotificationArea()
    {
        // Sans ecran principal declare (certains serveurs X), l'ecran de la fenetre sert.
        var ecran = Screens.Primary ?? Screens.ScreenFromWindow(this);
        var workingArea = ecran?.WorkingArea;
        if (workingArea is null) return;
        // Keeps an 18 px margin from the working area's bottom-right corner; right 1920 and width
        // 300 give x 1602.
        // Width et Height sont en pixels independants, la zone de travail en pixels physiques.
        var scaling = ecran!.Scaling;
        Position = new Avalonia.PixelPoint(workingArea.Value.Right - (int)(Width * scaling) - 18, workingArea.Value.Bottom - (int)(Height * scaling) - 18);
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
