/*
 * Starts the Avalonia desktop app with platform detection and with Avalonia's logs sent to Trace.
 */
using System;
using Avalonia;

namespace Miroro.Launcher;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    // Also used by the Avalonia previewer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
