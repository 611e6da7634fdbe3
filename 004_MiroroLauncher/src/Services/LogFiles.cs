using System;
using System.IO;

namespace Miroro.Launcher.Services;

/// <summary>
/// Ajout d'une ligne horodatée à un fichier journal, au format du programme de mise à jour :
/// <c>[yyyy-MM-dd HH:mm:ss.fff] message</c>. Ne lève jamais : un journal illisible n'arrête rien.
/// </summary>
public static class LogFiles
{
    // Un seul verrou pour tous les journaux : les écritures sont rares et courtes, et deux
    // services peuvent écrire le même fichier (launcher.log) depuis des threads différents.
    private static readonly object Gate = new();

    public static void Append(string path, string message)
    {
        try
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
            lock (Gate)
            {
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                File.AppendAllText(path, line);
            }
        }
        catch
        {
        }
    }
}
