/*
 * These tests drive the settings panel's texture-resolution rows against the HD pack files the
 * harness copies into the CDN. The first test starts a 2x download, checks that closing is refused
 * while it runs, and cancels it. It then retries to completion, compares the installed bytes with
 * the served ones, and switches back to 1x. The second test replaces the pack manifest with a
 * signed one listing one file of 2^50 bytes and expects the install to be refused with the missing
 * space in gigabytes. InstallAsync and T come from LauncherClientTests through the static import.
 */
using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Miroro.Update;
using static Miroro.Tests.Launcher.LauncherClientTests;

namespace Miroro.Tests.Launcher;

/// <summary>The HD texture packs of the settings panel against the stand-in's pack-hd folder (stubs/pack-hd).</summary>
[Collection("launcher")]
public class LauncherHdPackTests
{
    /// <summary>
    /// Relative folder inside the client where each resolution's textures sit under a subfolder
    /// named by its id.
    /// </summary>
    const string Textures = "Dofus_Data/StreamingAssets/Content/Map/Textures/";

    [AvaloniaFact]
    public async Task InstallsCancelsAndSwitchesTexturePacksFromTheSettingsPanel()
    {
        await using var harness = await LauncherHarness.StartAsync();
        await InstallAsync();
        var served = new DirectoryInfo(Path.Combine(LauncherHarness.RepoRoot, "stubs", "pack-hd", Textures, "2x")).GetFiles();
        var vm = harness.NewViewModel();
        var hd = vm.TextureResolutions.Single(row => row.Id == "2x");
        // Expected size text: the total served bytes divided by 2^30, shown with one decimal; for
        // example, 536870912 bytes gives 0.5.
        var size = string.Format(T("settings.textures.size"), (served.Sum(f => f.Length) / 1073741824d).ToString("0.0"));
        // The label gains the size and the missing state only after the launcher has read the pack
        // data in the background, so the test polls for it.
        await LauncherHarness.Until(() => hd.Label.Contains(size + " · " + T("settings.textures.state.missing")), "the server's 2x size");
        vm.OpenSettingsPanelCommand.Execute(null);

        // Selecting the row starts the download at once, so the busy flag is already true without
        // waiting.
        vm.SelectedTextureResolution = hd;
        Assert.True(vm.IsHdModeBusy);
        // Close is ignored while a texture download runs, so the panel stays open.
        vm.CloseOverlayCommand.Execute(null);
        Assert.True(vm.IsSettingsPanelOpen);
        Assert.True(vm.RefuseCloseDuringTextureDownload());
        vm.CancelTextureDownloadCommand.Execute(null);
        await LauncherHarness.Until(() => !vm.IsHdModeBusy, "cancelled");
        Assert.Equal(T("settings.textures.paused"), vm.HdModeStatusText);
        // After cancelling, the active setting stays at 1x.
        Assert.Equal("1x", vm.TextureResolutionSetting);

        // Selecting 2x again finishes the download; the setting becomes 2x only once all files are
        // installed, with progress at 100.
        vm.SelectedTextureResolution = vm.TextureResolutions.Single(row => row.Id == "2x");
        await LauncherHarness.Until(() => vm.TextureResolutionSetting == "2x", "2x installed");
        Assert.Equal(100, vm.HdModeProgress);
        foreach (var file in served)
            Assert.Equal(File.ReadAllBytes(file.FullName), File.ReadAllBytes(Path.Combine(harness.ClientFolder, Textures, "2x", file.Name)));

        // Switching back to an installed resolution is immediate, so the setting and status are
        // checked without waiting.
        vm.SelectedTextureResolution = vm.TextureResolutions.Single(row => row.Id == "1x");
        Assert.Equal("1x", vm.TextureResolutionSetting);
        Assert.Equal(string.Format(T("settings.textures.switched"), T("settings.textures.name.1x")), vm.HdModeStatusText);
    }

    [AvaloniaFact]
    public async Task APackLargerThanTheFreeSpaceShowsHowMuchIsMissing()
    {
        await using var harness = await LauncherHarness.StartAsync();
        await InstallAsync();
        // 2^50 bytes, far more than any disk holds, so the free-space check must refuse before
        // downloading.
        const long petabyte = 1L << 50;
        var manifest = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            version = "2",
            packs = new[] { new { id = "4x", files = new[] { new { path = Textures + "4x/huge.bin", size = petabyte, sha256 = new string('0', 64) } } } }
        }));
        // Manifest and signature are written over the copied pack files; the signature uses the
        // test private key, so the launcher accepts the manifest and reaches the space check.
        File.WriteAllBytes(Path.Combine(harness.Cdn, "pack-hd", "pack-hd.json"), manifest);
        File.WriteAllText(Path.Combine(harness.Cdn, "pack-hd", "pack-hd.json.sig"), ManifestSigning.Sign(manifest,
            File.ReadAllText(Path.Combine(LauncherHarness.RepoRoot, "stubs", "keys", "test-manifest.private.key"))));
        var vm = harness.NewViewModel();

        vm.SelectedTextureResolution = vm.TextureResolutions.Single(row => row.Id == "4x");
        await LauncherHarness.Until(() => !vm.IsHdModeBusy, "install refused");

        var text = T("settings.textures.diskFullNeed");
        // Only the text before the {0} placeholder is compared; the number at the same offset in
        // the status is then read as its first word. With 2^50 bytes the shortfall is at most 2^50
        // / 2^30 = 1048576 gigabytes, and the lower bound of one million leaves room for the free
        // space subtracted from it.
        Assert.StartsWith(text[..text.IndexOf("{0}")], vm.HdModeStatusText);
        var gigabytes = vm.HdModeStatusText[text.IndexOf("{0}")..].Split(' ')[0];
        Assert.InRange(double.Parse(gigabytes), 1_000_000, petabyte >> 30);
        Assert.Equal("1x", vm.TextureResolutionSetting);
    }
}
