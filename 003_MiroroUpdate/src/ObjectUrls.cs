/*
 * Places each object under a folder named after its first two hex characters, both on disk and on
 * the CDN: hash ab12... gives objects/ab/ab12....
 */
namespace Miroro.Update;

/// <summary>Emplacement des objets content-addressed : <c>objects/&lt;deux premiers hex&gt;/&lt;sha&gt;</c>.</summary>
public static class ObjectUrls
{
    public static string ObjectFilePath(string root, string sha256)
        => Path.Combine(root, "objects", sha256[..2], sha256);

    public static string ObjectUrl(string baseUrl, string sha256)
        => baseUrl.TrimEnd('/') + "/objects/" + sha256[..2] + "/" + sha256;
}
