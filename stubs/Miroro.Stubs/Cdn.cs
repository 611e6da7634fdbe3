// Stand-in for the client CDN (Cdn.ClientUpdateBaseUrl): serves a release folder written by the
// publisher (manifest.<platform>.json, its .sig, objects/xx/<sha>) as plain static files. Range
// requests get 206 with the exact bytes, a missing file 404.
using Microsoft.Extensions.FileProviders;

namespace Miroro.Stubs;

public static class Cdn
{
    public static void Map(WebApplication app, string cdnRoot)
    {
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(cdnRoot)),
            // Objects and signatures have no known extension.
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream"
        });
    }
}
