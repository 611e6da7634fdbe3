using System.Text.RegularExpressions;

namespace Miroro.Update;

/// <summary>Chemins relatifs du manifeste : forme normalisée, sûreté, exclusions et fichiers exécutables.</summary>
public static class PathRules
{
    /// <summary>Fichiers propres au launcher dans le dossier client : jamais publiés ni élagués.</summary>
    public static IEnumerable<string> DefaultExcludedGlobs { get; } = new[]
    {
        "miroro-install.json", "**/*.miroro-part", "version.info", "Fichiers-mis-de-cote/**"
    };

    /// <summary>Séparateur '/', sans './' ni '/' de tête.</summary>
    public static string Normalize(string path)
    {
        var normalized = path.Replace('\\', '/');
        while (normalized.StartsWith("./", StringComparison.Ordinal)) normalized = normalized[2..];
        return normalized.TrimStart('/');
    }

    /// <summary>Refuse les chemins absolus, les lecteurs et les remontées "..".</summary>
    public static bool IsSafeRelative(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains(':') || path.Contains('\0')) return false;
        var normalized = path.Replace('\\', '/');
        if (normalized.StartsWith('/') || Path.IsPathRooted(path)) return false;
        return normalized.Split('/').All(segment => segment != ".." && segment.Length > 0);
    }

    /// <summary>Chemin complet sous <paramref name="root"/> ; un chemin dangereux lève une <see cref="UpdateException"/>.</summary>
    public static string Resolve(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root);
        if (!IsSafeRelative(relative))
            throw new UpdateException(UpdateErrorKind.ManifestInvalid, "Chemin refuse : " + relative);
        var full = Path.GetFullPath(Path.Combine(fullRoot, Normalize(relative).Replace('/', Path.DirectorySeparatorChar)));
        var prefix = fullRoot.EndsWith(Path.DirectorySeparatorChar) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.Ordinal))
            throw new UpdateException(UpdateErrorKind.ManifestInvalid, "Chemin hors du dossier client : " + relative);
        return full;
    }

    public static bool IsExcluded(string path, IEnumerable<string> globs)
        => globs.Any(glob => MatchesGlob(path, glob));

    /// <summary>
    /// Motif sans '/' : comparé au nom du fichier ; sinon au chemin entier. '*' ne franchit pas
    /// '/', '**' si ; insensible à la casse.
    /// </summary>
    public static bool MatchesGlob(string path, string glob)
    {
        var normalized = Normalize(path);
        var pattern = Normalize(glob);
        var subject = pattern.Contains('/') ? normalized : normalized[(normalized.LastIndexOf('/') + 1)..];
        var regex = "^" + Regex.Escape(pattern)
            .Replace(@"\*\*/", "(.*/)?")
            .Replace(@"\*\*", ".*")
            .Replace(@"\*", "[^/]*")
            .Replace(@"\?", "[^/]") + "$";
        return Regex.IsMatch(subject, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>ELF, Mach-O (32/64 bits, universel) ou script "#!" : reçoit le bit d'exécution.</summary>
    public static bool LooksExecutable(string relativePath, Func<byte[]> readMagic)
    {
        var magic = readMagic();
        if (magic.Length >= 2 && magic[0] == '#' && magic[1] == '!') return true;
        if (magic.Length < 4) return false;
        uint word = (uint)(magic[0] << 24 | magic[1] << 16 | magic[2] << 8 | magic[3]);
        return word is 0x7F454C46 // ELF
            or 0xFEEDFACE or 0xFEEDFACF or 0xCEFAEDFE or 0xCFFAEDFE // Mach-O
            or 0xCAFEBABE; // binaire universel
    }
}
