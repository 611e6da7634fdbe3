using System;
using System.IO;
using System.Text;

namespace Miroro.Launcher.Services;

/// <summary>
/// Écriture par fichier temporaire voisin puis remplacement : un lecteur voit l'ancien contenu ou
/// le nouveau, jamais un fichier à moitié écrit (coupure, plantage). Les erreurs remontent à
/// l'appelant.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Même dossier que la cible, pour que le déplacement reste un renommage sur le même volume.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(contents);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch
            {
            }
        }
    }
}
