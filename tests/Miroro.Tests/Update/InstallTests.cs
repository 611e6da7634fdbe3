/*
 * Exercises client installation end to end through InstallKit: each test publishes a release into
 * a replacement CDN folder, then installs or fetches it into a client folder. It then checks the
 * rebuilt files, the InstallResult counters, the saved InstallState, or the kind of
 * UpdateException raised. PublishedV1Async is the shared starting point, so the byte totals
 * asserted below are sums over its four files. Tests about updates call InstallAsync once for v1
 * before republishing, because reuse, pruning and version refusal are judged against what that
 * first install left on disk.
 */
using System.Text;
using System.Text.RegularExpressions;
using Miroro.Update;

namespace Miroro.Tests.Update;

/// <summary>Installation d'un client depuis une publication servie par le CDN de remplacement.</summary>
public class InstallTests
{
    /// <summary>
    /// Expected sizes are built from this constant, so a file of 3 * Chunk + 100 bytes spans four
    /// chunks: three full ones and a last one of 100 bytes.
    /// </summary>
    const int Chunk = InstallKit.ChunkSize;

    /// <summary>v1 : un gros fichier de quatre blocs, un script exécutable, un fichier vide, un mod.</summary>
    static async Task<InstallKit> PublishedV1Async()
    {
        var kit = InstallKit.Start();
        // Different second arguments to Bytes give different content, which the update and
        // lower-version tests rely on.
        kit.WriteApp("Data/big.bin", InstallKit.Bytes(3 * Chunk + 100, 1));
        // The script is 18 ASCII bytes, the figure added into the expected download totals, and it
        // is later checked for the user-execute bit.
        kit.WriteApp("start.sh", Encoding.ASCII.GetBytes("#!/bin/sh\necho ok\n"));
        // The empty file has no content to download, yet it still counts among the four rebuilt
        // files.
        kit.WriteApp("empty.txt", []);
        kit.WriteApp("Mods/mod.dll", InstallKit.Bytes(1500, 2));
        await kit.PublishAsync(1);
        return kit;
    }

    /// <summary>
    /// Compares the client copy byte for byte with the source under kit.App, where ClientPath maps
    /// the same relative path into the client folder.
    /// </summary>
    static void AssertSameAsApp(InstallKit kit, string relative) =>
        Assert.Equal(File.ReadAllBytes(Path.Combine(kit.App, relative)), File.ReadAllBytes(kit.ClientPath(relative)));

