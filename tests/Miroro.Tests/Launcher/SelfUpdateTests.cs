/*
 * Exercises the launcher self-update from end to end. A config points at a temporary folder and a
 * local CDN. The check downloads the announced launcher and verifies it against a signed manifest,
 * then builds the argument list for the separate updater, whose entry point swaps the file in
 * place. SignedCdn serves a manifest signed with a fresh P-256 key, its detached signature and two
 * content-addressed objects, so each test decides whether the served bytes match the announced
 * hash. FixedTargetUpdater stands in for the platform updaters so a check runs without starting a
 * process.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Miroro.Launcher.Services;
using Miroro.Launcher.Updater;
using Miroro.Update;
using Xunit;

namespace Miroro.Tests.Launcher;

/// <summary>Mise à jour du lanceur : version publiée, téléchargement contrôlé, passage à l'utilitaire.</summary>
public class SelfUpdateTests
{
    /// <summary>
    /// Every path the updater writes to (updates, logs, cache) sits inside the given folder, and
    /// only the logs directory is created up front. The public key is set only when one is given,
    /// so tests that never fetch a manifest keep the default. RetryCount is lowered to 1 so failure
    /// paths are not repeated.
    /// </summary>
    static LauncherConfig NewConfig(TestFolder dir, string baseUrl, string publicKey = "")
    {
        var config = new LauncherConfig();
        config.Paths.UpdatesPath = dir.Path("Launcher Updates");
        config.Paths.LogsPath = Directory.CreateDirectory(dir.Path("logs")).FullName;
        config.Paths.CachePath = dir.Path("cache");
        config.Cdn.ClientUpdateBaseUrl = baseUrl;
        if (publicKey.Length > 0) config.Cdn.ManifestPublicKey = publicKey;
        config.Update.RetryCount = 1;
        return config;
    }

    [Fact]
    public void HandOverArgumentsAreTheOnesTheUpdaterParses()
    {
        using var dir = new TestFolder();
        // Only argument building is exercised, so this unreachable base URL is never contacted.
        var config = NewConfig(dir, "http://127.0.0.1:1/");
        var updater = new WindowsLauncherSelfUpdater(config);
        var result = new LauncherSelfUpdateResult
        {
            UpdateRequired = true,
            TargetPath = dir.Path("Miroro Launcher", "Miroro Launcher.exe"),
            UpdatePath = dir.Path("Launcher Updates", "Miroro Launcher.exe.update"),
            BackupPath = dir.Path("Launcher Updates", "Miroro Launcher.previous.exe"),
            Sha256 = new string('a', 64)
        };

        // The produced arguments go through the updater's own parser, so a flag renamed on one
        // side but not the other fails here.
        var options = UpdateOptions.Parse(updater.BuildUpdaterArguments(result).ToArray());

        Assert.True(options.IsValid);
        // The hand-over carries this process's id, and no-relaunch must be off by default.
        Assert.Equal(Environment.ProcessId, options.ParentProcessId);
        Assert.Equal(result.TargetPath, options.TargetPath);
        Assert.Equal(result.UpdatePath, options.UpdatePath);
        Assert.Equal(result.BackupPath, options.BackupPath);
        // UpdatesDirectory comes from the config and LogPath from the updater itself, not from the
        // result.
        Assert.Equal(config.Paths.UpdatesPath, options.UpdatesDirectory);
        Assert.Equal(updater.LogPath, options.LogPath);
        Assert.Equal(result.Sha256, options.Sha256);
        Assert.False(options.NoRelaunch);
    }

    [Theory]
    [InlineData("1.2.1", "1.2.0", true)]
    [InlineData("1.10", "1.9.9.9", true)]
    [InlineData("2", "1.9", true)]
    [InlineData("1.2", "1.2.0.0", false)]
    [InlineData("1.2.0", "1.3", false)]
    [InlineData("", "1.0", false)]
    [InlineData("1.x", "1.0", false)]
    [InlineData("-2.0", "1.0", false)]
    [InlineData("2.0", "abc", false)]
    public void RemoteVersionIsNewerOnlyWhenItsNumbersAreHigher(string remote, string local, bool expected)
    {
        Assert.Equal(expected, LauncherSelfUpdaterBase.IsRemoteVersionNewer(remote, local));
    }

    [Fact]
    public async Task TheUpdaterSwapsInTheDownloadedLauncherWithTheProducedArguments()
    {
        using var dir = new TestFolder();
        var launcher = "MZ new launcher"u8.ToArray();
        // The announced and served bytes are the same, so the downloaded object matches the
        // manifest hash.
        using var cdn = new SignedCdn(launcher, launcher);
        var updater = new WindowsLauncherSelfUpdater(NewConfig(dir, cdn.BaseUrl, cdn.PublicKey));

        var result = await updater.CheckAndPrepareAsync();
        Assert.True(result.UpdateRequired);
        // Besides staging the launcher, the check fetched the updater utility into the updates
        // folder, byte-for-byte as served.
        Assert.Equal(SignedCdn.Updater, File.ReadAllBytes(dir.Path("Launcher Updates", "Miroro.Launcher.Updater.exe")));

        // Une copie tient lieu du lanceur en cours, et ce processus-ci ne se termine pas (--pid 0).
        var target = dir.Write("app/Miroro Launcher.exe", "MZ old launcher");
        result.TargetPath = target;
        var args = updater.BuildUpdaterArguments(result).ToArray();
        // The value sits right after the --pid flag, so it is overwritten in place and the order
        // of the produced arguments is kept.
        args[Array.IndexOf(args, "--pid") + 1] = "0";
        // Main is static and non-public, so it is found by reflection on the assembly that holds
        // UpdateOptions.
        var main = typeof(UpdateOptions).Assembly.GetType("Miroro.Launcher.Updater.Program")!
            .GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

        // --no-relaunch is appended so the swapped file is not started, and exit code 0 means
        // success. Afterwards the target holds the new bytes, the staged update file is gone and
        // the log records the replacement.
        Assert.Equal(0, (int)main.Invoke(null, [(string[])[.. args, "--no-relaunch"]])!);
        Assert.Equal(launcher, File.ReadAllBytes(target));
        Assert.False(File.Exists(result.UpdatePath));
        Assert.Contains("Replacement success", File.ReadAllText(updater.LogPath));
    }

    [Fact]
    public void MacScriptWaitsForTheLauncherThenSwapsTheBundleKeepingABackup()
    {
        using var dir = new TestFolder();
        var result = new LauncherSelfUpdateResult
        {
            TargetPath = "/Applications/Miroro Launcher.app",
            UpdatePath = dir.Path("Launcher Updates", "Miroro Launcher.app.zip.update"),
            BackupPath = dir.Path("Launcher Updates", "Miroro Launcher.previous.app")
        };

        // The staging path holds a single quote to check the shell quoting.
        var script = new MacLauncherSelfUpdater(NewConfig(dir, "http://127.0.0.1:1/"))
            .BuildApplyScript(result, "/u/staging/Joe's.app", "/u/staging").Split('\n');

        // The script polls kill -0 on this process's id every half second, so the bundle is moved
        // only once the launcher has exited.
        Assert.Equal("#!/bin/sh", script[0]);
        Assert.Equal("PID=" + Environment.ProcessId, script[1]);
        Assert.Equal("while kill -0 \"$PID\" 2>/dev/null; do sleep 0.5; done", script[2]);
        var backup = $"'{result.BackupPath}'";
        var target = "'/Applications/Miroro Launcher.app'";
        // Any stale backup is deleted before the current bundle is moved onto the backup path.
        Assert.Equal(4, Array.FindIndex(script, l => l == "rm -rf " + backup));
        Assert.StartsWith($"if mv {target} {backup} 2>>", script[5]);
        // Paths are single-quoted, and an embedded quote becomes '\'' so the shell still sees one
        // literal argument.
        Assert.StartsWith($"  if mv '/u/staging/Joe'\\''s.app' {target} 2>>", script[6]);
        // The quarantine attribute is removed recursively from the new bundle, and errors are
        // silenced.
        Assert.Equal("    xattr -dr com.apple.quarantine " + target + " 2>/dev/null", script[7]);
        // The rollback branch moves the backup back onto the target when installing the new bundle
        // fails.
        Assert.StartsWith($"    mv {backup} {target} 2>>", script[12]);
        // The script ends by removing the downloaded update and the staging folder, then opening
        // the target. The empty last element comes from the trailing newline.
        Assert.Equal(["rm -f " + $"'{result.UpdatePath}'", "rm -rf '/u/staging'", "open " + target, ""], script[^4..]);
    }

    [Fact]
    public async Task ACorruptDownloadLeavesTheRunningLauncherInPlace()
    {
        using var dir = new TestFolder();
        // The manifest announces the hash of one payload, but the object served under that hash
        // holds different bytes.
        using var cdn = new SignedCdn("MZ new launcher"u8.ToArray(), "MZ tampered bytes"u8.ToArray());
        var target = dir.Write("app/Miroro Launcher.exe", "MZ old launcher");
        var updater = new FixedTargetUpdater(NewConfig(dir, cdn.BaseUrl, cdn.PublicKey), target);

        var result = await updater.CheckAndPrepareAsync();

        // Obligatoire stays set while UpdateRequired is false. No staged file remains, the launch
        // call refuses, LaunchCore is never reached and the old launcher is untouched.
        Assert.True(result.Obligatoire);
        Assert.False(result.UpdateRequired);
        Assert.False(File.Exists(Path.Combine(dir.Path("Launcher Updates"), "launcher.update")));
        Assert.False(updater.LaunchExternalUpdater(result));
        Assert.False(updater.Launched);
        Assert.Equal("MZ old launcher", File.ReadAllText(target));
    }

    [Fact]
    public async Task DisabledSelfUpdateContactsNoServer()
    {
        using var dir = new TestFolder();
        // Port 1 on loopback has no server: any request would fail the check.
        var config = NewConfig(dir, "http://127.0.0.1:1/");
        // With self-update off, both flags come back false; a request to the dead port would have
        // failed the check instead.
        config.Update.EnableSelfUpdate = false;
        var updater = new FixedTargetUpdater(config, dir.Write("app/Miroro Launcher.exe", "MZ"));

        var result = await updater.CheckAndPrepareAsync();

        Assert.False(result.UpdateRequired);
        Assert.False(result.Obligatoire);
    }

    /// <summary>Sous-classe minimale : cible fixe, aucun processus démarré.</summary>
    sealed class FixedTargetUpdater(LauncherConfig config, string target) : LauncherSelfUpdaterBase(config, "win")
    {
        public bool Launched { get; private set; }
        /// <summary>
        /// The corrupt-download test checks for this staged file name under the updates folder.
        /// </summary>
        protected override string UpdateFileName => "launcher.update";
        /// <summary>
        /// Reports success without fetching, so only the launcher object is downloaded.
        /// </summary>
        protected override Task<bool> EnsureUpdaterAsync(ManifestLauncher launcher, CancellationToken cancellationToken) => Task.FromResult(true);
        /// <summary>
        /// Records the call and returns true, so Launched shows whether the base class ever got as
        /// far as starting an updater.
        /// </summary>
        protected override bool LaunchCore(LauncherSelfUpdateResult result) => Launched = true;
        protected override string? GetCurrentTargetPath() => target;
        protected override string GetUpdaterPath() => "";
        protected override string GetBackupPath() => target + ".previous";
        protected override void CleanupIncompleteUpdate() { }
    }

    /// <summary>
    /// CDN sur 127.0.0.1 : manifeste "win" signé annonçant le lanceur 99.0 (empreinte de
    /// <c>announced</c>) avec son utilitaire, et l'objet servi avec les octets <c>served</c>.
    /// </summary>
    sealed class SignedCdn : IDisposable
    {
        readonly HttpListener _listener = new();
        /// <summary>
        /// Maps request paths to response bodies; any other path gets a 404.
        /// </summary>
        readonly Dictionary<string, byte[]> _files = new();

        public string BaseUrl { get; }
        public string PublicKey { get; }
        public string Sha256 { get; }
        /// <summary>
        /// Static so that tests can compare the downloaded updater against it.
        /// </summary>
        public static readonly byte[] Updater = "MZ updater"u8.ToArray();

        public SignedCdn(byte[] announced, byte[] served)
        {
            // Each instance uses a fresh key: the public half goes into the config, the private
            // half signs the manifest, and the key is disposed when construction ends.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
            // The announced hash is both the manifest hash and the object name, so the served
            // object sits where that hash points, whatever bytes it holds.
            Sha256 = Hashing.ToHex(SHA256.HashData(announced));
            var updaterSha = Hashing.ToHex(SHA256.HashData(Updater));
            var manifest = new Manifest
            {
                Platform = "win",
                Version = 1,
                ChunkSize = 4096,
                Launcher = new ManifestLauncher
                {
                    Version = "99.0",
                    FileName = "Miroro Launcher.exe",
                    Size = announced.Length,
                    Sha256 = Sha256,
                    Object = Sha256,
                    Updater = new ManifestLauncherUpdater { Size = Updater.Length, Sha256 = updaterSha, Object = updaterSha }
                }
            };
            var bytes = manifest.ToJsonBytes();
            _files["/manifest.win.json"] = bytes;
            // The signature is stored as ASCII text next to the manifest, under the manifest path
            // plus .sig.
            _files["/manifest.win.json.sig"] = System.Text.Encoding.ASCII.GetBytes(
                ManifestSigning.Sign(bytes, Convert.ToBase64String(key.ExportPkcs8PrivateKey())));
            // Objects are stored as objects/ followed by the first two hex characters, then the
            // full hash.
            _files[$"/objects/{Sha256[..2]}/{Sha256}"] = served;
            _files[$"/objects/{updaterSha[..2]}/{updaterSha}"] = Updater;

            // Binding port 0 makes the OS hand out a free port, and the probe is stopped at once
            // so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // Requests are served in the background, and the task is discarded.
            _ = ServeAsync();
        }

        async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Disposing the response sends it, whether it carries a body or only the 404
                // status.
                using var response = context.Response;
                if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body);
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
        }

        public void Dispose() => _listener.Close();
    }
}
