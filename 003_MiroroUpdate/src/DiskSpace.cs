namespace Miroro.Update;

public static class DiskSpace
{
    /// <summary>Octets libres sur le volume du dossier (ou de son plus proche parent existant) ; -1 si inconnu.</summary>
    public static long GetAvailableBytes(string path)
    {
        try
        {
            var directory = new DirectoryInfo(Path.GetFullPath(path));
            while (directory is { Exists: false }) directory = directory.Parent;
            return directory is null ? -1 : new DriveInfo(directory.FullName).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return -1;
        }
    }
}
