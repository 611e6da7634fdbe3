using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Miroro.Launcher.Services;

/// <summary>
/// Chiffrement des mots de passe retenus (accounts.*.json). Format stocké :
/// <c>dpapi-v2:</c> + base64 du bloc chiffré.
/// <list type="bullet">
/// <item>Windows : DPAPI, portée utilisateur courant, avec une entropie propre au launcher. Ce qui
/// protège : la clé de session Windows de l'utilisateur ; un autre compte de la machine, ou le
/// fichier copié ailleurs, ne déchiffre rien.</item>
/// <item>macOS et Linux : AES-256-GCM (nonce 12 octets | tag 16 octets | chiffré, le préfixe en
/// données associées). La clé (32 octets aléatoires) est dans
/// <c>{InstallRoot}/config/password.key</c>, créé en 0600 dans le dossier de données de
/// l'utilisateur. Ce qui protège : les droits du fichier (seul son propriétaire le lit) ; le
/// fichier des comptes seul ne suffit pas à retrouver un mot de passe.</item>
/// </list>
/// Dans les deux cas, un programme lancé par le même utilisateur peut déchiffrer, comme avec tout
/// mot de passe retenu sans mot de passe maître.
/// </summary>
public static class PasswordProtector
{
    private const string Prefix = "dpapi-v2:";
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Miroro Launcher/passwords/v2");
    private static readonly byte[] AssociatedData = Encoding.UTF8.GetBytes(Prefix);

    private static readonly object KeyGate = new();
    private static string? _keyFilePath;
    private static byte[]? _key;

    /// <summary>Fichier de la clé AES (hors Windows). Calculé à la première utilisation.</summary>
    internal static string KeyFilePath
    {
        get
        {
            lock (KeyGate)
            {
                return _keyFilePath ??= Path.Combine(LauncherConfig.Load().Paths.InstallRoot, "config", "password.key");
            }
        }
        set
        {
            lock (KeyGate)
            {
                _keyFilePath = value;
                _key = null;
            }
        }
    }

    public static string Protect(string password)
    {
        var plain = Encoding.UTF8.GetBytes(password ?? "");
        byte[] sealedBytes;
        if (OperatingSystem.IsWindows())
        {
            sealedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        }
        else
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var tag = new byte[TagSize];
            var cipher = new byte[plain.Length];
            using (var aes = new AesGcm(GetOrCreateKey(), TagSize))
            {
                aes.Encrypt(nonce, plain, cipher, tag, AssociatedData);
            }

            sealedBytes = new byte[NonceSize + TagSize + cipher.Length];
            nonce.CopyTo(sealedBytes, 0);
            tag.CopyTo(sealedBytes, NonceSize);
            cipher.CopyTo(sealedBytes, NonceSize + TagSize);
        }

        return Prefix + Convert.ToBase64String(sealedBytes);
    }

    /// <summary>
    /// Faux pour une valeur vide, d'un autre format, altérée ou chiffrée par un autre utilisateur
    /// ou une autre clé. <paramref name="needsUpgrade"/> signale une valeur lisible à réécrire au
    /// format courant ; aucun format plus ancien n'est lu par cette version, il reste donc faux.
    /// </summary>
    public static bool TryUnprotect(string stored, out string password, out bool needsUpgrade)
    {
        password = "";
        needsUpgrade = false;
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var sealedBytes = Convert.FromBase64String(stored[Prefix.Length..]);
            byte[] plain;
            if (OperatingSystem.IsWindows())
            {
                plain = ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser);
            }
            else
            {
                if (sealedBytes.Length < NonceSize + TagSize)
                {
                    return false;
                }

                var key = TryReadKey();
                if (key is null)
                {
                    return false;
                }

                plain = new byte[sealedBytes.Length - NonceSize - TagSize];
                using var aes = new AesGcm(key, TagSize);
                aes.Decrypt(
                    sealedBytes.AsSpan(0, NonceSize),
                    sealedBytes.AsSpan(NonceSize + TagSize),
                    sealedBytes.AsSpan(NonceSize, TagSize),
                    plain,
                    AssociatedData);
            }

            password = Encoding.UTF8.GetString(plain);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Le mot de passe en clair, ou "" quand la valeur est vide ou illisible.</summary>
    public static string Unprotect(string stored)
    {
        return TryUnprotect(stored, out var password, out _) ? password : "";
    }

    [UnsupportedOSPlatform("windows")]
    private static byte[] GetOrCreateKey()
    {
        lock (KeyGate)
        {
            var key = TryReadKey();
            if (key is not null)
            {
                return key;
            }

            var path = KeyFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Une clé de taille fausse ne déchiffre plus rien : elle est remplacée.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            key = RandomNumberGenerator.GetBytes(KeySize);
            try
            {
                // CreateNew : un autre processus qui aurait créé la clé entre-temps garde la sienne.
                using var stream = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                });
                stream.Write(key, 0, key.Length);
                stream.Flush(flushToDisk: true);
            }
            catch (IOException) when (File.Exists(path))
            {
                return TryReadKey() ?? throw new CryptographicException("password key unreadable");
            }

            _key = key;
            return key;
        }
    }

    /// <summary>La clé en mémoire ou lue du fichier ; null quand elle manque ou n'a pas 32 octets.</summary>
    private static byte[]? TryReadKey()
    {
        lock (KeyGate)
        {
            if (_key is not null)
            {
                return _key;
            }

            var path = KeyFilePath;
            if (!File.Exists(path))
            {
                return null;
            }

            var bytes = File.ReadAllBytes(path);
            if (bytes.Length != KeySize)
            {
                return null;
            }

            _key = bytes;
            return bytes;
        }
    }
}
