using System;
using System.Diagnostics;
using System.IO;

namespace Miroro.Launcher.Services;

/// <summary>
/// Notification du systeme (messages "mise a jour disponible"), par l'outil en ligne de
/// commande de chaque systeme : notify-send sous Linux, osascript sous macOS, une bulle de la
/// zone de notification par PowerShell sous Windows. Au mieux : un echec est journalise, jamais
/// leve.
/// </summary>
public static class NotificationSysteme
{
    private static readonly object Verrou = new();

    // Derniere notification : le processus qui la porte (bulle Windows) ou son numero chez le
    // serveur de notifications (Linux).
    private static Process? _dernierProcessus;
    private static uint _dernierId;

    /// <summary>Poignee native de la fenetre principale (zero sans poignee).</summary>
    public static IntPtr Fenetre { get; set; }

    public static void Montrer(string title, string text, Action<string> log)
    {
        try
        {
            Retirer();
            ProcessStartInfo? demarrage;
            if (OperatingSystem.IsWindows())
            {
                demarrage = Commande("powershell.exe", "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-Command",
                    "Add-Type -AssemblyName System.Windows.Forms; Add-Type -AssemblyName System.Drawing; "
                    + "$n = New-Object System.Windows.Forms.NotifyIcon; "
                    + "$n.Icon = [System.Drawing.SystemIcons]::Information; $n.Visible = $true; "
                    + "$n.ShowBalloonTip(10000, $env:MIRORO_NOTIF_TITRE, $env:MIRORO_NOTIF_TEXTE, 'Info'); "
                    + "Start-Sleep -Seconds 10; $n.Dispose()");
                // Le texte passe par l'environnement : aucun guillemet a echapper.
                demarrage.Environment["MIRORO_NOTIF_TITRE"] = title;
                demarrage.Environment["MIRORO_NOTIF_TEXTE"] = text;
            }
            else if (OperatingSystem.IsMacOS())
            {
                demarrage = Commande("osascript",
                    "-e", "on run argv",
                    "-e", "display notification (item 2 of argv) with title (item 1 of argv)",
                    "-e", "end run",
                    title, text);
            }
            else if (Trouver("notify-send") is { } notifySend)
            {
                // -p ecrit le numero de la notification, que Retirer utilise pour la fermer.
                demarrage = Commande(notifySend, "-p", title, text);
                demarrage.RedirectStandardOutput = true;
            }
            else
            {
                log("NOTIFICATION skipped: notify-send not found");
                return;
            }

            var processus = Process.Start(demarrage);
            if (processus is null)
            {
                log($"NOTIFICATION failed: {demarrage.FileName} did not start");
                return;
            }
            lock (Verrou)
            {
                _dernierProcessus = processus;
            }
            log($"NOTIFICATION shown via {Path.GetFileName(demarrage.FileName)}");
            if (demarrage.RedirectStandardOutput)
            {
                _ = LireIdAsync(processus, log);
            }
        }
        catch (Exception ex)
        {
            log($"NOTIFICATION failed: {ex.Message}");
        }
    }

    public static void Retirer()
    {
        Process? processus;
        uint id;
        lock (Verrou)
        {
            processus = _dernierProcessus;
            id = _dernierId;
            _dernierProcessus = null;
            _dernierId = 0;
        }
        try
        {
            // La bulle Windows vit tant que son processus PowerShell tourne.
            if (OperatingSystem.IsWindows() && processus is { HasExited: false })
            {
                processus.Kill();
            }
            if (id != 0 && Trouver("gdbus") is { } gdbus)
            {
                Process.Start(Commande(gdbus, "call", "--session",
                    "--dest", "org.freedesktop.Notifications",
                    "--object-path", "/org/freedesktop/Notifications",
                    "--method", "org.freedesktop.Notifications.CloseNotification", id.ToString()))?.Dispose();
            }
        }
        catch
        {
            // Au mieux : une notification deja disparue n'est pas une erreur.
        }
        finally
        {
            processus?.Dispose();
        }
    }

    private static async System.Threading.Tasks.Task LireIdAsync(Process processus, Action<string> log)
    {
        try
        {
            var ligne = await processus.StandardOutput.ReadLineAsync();
            if (uint.TryParse(ligne?.Trim(), out var id))
            {
                lock (Verrou)
                {
                    if (ReferenceEquals(_dernierProcessus, processus))
                    {
                        _dernierId = id;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            log($"NOTIFICATION id unreadable: {ex.Message}");
        }
    }

    private static ProcessStartInfo Commande(string fichier, params string[] arguments)
    {
        var demarrage = new ProcessStartInfo(fichier)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            demarrage.ArgumentList.Add(argument);
        }
        return demarrage;
    }

    private static string? Trouver(string nom)
    {
        foreach (var dossier in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator))
        {
            if (dossier.Length == 0)
            {
                continue;
            }
            var chemin = System.IO.Path.Combine(dossier, nom);
            if (File.Exists(chemin))
            {
                return chemin;
            }
        }
        return null;
    }
}
