/*
 * Downloads one content-addressed object to disk, with retries. DownloadToFileAsync loops over
 * DownloadOnceAsync, which streams the response into the file while hashing it, then checks the
 * byte count and SHA-256 against the expected values. IsRetryable sorts the failures, and retried
 * ones wait for a RetryDelay backoff first. A requested cancellation always wins over retrying,
 * because the catch filter lets the exception through unwrapped.
 */
using System.Net;
using System.Security.Cryptography;

namespace Miroro.Update;

/// <summary>Téléchargement d'un fichier entier vers le disque, contrôlé en taille et en SHA-256.</summary>
public static class ObjectDownload
{
    /// <summary>
    /// Télécharge <paramref name="url"/> dans <paramref name="destPath"/> (écrasé), en
    /// <paramref name="attempts"/> essais au plus. Un 404 échoue tout de suite (ObjectUnavailable) ;
    /// un contenu de mauvaise taille ou empreinte est effacé puis retenté (VerificationFailed au bout).
    /// </summary>
    public static async Task DownloadToFileAsync(HttpDownloader http, string url, long size, string sha256,
        string destPath, int attempts, IUpdateProgress progress, CancellationToken cancellationToken)
    {
        // GetFullPath comes first because a bare file name would give an empty directory name,
        // which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destPath))!);
        // The loop ends only by returning after a verified download or by throwing. With attempts
        // of 1 or less, a single try is made.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await DownloadOnceAsync(http, url, size, sha256, destPath, progress, cancellationToken);
                return;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && IsRetryable(ex))
            {
                // Once the budget is spent, the last error is wrapped with NetworkStalled as its
                // kind. A 404 never gets here: ObjectUnavailable is not retryable, so it escapes
                // the filter unchanged on the first try.
                if (attempt >= attempts) throw UpdateException.Wrap(ex, UpdateErrorKind.NetworkStalled);
                progress.Log($"Nouvel essai {attempt + 1}/{attempts} : {url} ({ex.Message})");
                // Waits 0.5 s after the first failure, then 1 s, 2 s, 4 s, and 5 s from the fifth
                // on (500 × 16 = 8000 is capped). Cancelling during the wait throws out of the
                // loop.
                await Task.Delay(RetryDelay(attempt), cancellationToken);
            }
        }
    }

    static async Task DownloadOnceAsync(HttpDownloader http, string url, long size, string sha256,
        string destPath, IUpdateProgress progress, CancellationToken cancellationToken)
    {
        using var response = await http.OpenAsync(url, null, null, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new UpdateException(UpdateErrorKind.ObjectUnavailable, "Objet absent du CDN.", null, url);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new UpdateException(UpdateErrorKind.NetworkStalled, $"Reponse HTTP {(int)response.StatusCode}.", null, url);

        var reporter = new InstallPlanner.SpeedReporter(progress, size);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        await using (var body = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous))
        {
            var buffer = new byte[256 * 1024];
            int read;
            while ((read = await http.ReadAsync(body, buffer, cancellationToken)) > 0)
            {
                total += read;
                // A body longer than expected stops the read. The overflowing chunk is neither
                // hashed nor written, and total stays above size, so the check below rejects the
                // file.
                if (total > size) break;
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                reporter.Report(total);
                progress.Activity();
            }
        }
        // Clamped so the final report never exceeds the expected size, and forced so it is always
        // sent.
        reporter.Report(Math.Min(total, size), force: true);
        var actual = Hashing.ToHex(hash.GetHashAndReset());
        if (total != size || !actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The bad copy is removed before throwing, so destPath never holds unverified content
            // after a failed attempt. The next attempt recreates it with FileMode.Create.
            File.Delete(destPath);
            throw new UpdateException(UpdateErrorKind.VerificationFailed,
                "Objet telecharge non conforme.", null, $"{url} size={total}/{size} sha256={actual}");
        }
    }

    /// <summary>Erreurs de transport ou de contenu : un nouvel essai peut réussir.</summary>
    internal static bool IsRetryable(Exception exception) => exception switch
    {
        UpdateException ue => ue.Kind is UpdateErrorKind.NetworkStalled or UpdateErrorKind.VerificationFailed,
        OperationCanceledException => false,
        HttpRequestException or IOException => true,
        _ => false
    };

    /// <summary>0,5 s, 1 s, 2 s... plafonné à 5 s.</summary>
    internal static TimeSpan RetryDelay(int attempt) =>
        TimeSpan.FromMilliseconds(Math.Min(5000, 500 * (1 << Math.Min(attempt - 1, 4))));
}
