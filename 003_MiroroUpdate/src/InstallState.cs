using System.Text.Json;
using System.Text.Json.Serialization;

namespace Miroro.Update;

/// <summary>
/// Miroro-owned cache next to the client: file name → {size, mtime, sha256}.
/// Advisory only: trust requires exact size and mtime equality, and the
/// authoritative hash lives in the client's own manifest, never in this file.
/// </summary>
public sealed class InstallState
{
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("format")] public int Format { get; set; } = 1;
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("manifestSha256")] public string ManifestSha256 { get; set; } = "";
    [JsonPropertyName("updatedUtc")] public string UpdatedUtc { get; set; } = "";
    [JsonPropertyName("inProgress")] public bool InProgress { get; set; }
    [JsonPropertyName("files")] public Dictionary<string, InstallStateEntry> Files { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    public static string PathFor(string clientDirectory) =>
        Path.Combine(clientDirectory, "miroro-install.json");

    /// <summary>
    /// Missing or corrupt state means "hash everything once" (never an error).
    /// </summary>
    public static InstallState? TryLoad(string clientDirectory)
    {
        string path = PathFor(clientDirectory);
        try
        {
            if (!File.Exists(path)) return null;
            var loaded = JsonSerializer.Deserialize<InstallState>(File.ReadAllBytes(path), Options);
            // Any format other than 1 is treated the same as a missing file.
            if (loaded is null || loaded.Format != 1) return null;
            // The deserializer builds the dictionary with the default comparer, so it is rebuilt
            // case-insensitive. Keys differing only by case make this throw, and the state is then
            // treated as absent.
            loaded.Files = new Dictionary<string, InstallStateEntry>(loaded.Files, StringComparer.OrdinalIgnoreCase);
            return loaded;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Atomic write: temp file then replace. A crash mid-save leaves the old
    /// state intact, which only ever costs a re-hash.
    /// </summary>
    public void Save(string clientDirectory)
    {
        UpdatedUtc = DateTime.UtcNow.ToString("O");
        string path = PathFor(clientDirectory);
        Directory.CreateDirectory(clientDirectory);
        // A unique name per save keeps concurrent saves from sharing a temp file. Staying in the
        // same directory keeps the move a rename.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(this, Options));
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Mtime must match to the exact UTC tick, so any touch drops trust. The entry's hash must also
    /// equal the current manifest hash, so a new build with the same size and mtime is still
    /// hashed.
    /// </summary>
    public bool IsTrusted(string relativePath, FileInfo info, string expectedSha256) =>
        Files.TryGetValue(relativePath, out var entry)
        && entry.Size == info.Length
        && entry.MtimeTicks == info.LastWriteTimeUtc.Ticks
        && string.Equals(entry.Sha256, expectedSha256, StringComparison.OrdinalIgnoreCase);

    public void Record(string relativePath, FileInfo info, string sha256)
    {
        // Overwrites any earlier entry for the path, with case ignored.
        Files[relativePath] = new InstallStateEntry
        {
            Size = info.Length,
            MtimeTicks = info.LastWriteTimeUtc.Ticks,
            Sha256 = sha256
        };
    }
}

public sealed class InstallStateEntry
{
    [JsonPropertyName("s")] public long Size { get; set; }
    [JsonPropertyName("m")] public long MtimeTicks { get; set; }
    [JsonPropertyName("h")] public string Sha256 { get; set; } = "";
}
