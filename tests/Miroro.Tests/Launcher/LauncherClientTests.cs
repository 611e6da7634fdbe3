/*
 * Runs the launcher view-model end to end against a CDN folder filled by the harness. The tests
 * cover install, delta update, repair and cache clearing, resumption after a cancel, a foreign
 * signing key, a missing object, a locked file, maintenance from the manifest and the client
 * language file. Expected texts come from the French table. Several tests preinstall the client
 * with the same ClientUpdateService the launcher uses, before any view-model exists.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using Avalonia.Headless.XUnit;
using Miroro.Launcher.Services;
using Miroro.Launcher.ViewModels;
using Miroro.Update;

namespace Miroro.Tests.Launcher;

/// <summary>The client jobs of the launcher (install, update, repair, cancel, errors) against the stand-in CDN.</summary>
[Collection("launcher")]
public class LauncherClientTests
{
    static readonly LauncherLocalizationService Texts = new();
    /// <summary>
    /// The assertions assume the view-model shows French, so expected texts are looked up in the fr
    /// table.
    /// </summary>
    internal static string T(string key) => Texts.Translate("fr", key);

    internal static async Task<MainWindowViewModel> SignedInAsync(LauncherHarness harness)
    {
        var vm = harness.NewViewModel();
        vm.Username = "joueur";
        vm.Password = "motdepasse";
        await vm.LoginCommand.ExecuteAsync(null);
        // The command finishing is not enough; the helper waits until the main screen is actually
        // shown.
        await LauncherHarness.Until(() => vm.IsMainScreenVisible, "main screen");
        return vm;
    }

    /// <summary>Installs the published client as the launcher's update service does, before a view-model starts.</summary>
    internal static async Task InstallAsync()
    {
        using var service = new ClientUpdateService(LauncherConfig.Load());
        await service.InstallOrUpdateAsync();
    }

    /// <summary>A file of 4 MiB chunks (the publisher's chunk size), one per fill character.</summary>
    static string Chunks(string fills) => string.Concat(fills.Select(c => new string(c, 4 << 20)));

    /// <summary>
    /// Tests read this log to see download retries and the planned transfer sizes.
    /// </summary>
    static string UpdateLog(LauncherHarness harness) => File.ReadAllText(harness.Dir.Path("install", "logs", "update.log"));

    /// <summary>
    /// Publishes a new version. The stand-in's ETag comes from the file's date (to the second) and
    /// length, so the new manifest is dated later than the one the launcher has cached.
    /// </summary>
    static async Task RepublishAsync(LauncherHarness harness, int version, IDictionary<string, string>? files, params string[] options)
    {
        await harness.PublishAsync(version, files, options);
        // Dating the manifest a few minutes ahead (two minutes for version 2) keeps its ETag
        // different from the cached one, even when both publishes fall within the same second.
        File.SetLastWriteTimeUtc(Path.Combine(harness.Cdn, "manifest.win.json"), DateTime.UtcNow.AddMinutes(version));
    }

    static async Task RunPrimaryAsync(MainWindowViewModel vm, string expected)
    {
        // Waits for the expected label on an enabled button, runs the action, then waits for the
        // busy flag to drop, so callers assert on a finished operation.
        await LauncherHarness.Until(() => vm.PrimaryActionText == T(expected) && vm.IsPrimaryActionEnabled, expected + " offered");
        await vm.ExecutePrimaryActionCommand.ExecuteAsync(null);
        await LauncherHarness.Until(() => !vm.IsUpdateBusy, "operation finished");
    }

    [AvaloniaFact]
    public async Task InstallsTheClientFromThePrimaryButtonWithProgressAndTransferDetails()
    {
        await using var harness = await LauncherHarness.StartAsync();
        var vm = await SignedInAsync(harness);
        var stages = new HashSet<string>();
        var transfer = false;
        // Records every stage text shown, and whether progress moved while transfer details were
        // visible, since both pass by before the install ends.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.CurrentOperationText)) stages.Add(vm.CurrentOperationText);
            if (e.PropertyName == nameof(vm.Progress) && vm.HasTransfer) transfer = true;
        };

        await RunPrimaryAsync(vm, "primary.install");

        Assert.Equal(T("primary.play"), vm.PrimaryActionText);
        Assert.Contains(T("update.stage.download"), stages);
        Assert.True(transfer);
        Assert.Equal(100, vm.Progress);
        Assert.True(File.Exists(Path.Combine(harness.ClientFolder, "miroro-install.json")));
        // version.info holds the installed version, 1 for the client published at harness start.
        Assert.Equal("1", File.ReadAllText(harness.Dir.Path("install", "Client", "version.info")).Trim());
        Assert.Equal(File.ReadAllBytes(Path.Combine(LauncherHarness.RepoRoot, "stubs", "sample-client", "Mods", "MiroroMod.dll")),
            File.ReadAllBytes(Path.Combine(harness.ClientFolder, "Mods", "MiroroMod.dll")));
    }

    [AvaloniaFact]
    public async Task OffersAPublishedUpdateAndDownloadsOnlyTheChangedChunk()
    {
        // Version 1 is published by the test itself, with a custom file whose chunks are known.
        await using var harness = await LauncherHarness.StartAsync(0);
        await harness.PublishAsync(1, new Dictionary<string, string> { ["Data/big.dat"] = Chunks("abc") });
        await InstallAsync();
        // Chunks("abc") is three 4 MiB chunks, and "abz" changes only the last one. The update
        // should therefore download 4 MiB and reuse 8 MiB, as the log check below expects.
        await RepublishAsync(harness, 2, new Dictionary<string, string> { ["Data/big.dat"] = Chunks("abz") });
        var vm = await SignedInAsync(harness);

        await RunPrimaryAsync(vm, "primary.update");

        Assert.Equal(T("primary.play"), vm.PrimaryActionText);
        Assert.Equal("2", File.ReadAllText(harness.Dir.Path("install", "Client", "version.info")).Trim());
        Assert.Contains($"download={ClientInstaller.FormatBytes(4 << 20)} reuse={ClientInstaller.FormatBytes(8 << 20)}", UpdateLog(harness));
        // The update notification is checked through launcher.log rather than through the
        // view-model.
        Assert.Contains(T("notification.updateAvailable"), File.ReadAllText(harness.Dir.Path("install", "logs", "launcher.log")));
    }

    [AvaloniaFact]
    public async Task RepairRebuildsDamagedDeletedAndModFilesAndClearCacheEmptiesTheGameAppData()
    {
        await using var harness = await LauncherHarness.StartAsync();
        await InstallAsync();
        // Three kinds of damage: a rewritten data file, a deleted loader file and a rewritten mod.
        // Each must come back byte for byte from the sample client.
        File.WriteAllText(Path.Combine(harness.ClientFolder, "Data", "world.dat"), "damaged");
        File.Delete(Path.Combine(harness.ClientFolder, "MelonLoader", "MelonLoader.dll"));
        File.WriteAllText(Path.Combine(harness.ClientFolder, "Mods", "MiroroMod.dll"), "damaged");
        var vm = await SignedInAsync(harness);

        await LauncherHarness.Until(() => vm.RepairClientCommand.CanExecute(null), "repair available");
        await vm.RepairClientCommand.ExecuteAsync(null);

        await LauncherHarness.Until(() => vm.UpdateDetails == T("update.repair.done"), "repair done");
        foreach (var file in new[] { "Data/world.dat", "MelonLoader/MelonLoader.dll", "Mods/MiroroMod.dll" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(LauncherHarness.RepoRoot, "stubs", "sample-client", file)),
                File.ReadAllBytes(Path.Combine(harness.ClientFolder, file)));

        if (OperatingSystem.IsWindows()) return; // the game's AppData is redirected below through XDG_CONFIG_HOME only
        var appData = harness.Dir.Path("appdata");
        Directory.CreateDirectory(Path.Combine(appData, "Dofus"));
        Directory.CreateDirectory(Path.Combine(appData, "Other"));
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The variable is restored in finally, so later tests in the collection do not inherit the
        // redirect.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        try { await vm.ClearClientCacheCommand.ExecuteAsync(null); }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved); }

        Assert.Equal(T("settings.clearCache.success"), vm.Status);
        // Only the game's own folder under the redirected config directory is removed; its sibling
        // must survive.
        Assert.False(Directory.Exists(Path.Combine(appData, "Dofus")));
        Assert.True(Directory.Exists(Path.Combine(appData, "Other")));
    }

    [AvaloniaFact]
    public async Task AnInstallCancelledHalfwayIsResumedByTheNextRun()
    {
        await using var harness = await LauncherHarness.StartAsync();
        // The CDN serves only the first half of the client's pack: the rest of the download retries until cancelled.
        var pack = new DirectoryInfo(Path.Combine(harness.Cdn, "objects")).EnumerateFiles("*", SearchOption.AllDirectories).MaxBy(f => f.Length)!.FullName;
        var bytes = File.ReadAllBytes(pack);
        File.WriteAllBytes(pack, bytes[..(bytes.Length / 2)]);
        var vm = await SignedInAsync(harness);
        await LauncherHarness.Until(() => vm.PrimaryActionText == T("primary.install") && vm.IsPrimaryActionEnabled, "install offered");

        var install = vm.ExecutePrimaryActionCommand.ExecuteAsync(null);
        // Waits for the retry message that DownloadToFileAsync logs, proving the install is
        // mid-download when it is cancelled.
        await LauncherHarness.Until(() => UpdateLog(harness).Contains("Nouvel essai"), "a download retry");
        vm.CancelUpdateCommand.Execute(null);
        await install;

        Assert.Equal(T("update.cancelled"), vm.UpdateStatus);
        // The install state in the client folder stays marked in progress, and the next run
        // resumes from it.
        Assert.True(InstallState.TryLoad(harness.ClientFolder)!.InProgress);
        // Restoring the full pack lets the same view-model finish the install.
        File.WriteAllBytes(pack, bytes);
        await RunPrimaryAsync(vm, "primary.install");
        Assert.Equal(T("primary.play"), vm.PrimaryActionText);
        // Only the last plan line in update.log is checked, because that line belongs to the
        // resumed run.
        Assert.DoesNotContain(" trusted=0 ", UpdateLog(harness).Split('\n').Last(line => line.Contains("INSTALL/UPDATE plan")));
    }

    [AvaloniaFact]
    public async Task AManifestSignedWithAnotherKeyIsRefused()
    {
        await using var harness = await LauncherHarness.StartAsync();
        await InstallAsync();
        // A fresh P-256 key unrelated to the publisher's, exported as base64 PKCS#8 for the --key
        // publish option.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = harness.Dir.Write("other.key", Convert.ToBase64String(other.ExportPkcs8PrivateKey()));
        await RepublishAsync(harness, 2, null, "--key", key);
        var vm = await SignedInAsync(harness);

        // Repair fetches the newly signed manifest. Its signature is refused, and version.info
        // staying at 1 shows nothing was installed from it.
        await vm.RepairClientCommand.ExecuteAsync(null);

        Assert.Equal(T("update.error.ManifestSignatureInvalid"), vm.UpdateStatus);
        await LauncherHarness.Until(() => vm.IsErrorPanelOpen, "error panel");
        Assert.Equal("1", File.ReadAllText(harness.Dir.Path("install", "Client", "version.info")).Trim());
    }

    [AvaloniaFact]
    public async Task AMissingObjectOnTheServerIsReported()
    {
        await using var harness = await LauncherHarness.StartAsync();
        // With the objects folder gone, the install ends with ObjectUnavailable, the kind
        // DownloadOnceAsync gives a 404 and never retries.
        Directory.Delete(Path.Combine(harness.Cdn, "objects"), true);
        var vm = await SignedInAsync(harness);

        await RunPrimaryAsync(vm, "primary.install");

        Assert.Equal(T("update.error.ObjectUnavailable"), vm.UpdateStatus);
        await LauncherHarness.Until(() => vm.IsErrorPanelOpen, "error panel");
        Assert.Equal(T("update.error.ObjectUnavailable"), vm.ErrorPanelText);
    }

    [AvaloniaFact]
    public async Task ALockedGameFileOpensTheBlockedFilesPanel()
    {
        await using var harness = await LauncherHarness.StartAsync();
        await InstallAsync();
        var mod = Path.Combine(harness.ClientFolder, "Mods", "MiroroMod.dll");
        // Changing the mod means repair must rewrite it.
        File.AppendAllText(mod, "changed");
        var vm = await SignedInAsync(harness);

        // The exclusive handle is held for the whole repair, so the rewrite cannot open the file.
        using (File.Open(mod, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await vm.RepairClientCommand.ExecuteAsync(null);

        Assert.Equal(T("update.error.FileLocked"), vm.UpdateStatus);
        await LauncherHarness.Until(() => vm.IsErrorPanelOpen, "blocked-files panel");
        Assert.Contains(string.Format(T("error.antivirusSteps"), harness.ClientFolder), vm.ErrorPanelText);
        Assert.Contains("Mods/MiroroMod.dll", vm.ErrorPanelText);
    }

    [AvaloniaFact]
    public async Task MaintenanceAndLinksComeFromTheManifestAndMaintenanceBlocksSignIn()
    {
        await using var harness = await LauncherHarness.StartAsync(0);
        // The maintenance text and links are passed as publish options and must reach the
        // view-model through the manifest alone.
        await harness.PublishAsync(1, null, "--maintenance", "Maintenance du mardi", "--discord", "https://discord.example/miroro",
            "--website", "https://site.example/miroro");
        var vm = harness.NewViewModel();

        await LauncherHarness.Until(() => vm.IsMaintenance, "maintenance from the manifest");

        Assert.Equal("Maintenance du mardi", vm.MaintenanceMessage);
        Assert.Equal("https://discord.example/miroro", vm.DiscordUrl);
        Assert.Equal("https://site.example/miroro", vm.WebsiteUrl);
        vm.Username = "joueur";
        vm.Password = "motdepasse";
        // Sign-in is attempted during maintenance; it is refused and the maintenance message
        // becomes the status.
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.False(vm.IsMainScreenVisible);
        Assert.Equal("Maintenance du mardi", vm.Status);
    }

    [AvaloniaFact]
    public async Task TheLauncherLanguageIsWrittenIntoTheClientLanguageFile()
    {
        await using var harness = await LauncherHarness.StartAsync();
        await InstallAsync();
        var vm = harness.NewViewModel();

        // Choosing Spanish rewrites config-lang-fr.xml: the file keeps its fr name while its
        // entries switch to es and esES.
        vm.SelectLauncherLanguageCommand.Execute("es");

        var entries = XDocument.Load(Path.Combine(harness.ClientFolder, "config-lang-fr.xml")).Root!.Elements("entry")
            .ToDictionary(e => (string)e.Attribute("key")!, e => e.Value);
        Assert.Equal("es", entries["lang.current"]);
        Assert.Equal("esES", entries["binds.current"]);
    }
}
