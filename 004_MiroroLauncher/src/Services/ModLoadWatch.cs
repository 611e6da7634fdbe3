using System;
using System.Threading.Tasks;

namespace Miroro.Launcher.Services;

/// <summary>
/// Réparation bornée des fichiers critiques (mod Miroro, chargeur) juste avant le passage au jeu.
/// </summary>
public static class ModLoadWatch
{
    /// <summary>Nombre de passes « réparer → attendre → revérifier ».</summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// Chaque passe : <paramref name="onAttempt"/>(passe, total), puis <paramref name="repair"/>
    /// qui rend (fichiers encore incorrects, fichiers incorrects avant réparation). Rien d'incorrect
    /// avant réparation : 0 tout de suite. Sinon <paramref name="delay"/>(passe) laisse à un
    /// antivirus le temps de remettre en quarantaine un fichier tout juste écrit, et
    /// <paramref name="recheck"/> recompte ; 0 termine. Une réparation qui lève (réseau) compte
    /// comme une passe ratée ; l'annulation remonte telle quelle.
    /// Renvoie 0 si tout est en place, sinon le compte de la dernière revérification.
    /// </summary>
    public static async Task<int> RepairWithRetriesAsync(
        Func<Task<(int Remaining, int Broken)>> repair,
        Func<Task<int>> recheck,
        Func<int, Task> delay,
        Action<int, int>? onAttempt,
        Action<string> log)
    {
        var remaining = 0;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            onAttempt?.Invoke(attempt, MaxAttempts);
            try
            {
                var (afterRepair, broken) = await repair();
                log($"PLAY repair attempt {attempt}/{MaxAttempts} broken={broken} remaining={afterRepair}");
                if (broken == 0 && afterRepair == 0)
                {
                    return 0;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log($"PLAY repair attempt {attempt}/{MaxAttempts} failed {ex.GetType().Name} {ex.Message}");
            }

            await delay(attempt);
            remaining = await recheck();
            if (remaining == 0)
            {
                log($"PLAY repair attempt {attempt}/{MaxAttempts} confirmed");
                return 0;
            }

            log($"PLAY repair attempt {attempt}/{MaxAttempts} still {remaining} file(s) missing or changed");
        }

        return remaining;
    }
}
