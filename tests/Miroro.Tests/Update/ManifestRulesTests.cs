/*
 * Checks the manifest model and PathRules without any network. Valid builds a small, correct
 * manifest, and each test maps, serialises, parses, validates or signs it. The refusal theory
 * breaks one rule at a time on a fresh copy, so each case proves that a single defect is enough
 * for Validate to throw InvalidDataException. The path tests cover safe relative paths, default
 * exclusions and glob matching.
 */
using System.Security.Cryptography;
using System.Text;
using Miroro.Update;

namespace Miroro.Tests.Update;

public class ManifestRulesTests
{
    /// <summary>
    /// A well-formed 64-character hex string, used as the hash wherever the content does not
    /// matter.
    /// </summary>
    static readonly string Sha = new('a', 64);

    /// <summary>
    /// Chunk size 10 with one 25-byte pack. one.txt lies inline at bytes 20 to 25 of pack 0,
    /// dir/two.bin lists two chunks at pack offsets 0 and 10 to cover its 15 bytes, and the empty
    /// file has neither.
    /// </summary>
    static Manifest Valid() => new()
    {
        Platform = "win", Version = 3, ChunkSize = 10,
        Packs = [new ManifestPack { Sha256 = Sha, Size = 25 }],
        Files =
        [
            new ManifestFile { Path = "one.txt", Size = 5, Sha256 = Sha, Pack = 0, Offset = 20 },
            new ManifestFile
            {
                Path = "dir/two.bin", Size = 15, Sha256 = Sha,
                Chunks = [new ManifestChunkRef { Sha256 = Sha, Pack = 0, Offset = 0 }, new ManifestChunkRef { Sha256 = new string('b', 64), Pack = 0, Offset = 10 }]
            },
            new ManifestFile { Path = "empty", Size = 0, Sha256 = Sha }
        ]
    };

    [Fact]
    public void GetChunksMapsInlineListedAndEmptyFiles()
    {
        var manifest = Valid();

        var inline = Assert.Single(manifest.Files[0].GetChunks(10));
        // Read against the listed case, ChunkInfo holds pack 0, pack offset 20, file offset 0 and
        // 5 bytes for the inline file.
        Assert.Equal(new ChunkInfo(0, 20, 0, 5, Sha), inline);
        var listed = manifest.Files[1].GetChunks(10);
        // The last listed chunk gets only the remainder, file size 15 minus file offset 10, which
        // is 5 bytes, while the first gets the full chunk size of 10.
        Assert.Equal(new ChunkInfo(0, 10, 10, 5, new string('b', 64)), listed[1]);
        Assert.Equal(10, listed[0].Size);
        Assert.Empty(manifest.Files[2].GetChunks(10));
    }

    [Fact]
    public void RoundTripsThroughItsJsonBytes()
    {
        var parsed = Manifest.Parse(Valid().ToJsonBytes());

        parsed.Validate();
        Assert.Equal(3, parsed.Version);
        Assert.Contains("\"chunkSize\"", Encoding.UTF8.GetString(parsed.ToJsonBytes()));
    }

    /// <summary>
    /// Each entry breaks one rule. Paths are compared without case, so ONE.txt duplicates one.txt.
    /// Offset 21 plus 5 bytes overruns the 25-byte pack. A single chunk of size 10 cannot cover 15
    /// bytes.
    /// </summary>
    public static TheoryData<string, Action<Manifest>> Refusals => new()
    {
        { "platform", m => m.Platform = "linux" },
        { "unsafe path", m => m.Files[0].Path = "../evil" },
        { "duplicate path", m => m.Files[1].Path = "ONE.txt" },
        { "pack index", m => m.Files[0].Pack = 4 },
        { "chunk past its pack", m => m.Files[0].Offset = 21 },
        { "chunk count", m => m.Files[1].Chunks!.RemoveAt(1) },
        { "hash", m => m.Files[0].Sha256 = "xyz" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void ValidateRefusesBrokenManifests(string why, Action<Manifest> breakIt)
    {
        var manifest = Valid();
        breakIt(manifest);
        Assert.Throws<InvalidDataException>(manifest.Validate);
        // The label only names the case in test output.
        Assert.NotEmpty(why);
    }

    [Fact]
    public void ParseRefusesBadJsonAndOtherFormats()
    {
        Assert.Throws<InvalidDataException>(() => Manifest.Parse("{not json"u8.ToArray()));
        // Well-formed JSON is still refused when its format is 2.
        Assert.Throws<InvalidDataException>(() => Manifest.Parse("{\"format\":2,\"version\":1}"u8.ToArray()));
    }

    [Fact]
    public void SignatureFailsForOtherBytesOrAnotherKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var data = Valid().ToJsonBytes();
        // Signs with the base64 PKCS#8 private key and verifies with the base64
        // SubjectPublicKeyInfo public key. One extra trailing byte, another key, or a non-base64
        // signature must each make Verify return false, while EnsureTrusted throws instead.
        var signature = ManifestSigning.Sign(data, Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
        var publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

        Assert.True(ManifestSigning.Verify(data, signature, publicKey));
        Assert.False(ManifestSigning.Verify([.. data, (byte)' '], signature, publicKey));
        Assert.False(ManifestSigning.Verify(data, signature, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));
        Assert.False(ManifestSigning.Verify(data, "not base64!", publicKey));
        var refused = Assert.Throws<UpdateException>(() => ManifestSigning.EnsureTrusted(data, signature + "x", publicKey));
        Assert.Equal(UpdateErrorKind.ManifestSignatureInvalid, refused.Kind);
    }

    [Theory]
    [InlineData("a/b.txt", true)]
    [InlineData("../a", false)]
    [InlineData("a/../../b", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("C:/x", false)]
    [InlineData("a//b", false)]
    public void SafeRelativePaths(string path, bool safe)
    {
        Assert.Equal(safe, PathRules.IsSafeRelative(path));
        // Resolve must throw UpdateException for every path that IsSafeRelative rejects.
        if (!safe) Assert.Throws<UpdateException>(() => PathRules.Resolve(Path.GetTempPath(), path));
    }

    [Theory]
    [InlineData("miroro-install.json", true)]
    [InlineData("Data/big.bin.miroro-part", true)]
    [InlineData("Fichiers-mis-de-cote/20260101/Mods/x.dll", true)]
    [InlineData("Mods/x.dll", false)]
    [InlineData("sub/miroro-install.json", true)]
    public void DefaultExclusions(string path, bool excluded)
        => Assert.Equal(excluded, PathRules.IsExcluded(path, PathRules.DefaultExcludedGlobs));

    [Fact]
    public void GlobStarStaysInOneFolderWhileDoubleStarCrossesThem()
    {
        // A single star stops at a slash, while a double star matches at any depth.
        Assert.True(PathRules.MatchesGlob("logs/a.log", "logs/*.log"));
        Assert.False(PathRules.MatchesGlob("logs/old/a.log", "logs/*.log"));
        Assert.True(PathRules.MatchesGlob("logs/old/a.log", "logs/**"));
    }
}
