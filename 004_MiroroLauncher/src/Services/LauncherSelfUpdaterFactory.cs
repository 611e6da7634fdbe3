using System;
using System.Threading.Tasks;

namespace Miroro.Launcher.Services;

public static class LauncherSelfUpdaterFactory
{
    /// <summary>
    /// The manifest publishes a launcher only for "win" and "mac"; the Windows updater accepts
    /// only Windows executables. Any other system gets an updater that never offers an update.
    /// </summary>
    public static ILauncherSelfUpdater Create(LauncherConfig config)
    {
        if (OperatingSystem.IsMacOS())
        {
            return new MacLauncherSelfUpdater(config);
        }

        if (OperatingSystem.IsWindows())
        {
            return new WindowsLauncherSelfUpdater(config);
        }

        return new NoLauncherSelfUpdater();
    }

    private sealed class NoLauncherSelfUpdater : ILauncherSelfUpdater
    {
        public Task<LauncherSelfUpdateResult> CheckAndPrepareAsync() => Task.FromResult(new LauncherSelfUpdateResult());

        public bool LaunchExternalUpdater(LauncherSelfUpdateResult result) => false;
    }
}