    [Fact]
    public async Task InstallsIntoAnEmptyFolder()
    {
        await using var kit = await PublishedV1Async();

        var result = await kit.InstallAsync();

        foreach (var file in new[] { "Data/big.bin", "start.sh", "empty.txt", "Mods/mod.dll" }) AssertSameAsApp(kit, file);
        Assert.Equal(4, result.FilesRebuilt);
        Assert.Equal(0, result.BytesReused);
        // A first install reuses nothing, so every byte comes from the CDN: (3 * Chunk + 100) + 18
        // + 1500, and the empty file adds zero.
        Assert.Equal(3 * Chunk + 100 + 18 + 1500, result.BytesDownloaded);
        // File.GetUnixFileMode is not supported on Windows, so the permission check runs only
        // elsewhere.
        if (!OperatingSystem.IsWindows())
            Assert.True(File.GetUnixFileMode(kit.ClientPath("start.sh")).HasFlag(UnixFileMode.UserExecute));
        // The saved state must show version 1, no install in progress, all four files, and no
        // leftover .miroro-part download files anywhere in the client folder.
        var state = InstallState.TryLoad(kit.Client)!;
        Assert.Equal(1, state.Version);
        Assert.False(state.InProgress);
        Assert.Equal(4, state.Files.Count);
        Assert.Empty(Directory.GetFiles(kit.Client, "*.miroro-part", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task UpdateReusesUnchangedChunksAndDownloadsOnlyTheChangedOne()
    {
        await using var kit = await PublishedV1Async();
        await kit.InstallAsync();
        var big = InstallKit.Bytes(3 * Chunk + 100, 1);
        // Rebuilds the v1 content and overwrites only bytes Chunk to 2 * Chunk, so three of the
        // four chunks stay identical.
        InstallKit.Bytes(Chunk, 3).CopyTo(big, Chunk);
        kit.WriteApp("Data/big.bin", big);
        await kit.PublishAsync(2);

        var result = await kit.InstallAsync();

        AssertSameAsApp(kit, "Data/big.bin");
        Assert.Equal(1, result.FilesRebuilt);
        // Reused bytes are the three untouched chunks: Chunk + Chunk + 100 = 2 * Chunk + 100. Only
        // the replaced chunk is downloaded, and no other file is rebuilt.
        Assert.Equal(2 * Chunk + 100, result.BytesReused);
        Assert.Equal(Chunk, result.BytesDownloaded);
        Assert.Equal(2, InstallState.TryLoad(kit.Client)!.Version);
    }

    [Fact]
    public async Task RepairsADamagedFile()
    {
        await using var kit = await PublishedV1Async();
        await kit.InstallAsync();
        // OpenWrite overwrites the first six bytes in place without truncating, so the size stays
        // 1500 and only content verification can reveal the damage.
        using (var damaged = File.OpenWrite(kit.ClientPath("Mods/mod.dll"))) damaged.Write("broken"u8);

        var result = await kit.InstallAsync();

        AssertSameAsApp(kit, "Mods/mod.dll");
        Assert.Equal(1, result.FilesRebuilt);
    }

    [Fact]
    public async Task PrunesAFileThatLeftTheManifest()
    {
        await using var kit = await PublishedV1Async();
        await kit.InstallAsync();
        // Deleting the source file before republishing drops it from the v2 manifest. The install
        // must then delete the client copy and remove it from the state.
        File.Delete(Path.Combine(kit.App, "Mods/mod.dll"));
        await kit.PublishAsync(2);

        var result = await kit.InstallAsync();

        Assert.Equal(1, result.FilesPruned);
        Assert.False(File.Exists(kit.ClientPath("Mods/mod.dll")));
        Assert.DoesNotContain("Mods/mod.dll", InstallState.TryLoad(kit.Client)!.Files.Keys);
    }

    [Fact]
    public async Task RefusesAManifestChangedAfterSigning()
    {
        await using var kit = await PublishedV1Async();
        var manifestPath = Path.Combine(kit.Cdn, Manifest.FileNameFor("win"));
        // Changing the version text after signing leaves the signature covering the old bytes, so
        // the fetch must refuse the manifest.
        File.WriteAllText(manifestPath, File.ReadAllText(manifestPath).Replace("\"version\": 1", "\"version\": 7"));

        var error = await Assert.ThrowsAsync<UpdateException>(kit.FetchAsync);

        Assert.Equal(UpdateErrorKind.ManifestSignatureInvalid, error.Kind);
    }

    [Fact]
    public async Task MissingObjectFailsWithObjectUnavailable()
    {
        await using var kit = await PublishedV1Async();
        Directory.Delete(Path.Combine(kit.Cdn, "objects"), recursive: true);

        var error = await Assert.ThrowsAsync<UpdateException>(() => kit.InstallAsync());

        Assert.Equal(UpdateErrorKind.ObjectUnavailable, error.Kind);
        // The failed install must leave the state marked InProgress.
        Assert.True(InstallState.TryLoad(kit.Client)!.InProgress);
    }

    [Fact]
    public async Task ServerIgnoringRangesFailsWithRangeNotSupported()
    {
        await using var kit = await PublishedV1Async();

        var error = await Assert.ThrowsAsync<UpdateException>(() => kit.InstallAsync(objectsBaseUrl: kit.StartServerIgnoringRanges()));

        Assert.Equal(UpdateErrorKind.RangeNotSupported, error.Kind);
    }

    [Fact]
    public async Task RefusesALowerVersion()
    {
        await using var kit = await PublishedV1Async();
        // Version 5 is installed, then changed content is published as version 4. That lower
        // version must be refused, and the NotEqual check proves mod.dll kept its installed
        // content.
        await kit.PublishAsync(5);
        await kit.InstallAsync();
        kit.WriteApp("Mods/mod.dll", InstallKit.Bytes(1500, 4));
        await kit.PublishAsync(4);

        var error = await Assert.ThrowsAsync<UpdateException>(() => kit.InstallAsync());

        Assert.Equal(UpdateErrorKind.ManifestOutdated, error.Kind);
        Assert.NotEqual(File.ReadAllBytes(Path.Combine(kit.App, "Mods/mod.dll")), File.ReadAllBytes(kit.ClientPath("Mods/mod.dll")));
    }

    [Fact]
    public async Task DiskShortfallReportsRequiredAndFreeBytes()
    {
        await using var kit = await PublishedV1Async();

        var error = await Assert.ThrowsAsync<UpdateException>(() =>
            kit.InstallAsync(new InstallerOptions { FreeSpaceProvider = _ => 1000, DiskSpaceMarginBytes = 0 }));

        Assert.Equal(UpdateErrorKind.InsufficientDiskSpace, error.Kind);
        Assert.Matches(new Regex($"required={3 * Chunk + 100 + 18 + 1500} free=1000"), error.Detail);
    }

    [Fact]
    public async Task SecondManifestFetchIsConfirmedFromTheCache()
    {
        await using var kit = await PublishedV1Async();

        var first = await kit.FetchAsync();
        // The second fetch must be confirmed as not modified from the cache while still returning
        // the version 1 manifest.
        var second = await kit.FetchAsync();

        Assert.False(first.NotModified);
        Assert.True(second.NotModified);
        Assert.Equal(1, second.Manifest.Version);
    }

    [Fact]
    public async Task ObjectDownloadWritesAVerifiedFile()
    {
        await using var kit = await PublishedV1Async();
        var pack = (await kit.FetchAsync()).Manifest.Packs[0];
        var dest = kit.ClientPath("download/pack.bin");

        // Downloads the first pack straight to a file using its size and SHA-256 from the
        // manifest. The result must equal the object stored in the CDN folder.
        await ObjectDownload.DownloadToFileAsync(kit.Http, ObjectUrls.ObjectUrl(kit.BaseUrl, pack.Sha256), pack.Size, pack.Sha256,
            dest, 1, NullUpdateProgress.Instance, CancellationToken.None);

        Assert.Equal(File.ReadAllBytes(ObjectUrls.ObjectFilePath(kit.Cdn, pack.Sha256)), File.ReadAllBytes(dest));
    }

    [Fact]
    public async Task ObjectDownloadRejectsContentWithAnotherHash()
    {
        await using var kit = await PublishedV1Async();
        var pack = (await kit.FetchAsync()).Manifest.Packs[0];
        var dest = kit.ClientPath("download/pack.bin");

        // A hash of 64 zeros that the pack cannot match must fail verification and leave no file
        // at the destination.
        var error = await Assert.ThrowsAsync<UpdateException>(() => ObjectDownload.DownloadToFileAsync(kit.Http,
            ObjectUrls.ObjectUrl(kit.BaseUrl, pack.Sha256), pack.Size, new string('0', 64), dest, 2,
            NullUpdateProgress.Instance, CancellationToken.None));

        Assert.Equal(UpdateErrorKind.VerificationFailed, error.Kind);
        Assert.False(File.Exists(dest));
    }
}
