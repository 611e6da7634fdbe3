/*
 * Returns a stable per-installation identifier kept in config/installation.id under the install
 * root. When the file is missing or its content fails IsValid, it creates a 32-character hex GUID
 * and saves it. A static lock makes concurrent callers in one process read or create the file one
 * at a time.
 */
using System;
using System.IO;
using System.Linq;

namespace Miroro.Launcher.Services;

public static class InstallationIdService
{
    private static readonly object Gate = new();

    public static string GetOrCreate(LauncherConfig config)
    {
        lock (Gate)
        {
            var dir = Path.Combine(config.Paths.InstallRoot, "config");
            var file = Path.Combine(dir, "installation.id");
            try
            {
                if (File.Exists(file))
                {
                    // Trimming first lets a trailing newline in the file still pass validation.
                    var existing = File.ReadAllText(file).Trim();
                    if (IsValid(existing)) return existing;
                }
            }
            catch
            {
                // An unreadable file keeps its ID for later starts: this start uses a fresh one
                // without writing it.
                return Guid.NewGuid().ToString("N");
            }

            var id = Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(file, id);
            }
            catch { }
            return id;
        }
    }

    public static bool IsValid(string value)
    {
        // Accepts 8 to 128 characters, each printable ASCII other than space, so a 32-character
        // GUID passes.
        return value is not null && value.Length is >= 8 and <= 128 && value.All(c => c > 32 && c < 127);
    }
}
