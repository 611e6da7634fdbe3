/*
 * Runs the publisher the way the command line would, through Program.Main, then inspects the CDN
 * folder it writes. The cases cover a signed build followed by deep verification with
 * ReleaseVerifier, archiving and restoring the previous manifest, listing unreferenced objects, a
 * verify command failing on a tampered manifest, and refusal of a private key found in the app
 * folder. Exit code 0 means success and 1 a failed verification.
 */
using System.Security.Cryptography;
using Miroro.Update;

namespace Miroro.Tests.Update;

/// <summary>Le publieur tel qu'on le lance : build signé puis audit, archive, restauration, orphelins.</summary>
public class ReleaseTests
{
    /// <summary>
    /// Returns the private key as base64 PKCS#8 and the public key as base64 SubjectPublicKeyInfo,
    /// the forms the key files and ManifestSigning take here.
    /// </summary>
    static (string PrivateKey, string PublicKey) NewKeyPair()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(key.ExportPkcs8PrivateKey()), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    static Task<int> Publish(params string[] args) => Miroro.Publisher.Program.Main(args);

    [Fact]
    public async Task BuildsASignedReleaseThatVerifies()
    {
        using var dir = new TestFolder();
        var (privateKey, publicKey) = NewKeyPair();
        File.WriteAllText(dir.Path("priv.key"), privateKey);
        dir.Write("app/Dofus.exe", "MZ client");
        dir.Write("app/Mods/mod.dll", new string('x', 3000));
        var cdn = dir.Path("cdn");

        Assert.Equal(0, await Publish("build", "--app", dir.Path("app"), "--out", cdn, "--version", "1", "--key", dir.Path("priv.key")));

        // Deep verification with the matching public key must report no errors, a checked
        // signature and the two app files.
        var report = await ReleaseVerifier.VerifyAsync(cdn, "win", publicKey, deep: true, NullUpdateProgress.Instance, CancellationToken.None);
        Assert.True(report.Ok, string.Join("; ", report.Errors));
        Assert.True(report.SignatureChecked);
        Assert.Equal(2, report.Manifest!.FileCount);
    }

    [Fact]
    public async Task SecondBuildArchivesThePreviousManifestWhichCanBeRestored()
    {
        using var dir = new TestFolder();
        File.WriteAllText(dir.Path("priv.key"), NewKeyPair().PrivateKey);
        dir.Write("app/a.txt", "v1");
        var cdn = dir.Path("cdn");
        Assert.Equal(0, await Publish("build", "--app", dir.Path("app"), "--out", cdn, "--version", "1", "--key", dir.Path("priv.key")));
        dir.Write("app/a.txt", "v2");
        // Building version 2 over version 1 moves the v1 manifest into history. Restoring that
        // archive makes version 1 current again.
        Assert.Equal(0, await Publish("build", "--app", dir.Path("app"), "--out", cdn, "--version", "2", "--key", dir.Path("priv.key")));

        var archive = Assert.Single(ManifestStore.ArchivedManifests(Path.Combine(cdn, "history"), "win"));
        Assert.Equal(1, ManifestStore.TryReadRawVersion(archive));
        Assert.Equal(0, await Publish("restore", "--out", cdn, "--archive", archive));
        Assert.Equal(1, ManifestStore.TryLoad(cdn, "win")!.Manifest.Version);
    }

    [Fact]
    public async Task ListsObjectsNoManifestReferences()
    {
        using var dir = new TestFolder();
        dir.Write("app/a.txt", "content");
        var cdn = dir.Path("cdn");
        // Built without --key, so the orphan listing is shown to work on an unsigned release.
        Assert.Equal(0, await Publish("build", "--app", dir.Path("app"), "--out", cdn, "--version", "1"));
        var stray = new string('a', 64);
        var strayPath = ObjectUrls.ObjectFilePath(cdn, stray);
        Directory.CreateDirectory(Path.GetDirectoryName(strayPath)!);
        File.WriteAllText(strayPath, "orphan");
        // The stray object is backdated by one day. With the spans passed below, it must be the
        // single reported orphan.
        File.SetLastWriteTimeUtc(strayPath, DateTime.UtcNow.AddDays(-1));

        var report = ManifestStore.OrphanObjects(cdn, Path.Combine(cdn, "history"), TimeSpan.FromDays(30), TimeSpan.FromHours(1));

        Assert.Equal(strayPath, Assert.Single(report.Objects).Path);
    }

    [Fact]
    public async Task ManifestChangedAfterSigningFailsVerification()
    {
        using var dir = new TestFolder();
        var (privateKey, publicKey) = NewKeyPair();
        File.WriteAllText(dir.Path("priv.key"), privateKey);
        File.WriteAllText(dir.Path("pub.key"), publicKey);
        dir.Write("app/a.txt", "content");
        var cdn = dir.Path("cdn");
        Assert.Equal(0, await Publish("build", "--app", dir.Path("app"), "--out", cdn, "--version", "1", "--key", dir.Path("priv.key")));
        var manifestPath = ManifestStore.ManifestPath(cdn, "win");
        // Editing the version text after signing must make the verify command exit with 1.
        File.WriteAllText(manifestPath, File.ReadAllText(manifestPath).Replace("\"version\": 1", "\"version\": 9"));

        Assert.Equal(1, await Publish("verify", "--out", cdn, "--public-key", dir.Path("pub.key")));
    }

    [Fact]
    public async Task RefusesAPrivateKeyInsideThePublishedFolder()
    {
        using var dir = new TestFolder();
        // A file named like the manifest private key inside the app folder must make BuildAsync
        // throw InvalidOperationException.
        dir.Write("app/miroro-manifest.private.key", "secret");
        var options = new ReleaseBuildOptions { AppRoot = dir.Path("app"), OutputRoot = dir.Path("cdn"), Version = 1 };

        await Assert.ThrowsAsync<InvalidOperationException>(() => ReleaseBuilder.BuildAsync(options, NullUpdateProgress.Instance, CancellationToken.None));
    }
}
