using System;

namespace Miroro.Launcher.Services;

public static class LauncherSelfUpdaterFactory
{
    /// <summary>
    /// macOS reads the "mac" manifest and swaps its bundle by script. Every other system reads the
    /// "win" manifest (Manifest.PlatformOfCurrentMachine) and takes the Windows path; off Windows
    /// that path stops at the hand-over, because the published updater is a Windows program.
    /// </summary>
    public static ILauncherSelfUpdater Create(LauncherConfig config)
        => OperatingSystem.IsMacOS() ? new MacLauncherSelfUpdater(config) : new WindowsLauncherSelfUpdater(config);
}
