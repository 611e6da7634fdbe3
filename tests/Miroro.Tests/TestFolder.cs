/*
 * Gives each test a fresh temporary directory, builds paths under it, writes text files after
 * creating their parent folders, and deletes the tree on dispose, ignoring files that are still
 * locked.
 */
namespace Miroro.Tests;

/// <summary>Dossier temporaire propre à un test, supprimé à la fin.</summary>
public sealed class TestFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("miroro-tests-").FullName;

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public string Write(string relative, string text)
    {
        var path = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
