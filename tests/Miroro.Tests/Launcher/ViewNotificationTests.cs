/*
 * Checks the Linux desktop notification with a fake notify-send placed first on PATH. The fake
 * records its arguments to a file and prints an id. The title and text must arrive after -p with
 * their quotes intact, and a log line must name the tool.
 */
using Miroro.Launcher.Services;
using Xunit;

namespace Miroro.Tests.Launcher;

/// <summary>Notification du systeme "mise a jour disponible" sous Linux (notify-send).</summary>
public class ViewNotificationTests
{
    [Fact]
    public void ShowRunsNotifySendWithTitleAndTextAndLogsIt()
    {
        // Off Linux the test returns without checking anything.
        if (!OperatingSystem.IsLinux())
        {
            return;
        }
        using var folder = new TestFolder();
        var args = folder.Path("args.txt");
        // Faux notify-send : note ses arguments et rend un numero de notification.
        var script = folder.Write("bin/notify-send", $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{args}'\necho 42\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var logs = new List<string>();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder.Path("bin") + System.IO.Path.PathSeparator + path);
        try
        {
            NotificationSysteme.Montrer("Miroro", "Update \"2.0\" available", logs.Add);
        }
        finally
        {
            // PATH is restored in finally so later tests see the real one.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // The tool may finish after Montrer returns, so the file is polled for up to ten seconds,
        // then given a short extra wait for the write to complete.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(args) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
        }
        Thread.Sleep(100);
        Assert.Equal(["-p", "Miroro", "Update \"2.0\" available"], File.ReadAllLines(args));
        Assert.Contains(logs, l => l.Contains("notify-send"));
        NotificationSysteme.Retirer();
    }
}
