/*
 * Computes a file's SHA-256 as lowercase hex by streaming it through IncrementalHash in 1 MiB
 * reads. After each read it calls onBytes with that read's length, so callers can track progress.
 */
using System.Security.Cryptography;

namespace Miroro.Update;

/// <summary>Empreintes SHA-256 en hexadécimal minuscule (noms des objets du CDN).</summary>
public static class Hashing
{
    /// <summary>
    /// FileShare.Read | FileShare.Delete lets other readers open the file while this stream holds
    /// it, and lets it be deleted or renamed.
    /// </summary>
    public static FileStream OpenRead(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

    public static string ToHex(byte[] bytes) => Convert.ToHexStringLower(bytes);

    public static async Task<string> Sha256FileAsync(string path, CancellationToken cancellationToken, Action<long>? onBytes = null)
    {
        await using var stream = OpenRead(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            onBytes?.Invoke(read);
        }
        return ToHex(hash.GetHashAndReset());
    }
}
