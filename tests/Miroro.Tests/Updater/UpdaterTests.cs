/*
 * Drives the launcher's updater through its non-public static Program.Main, reached by reflection,
 * with arguments that Prepare builds over a temporary folder. Exit code 0 means the update was
 * swapped in. Exit code 1 means it was refused and the target was left as it was. Exit code 2
 * means required arguments were missing.
 */
using System.Reflection;
using System.Security.Cryptography;
using Miroro.Launcher.Updater;

namespace Miroro.Tests.Updater;

public class UpdaterTests
{
    static int RunUpdater(params string[] args)
    {
        // Main is not public, so it is looked up by name on the assembly that defines
        // UpdateOptions.
        var main = typeof(UpdateOptions).Assembly.GetType("Miroro.Launcher.Updater.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        return (int)main.Invoke(null, [args])!;
    }

    /// <summary>
    /// The expected hash defaults to the update file's SHA-256 as uppercase hex. A non-empty
    /// sha256Override replaces it to force a mismatch.
    /// </summary>
    static (string[] Args, string Target, string Update, string Backup) Prepare(TestFolder dir, string sha256Override = "")
    {
        var target = dir.Write("app/Miroro-Launcher.exe", "MZ-old");
        var update = dir.Write("updates/Miroro-Launcher.exe.update", "MZ-new");
        var sha = sha256Override.Length > 0 ? sha256Override : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(update)));
        var backup = dir.Path("updates", "Miroro-Launcher.exe.backup");
        string[] args = ["--pid", "0", "--target", target, "--update", update, "--backup", backup,
            "--updates-dir", dir.Path("updates"), "--log", dir.Path("updates", "updater.log"), "--sha256", sha, "--no-relaunch"];
        return (args, target, update, backup);
    }

    [Fact]
    public void SwapsTheCheckedFileIn()
    {
        using var dir = new TestFolder();
        var (args, target, update, _) = Prepare(dir);

        Assert.Equal(0, RunUpdater(args));
        Assert.Equal("MZ-new", File.ReadAllText(target));
        Assert.Contains("Update file hash verified", File.ReadAllText(dir.Path("updates", "updater.log")));
        // A successful swap must also log the hash check and remove the update file.
        Assert.False(File.Exists(update));
    }

    [Fact]
    public void WrongHashLeavesTheTargetUntouched()
    {
        using var dir = new TestFolder();
        var (args, target, _, _) = Prepare(dir, new string('0', 64));

        Assert.Equal(1, RunUpdater(args));
        Assert.Equal("MZ-old", File.ReadAllText(target));
    }

    [Fact]
    public void RefusesAnUpdateWithoutTheExecutableHeader()
    {
        using var dir = new TestFolder();
        var (args, target, update, _) = Prepare(dir);
        File.WriteAllText(update, "ELF-new");
        // The hash is recomputed for the new content, so only the changed header can cause the
        // refusal.
        args[Array.IndexOf(args, "--sha256") + 1] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(update)));

        Assert.Equal(1, RunUpdater(args));
        Assert.Equal("MZ-old", File.ReadAllText(target));
    }

    [Fact]
    public void MissingRequiredArgumentExitsWithTwo()
    {
        Assert.Equal(2, RunUpdater("--target", "x", "--update", "y", "--backup", "z", "--updates-dir", "d"));
    }

    [Fact]
    public void ParsesFirstMatchCaseInsensitiveAndFallsBackOnBadNumbers()
    {
        // The first occurrence wins and flags match without case. A non-numeric pid falls back to
        // 0, a negative wait to 60000, the hash is trimmed, and a trailing flag with no value
        // yields an empty string, which leaves the options invalid.
        var options = UpdateOptions.Parse(["--TARGET", "a", "--target", "b", "--pid", "x", "--wait-ms", "-5", "--sha256", " ab ", "--log"]);

        Assert.Equal("a", options.TargetPath);
        Assert.Equal(0, options.ParentProcessId);
        Assert.Equal(60_000, options.WaitMilliseconds);
        Assert.Equal("ab", options.Sha256);
        Assert.Equal("", options.LogPath);
        Assert.False(options.IsValid);
    }
}
