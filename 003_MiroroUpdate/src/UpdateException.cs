namespace Miroro.Update;

/// <summary>
/// Erreur de mise à jour classée par <see cref="Kind"/>. <see cref="Detail"/> contient un élément
/// technique complémentaire facultatif.
/// </summary>
public sealed class UpdateException : Exception
{
    /// <summary>Chemins concernés, quand le contexte les connaît.</summary>
    public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();

    public UpdateException(UpdateErrorKind kind, string message, Exception? inner = null, string? detail = null)
        : base(message, inner)
    {
        Kind = kind;
        // Detail is never null. An empty value means none, and ToString then omits the brackets.
        Detail = detail ?? "";
    }

    public UpdateErrorKind Kind { get; }

    public string Detail { get; }

    public override string ToString()
    {
        return $"{Kind}: {Message}{(Detail.Length > 0 ? $" [{Detail}]" : "")}"
               + (InnerException is not null ? Environment.NewLine + InnerException : "");
    }

    /// <summary>
    /// An existing UpdateException is returned as is, so wrapping twice keeps the first kind. The
    /// virus check runs before the sharing check, and TaskCanceledException also maps to Cancelled.
    /// </summary>
    public static UpdateException Wrap(Exception exception, UpdateErrorKind fallback = UpdateErrorKind.Unknown)
        => exception switch
        {
            UpdateException ue => ue,
            OperationCanceledException => new UpdateException(UpdateErrorKind.Cancelled, "Operation annulee.", exception),
            UnauthorizedAccessException => new UpdateException(UpdateErrorKind.FileLocked, exception.Message, exception),
            IOException io when IsVirusError(io) => new UpdateException(UpdateErrorKind.AntivirusBlocked, io.Message, io),
            IOException io when IsSharingViolation(io) => new UpdateException(UpdateErrorKind.FileLocked, io.Message, io),
            IOException io when IsDiskFull(io) => new UpdateException(UpdateErrorKind.InsufficientDiskSpace, io.Message, io),
            HttpRequestException hre => new UpdateException(UpdateErrorKind.NetworkStalled, hre.Message, hre),
            TimeoutException t => new UpdateException(UpdateErrorKind.NetworkStalled, t.Message, t),
            _ => new UpdateException(fallback, exception.Message, exception)
        };

    /// <summary>
    /// ERROR_VIRUS_INFECTED (225) / ERROR_VIRUS_DELETED (226) sur Windows, lus dans les 16 bits bas
    /// du HRESULT.
    /// </summary>
    public static bool IsVirusError(IOException exception)
    {
        // Win32 codes sit in the low 16 bits of an HRESULT, e.g. 0x800700E1 gives 225.
        int win32 = exception.HResult & 0xFFFF;
        return OperatingSystem.IsWindows() && (win32 == 225 || win32 == 226);
    }

    /// <summary>
    /// Conflit d'accès transitoire : le fichier est tenu par un autre processus. ERROR_ACCESS_DENIED (5)
    /// compris. Une <see cref="UpdateException"/> est jugée sur son exception interne directe.
    /// </summary>
    public static bool IsTransientLock(Exception exception) => exception switch
    {
        UpdateException ue when ue.InnerException is { } inner =>
            inner is UnauthorizedAccessException || (inner is IOException innerIo && IsSharingViolation(innerIo)),
        UnauthorizedAccessException => true,                 // ERROR_ACCESS_DENIED (5)
        IOException io => IsSharingViolation(io),            // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION
        _ => false
    };

    /// <summary>
    /// Only on Windows. Elsewhere an IOException never counts as a sharing violation, so
    /// IsTransientLock is then true only for UnauthorizedAccessException.
    /// </summary>
    private static bool IsSharingViolation(IOException exception)
    {
        int win32 = exception.HResult & 0xFFFF;
        return OperatingSystem.IsWindows() && (win32 == 32 || win32 == 33);
    }

    /// <summary>
    /// ERROR_DISK_FULL (112) / ERROR_HANDLE_DISK_FULL (39) sur Windows ; ENOSPC (28) ailleurs.
    /// </summary>
    private static bool IsDiskFull(IOException exception)
    {
        // The same low 16 bits are read on every system. Outside Windows they are compared with
        // ENOSPC.
        int code = exception.HResult & 0xFFFF;
        return OperatingSystem.IsWindows()
            ? code is 112 or 39
            : code == 28;
    }
}
